/*
 * Second login page, built from its own XAML but bound to a LoginViewModel, the same type
 * LoginView uses.
 */
using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NormalLoginView : ContentPage
    {
        public NormalLoginView()
        {
            InitializeComponent();
            BindingContext = new LoginViewModel(this);
        }
    }
}
