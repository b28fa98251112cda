/*
 * Confirms by password that the given user may edit their account, then opens the account edit
 * view. The confirm command checks connectivity and the password field, logs in through the API
 * service, and reads the result from Settings.AccessToken. On success it copies the user's name,
 * implant ID, user ID and email into Settings and replaces this page with the edit view.
 */
using System;
using System.Runtime.CompilerServices;
using EldaNex.Helpers;
using EldaNex.Models;
using EldaNex.Services;
using EldaNex.Views;
using Xamarin.Forms;

namespace EldaNex.ViewModels {
	public class AccountSettingsNoImplantViewModel : BindableObject {

		Page _page;
		LorsaniaUser _lorsaniaUser;
		private ApiServices _apiServices = new ApiServices();

		string _password;
		public string Password {
			get { return _password; }
			set {
				_password = value;
				OnPropertyChanged("Password");
			}
		}

		bool _isBusy;
		public bool IsBusy {
			get { return _isBusy; }
			set {
				_isBusy = value;
				OnPropertyChanged("IsBusy");
			}
		}

		public AccountSettingsNoImplantViewModel(Page page, LorsaniaUser lorsaniaUser) {
			_page = page;
			_lorsaniaUser = lorsaniaUser;
		}

		public Command ConfirmCommand {
			get {
				return new Command(async () => {

					// avoid duplicate executions
					if (IsBusy) return;

					// Set before the first await so a second tap during an alert or the login call
					// returns at the check above.
					IsBusy = true;

					// check network connectivity
					if (!_apiServices.HasInternetConnection()) {
						await _page.DisplayAlert("No Internet access", "Check your connection and try again.", "Ok");
						IsBusy = false;
						return;
					}

					// check fields
					if (String.IsNullOrWhiteSpace(Password)) {
						await _page.DisplayAlert("Error", "Please, provide a password.", "Ok");
						IsBusy = false;
						return;
					}

					// call webservice
					await _apiServices.LoginAsync(_lorsaniaUser.UserName, Password);

					// Success is judged only by whether a token is stored after the login call; an
					// empty or whitespace token is reported as a wrong password.
					if (String.IsNullOrWhiteSpace(Settings.AccessToken)) {
						await _page.DisplayAlert("Error", "Invalid password.", "Ok");
						IsBusy = false;
					} else {
						// set current user locally
						Settings.UserName = _lorsaniaUser.UserName;
						Settings.ImplantId = _lorsaniaUser.ImplantId;
						Settings.UserId = _lorsaniaUser.UserId;
						Settings.Email = _lorsaniaUser.Email;

						await _page.Navigation.PushAsync(new AccountSettingsEditView(_lorsaniaUser));
						// Pushing first and then removing this page leaves the edit view on top,
						// so Back does not return to the password prompt.
						_page.Navigation.RemovePage(_page);
					}
				});
			}
		}
	}
}
