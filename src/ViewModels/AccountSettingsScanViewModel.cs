/*
 * Checks that a scanned NFC tag belongs to the given user before opening the account edit view.
 * The base scan view model delivers each tag to OnMessageReceived, which hides the animation,
 * shows a status text and compares the tag identifier, written as dash-separated hex, with the
 * user's stored ImplantId.
 */
using Lottie.Forms;
using EldaNex.Models;
using EldaNex.Views;
using Plugin.NFC;
using Xamarin.Forms;

namespace EldaNex.ViewModels {
	public class AccountSettingsScanViewModel : ScanBaseViewModel {

		LorsaniaUser _lorsaniaUser;

		public AccountSettingsScanViewModel(Page page, AnimationView animation, Label foundLabel, LorsaniaUser lorsaniaUser) : base(page, animation, foundLabel) {
			_lorsaniaUser = lorsaniaUser;
		}

		public override async void OnMessageReceived(ITagInfo tagInfo) {

			// avoid duplicate executions
			if (IsBusy) return;
			// Set before the first await so tags read during alerts or navigation are ignored.
			IsBusy = true;

			if (tagInfo == null) {
				await _page.DisplayAlert("Error", "No NFC tag found.", "Ok");
				await _page.Navigation.PopAsync();
				IsBusy = false;
				return;
			}

			_animation.Pause();
			_animation.IsVisible = false;
			_label.IsVisible = true;
			InfoText = "Checking authentication...";

			// check implant id against current user
			if (NFCUtils.ByteArrayToHexString(tagInfo.Identifier, "-") != _lorsaniaUser.ImplantId) {
				await _page.DisplayAlert("Invalid implant", "Please, scan your implant associated to this account.", "Ok");
				await _page.Navigation.PopAsync();
				return;
			}

			// user authenticated, go to next view
			await _page.Navigation.PushAsync(new AccountSettingsEditView(_lorsaniaUser));
			// The scan page is removed after the push so Back from the edit view skips it.
			_page.Navigation.RemovePage(_page);
		}
	}
}
