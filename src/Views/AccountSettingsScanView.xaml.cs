using EldaNex.Models;
using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountSettingsScanView : ContentPage
    {
        /// <summary>
        /// lorsaniaUser is passed through unchanged to the view model.
        /// </summary>
        public AccountSettingsScanView(LorsaniaUser lorsaniaUser)
        {
            InitializeComponent();

            // Must follow InitializeComponent, which creates LorsaniaScanner and FoundLabel; before
            // it both fields are still null.
            this.BindingContext = new AccountSettingsScanViewModel(this, LorsaniaScanner, FoundLabel, lorsaniaUser);
        }
    }
}
