/*
 * Login page: loads its XAML, then binds a LoginViewModel given this page, the same view-model
 * type NormalLoginView uses.
 */
using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginView : ContentPage
    {
        public LoginView()
        {
            InitializeComponent();
            BindingContext = new LoginViewModel(this);
        }
    }
}
