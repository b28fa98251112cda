/*
 * Loads the compiled XAML layout, then binds the page to a new UserHomeViewModel that is given
 * this page.
 */
using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserHomeView : ContentPage
    {
        public UserHomeView()
        {
            InitializeComponent();
            BindingContext = new UserHomeViewModel(this);
        }
    }
}
