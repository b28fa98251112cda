/*
 * Handles a tag read during an SOS scan. It turns the tag identifier into a dash-separated hex
 * string and looks up the account registered to that implant id. It then fetches that account's
 * public record and replaces the scan page with a page that shows it. A missing tag, no internet,
 * an unknown implant or a missing public record each show an alert and pop the page. The base
 * class supplies the page, animation, label, IsBusy and InfoText, and subscribes this handler to
 * the NFC plugin.
 */
using System;
using EldaNex.Services;
using EldaNex.Views;
using Lottie.Forms;
using Plugin.NFC;
using Xamarin.Forms;

namespace EldaNex.ViewModels
{
    public class SOSScanViewModel : ScanBaseViewModel
    {
        // Services
        ApiServices _apiServices = new ApiServices();

        public SOSScanViewModel(Page page, AnimationView animation, Label foundLabel) : base(page, animation, foundLabel)
        {
        }

        public async override void OnMessageReceived(Plugin.NFC.ITagInfo tagInfo)
        {
            // IsBusy drops repeated reads; it is cleared only on the null-tag and no-internet
            // paths, because every other path navigates away.
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            // Check if the tag is null
            if (tagInfo == null)
            {
                await _page.DisplayAlert("Error", "No NFC tag found.", "Ok");
                await _page.Navigation.PopAsync();

                IsBusy = false;

                return;
            }
            
            // Stop and hide animation, show label
            _animation.Pause();
            _animation.IsVisible = false;
            _label.IsVisible = true;

            // Check if the device has Internet
            if (!_apiServices.HasInternetConnection())
            {
                await _page.DisplayAlert("No Internet access", "Check your connection and try again.", "Ok");
                await _page.Navigation.PopAsync();

                IsBusy = false;

                return;
            }

            // Get the tag id
            InfoText = "Searching for a registered user...";
            // Joins the identifier bytes as hex with "-" between them; this string is the implant
            // id the server lookup searches for.
            string implantId = Plugin.NFC.NFCUtils.ByteArrayToHexString(tagInfo.Identifier, "-");

            var lorsaniaUser = await _apiServices.GetLorsaniaUserByImplantIdAsync(implantId);

            // Check if the implant is valid
            if (lorsaniaUser == null)
            {
                // Show alert saying that the tag is not valid
                await _page.DisplayAlert("User not found", "There is no registered user with this implant ID.", "Ok");
                await _page.Navigation.PopAsync();
            }
            else
            {
                InfoText = "User found. Retrieving public data...";

                // The public record is looked up by the found account's UserId, not by the implant
                // id.
                var publicLorsaniaUser = await _apiServices.GetPublicLorsaniaUserByUserIdAsync(lorsaniaUser.UserId);

                if(publicLorsaniaUser == null)
                {
                    await _page.DisplayAlert("Error", "Something went wrong. Please, try again later.", "Ok");
                    await _page.Navigation.PopAsync();
                }
                else
                {
                    await _page.Navigation.PushAsync(new PublicSOSInfoView(publicLorsaniaUser));
                    // Pushing first and then removing this page leaves the info page where the
                    // scanner was, so going back skips the scanner.
                    _page.Navigation.RemovePage(_page);
                }
            }
        }
    }
}
