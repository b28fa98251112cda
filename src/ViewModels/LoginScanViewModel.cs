/*
 * Turns an NFC tag read into a login or a registration. The tag identifier becomes an implant ID,
 * which is looked up on the server. A known implant opens the implant login view for that user. An
 * unknown one offers registration with a new user that holds a fresh Id and that implant ID, and
 * declining returns to the previous page.
 */
using System;
using Lottie.Forms;
using Plugin.NFC;
using Xamarin.Forms;
using EldaNex.Views;
using EldaNex.Services;
using EldaNex.Models;
using System.Net.Http;
using System.Net.Http.Headers;

namespace EldaNex.ViewModels
{
    public class LoginScanViewModel : ScanBaseViewModel
    {
        private ApiServices _apiServices = new ApiServices();

        public LoginScanViewModel(Page page, AnimationView animation, Label foundLabel)
            :base(page, animation, foundLabel)
        {
        }

        #region Overridden Methods
        public override async void OnMessageReceived(ITagInfo tagInfo)
        {
            if (IsBusy)
            {
                return;
            }
            // Blocks further tag reads while this one is handled; the error paths clear it before
            // leaving.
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
            InfoText = "Searching for a registered user...";
            var implantId = NFCUtils.ByteArrayToHexString(tagInfo.Identifier, "-");
            var lorsaniaUser = await _apiServices.GetLorsaniaUserByImplantIdAsync(implantId);
            if (lorsaniaUser == null)
            {
                var result = await _page.DisplayAlert("Register", "There is no registered user with this implant ID. Do you want to register now?", "Yes", "No");
                if (result)
                {
                    // A new Guid string serves as the Id of the user about to register, and the
                    // register view receives the scanned implant ID with it.
                    lorsaniaUser = new LorsaniaUser { Id = Guid.NewGuid().ToString(), ImplantId = implantId };

                    await _page.Navigation.PushAsync(new RegisterView(lorsaniaUser));
                    // The scan page is removed after the push, so going back from the next view
                    // skips the scanner.
                    _page.Navigation.RemovePage(_page);
                }
                else
                {
                    await _page.Navigation.PopAsync();
                }
                return;
            }
            else
            {
                await _page.Navigation.PushAsync(new ImplantLoginView(lorsaniaUser));
                _page.Navigation.RemovePage(_page);
            }
        }

        
        #endregion
    }
}
