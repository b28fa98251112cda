/*
 * Account settings page for a given LorsaniaUser. After loading the XAML it binds a view model
 * that receives both this page and that user.
 */
using EldaNex.Models;
using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountSettingsNoImplantView : ContentPage
    {
        public AccountSettingsNoImplantView(LorsaniaUser lorsaniaUser)
        {
            InitializeComponent();
            BindingContext = new AccountSettingsNoImplantViewModel(this, lorsaniaUser);
        }
    }
}
