/*
 * Code-behind of the about page: builds the XAML layout, then binds it to a new AboutViewModel.
 */
using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutView : ContentPage
    {
        public AboutView()
        {
            InitializeComponent();
            BindingContext = new AboutViewModel();
        }
    }
}
