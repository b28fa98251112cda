/*
 * Code-behind for an editing page that loads its compiled XAML layout, then binds it to a view
 * model built for the given user.
 */
using EldaNex.Models;
using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountSettingsEditView : ContentPage
    {
        public AccountSettingsEditView(LorsaniaUser lorsaniaUser)
        {
            InitializeComponent();
            // The binding context is set after InitializeComponent, once the layout exists; the
            // view model also receives a reference to this page.
            this.BindingContext = new AccountSettingsViewModel(this, lorsaniaUser);
        }
    }
}
