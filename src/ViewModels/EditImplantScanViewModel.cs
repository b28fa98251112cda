/*
 * Handles an NFC tag read while the account is being edited. It turns the tag identifier into an
 * implant ID and asks the server whether a user already has it. If none does, it writes the ID
 * into the AccountSettingsViewModel it was given and returns to the previous page. If an owner is
 * found, it shows an alert instead and leaves ImplantId unchanged.
 */
using Lottie.Forms;
using Plugin.NFC;
using System;
using Xamarin.Forms;
using Xamarin.Forms.StyleSheets;
using EldaNex.Services;

namespace EldaNex.ViewModels
{
    public class EditImplantScanViewModel : ScanBaseViewModel
    {
        private AccountSettingsViewModel _viewModel;
        private ApiServices _apiServices = new ApiServices();

        public EditImplantScanViewModel(Page page, AnimationView animation, Label foundLabel, AccountSettingsViewModel viewModel)
            : base(page, animation, foundLabel)
        {
            _viewModel = viewModel;
        }
        #region Overridden Methods
        public override async void OnMessageReceived(ITagInfo tagInfo)
        {
            // Drops tag reads that arrive while one is still being handled.
            if (IsBusy)
            {
                return;
            }
            IsBusy = true;
            if (tagInfo == null)
            {
                await _page.DisplayAlert("Error", "No NFC tag found.", "Ok");
                await _page.Navigation.PopAsync();
                IsBusy = false;
                return;
            }

            _animation.Pause();
            _animation.IsVisible = false;
            _label.IsVisible = true;
            if (!_apiServices.HasInternetConnection())
            {
                await _page.DisplayAlert("No Internet access", "Check your connection and try again.", "Ok");
                await _page.Navigation.PopAsync();
                IsBusy = false;
                return;
            }
            InfoText = "Reading tag information...";
            // The tag identifier in hex form with dash separators, the same format the login scan
            // looks up.
            var implantId = NFCUtils.ByteArrayToHexString(tagInfo.Identifier, "-");

            var result = await _apiServices.GetLorsaniaUserByImplantIdAsync(implantId);
            if (result == null)
            {
                // Only sets the field. The account itself is saved later by SaveChangesCommand.
                _viewModel.ImplantId = implantId;
                await _page.Navigation.PopAsync();
            }
            else
            {
                await _page.DisplayAlert("Implant already registered", "Sorry, but this implant is already registered.", "Ok");
                await _page.Navigation.PopAsync();
            }
        }
        #endregion
    }
}
