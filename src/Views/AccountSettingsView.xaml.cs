/*
 * Code-behind page that loads its compiled XAML layout, then binds it to a view model given this
 * page.
 */
using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountSettingsView : ContentPage
    {
        public AccountSettingsView()
        {
            InitializeComponent();
            // The view model receives this page instance and a true flag.
            BindingContext = new AccountSettingsViewModel(this, true);
        }
    }
}
