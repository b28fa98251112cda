/*
 * Backs the login pages. It holds the entered email and password, and its commands either log in
 * or open the scan, email login and register views. A login finds the user by email, or uses a
 * user given to the constructor, then signs in with that user's UserName and the password. Success
 * is read from Settings.AccessToken rather than from a return value, and the user's names and IDs
 * are then stored in Settings. A final user info call decides whether to go to the home view or to
 * account confirmation.
 */
using System;
using Xamarin.Forms;
using EldaNex.Views;
using Xamarin.Essentials;

using EldaNex.Models;
using EldaNex.Services;
using EldaNex.Helpers;

namespace EldaNex.ViewModels
{
    public class LoginViewModel : BindableObject
    {
        #region Private Fields
        
        private Page _page;
        /// <summary>
        /// Either passed in or filled by the email lookup in LoginCommand. Its UserName is what
        /// LoginAsync receives.
        /// </summary>
        private LorsaniaUser _lorsaniaUser;
        private ApiServices _apiServices = new ApiServices();
        private string _email;
        private string _password;
        private bool _isBusy;

        #endregion

        #region Public Properties

        public string Email 
        { 
            get { return _email; }
            set
            {
                _email = value;
                OnPropertyChanged(nameof(Email));
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        public Command LoginCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Stops a second login from starting while one is running; each exit clears
                    // the flag again.
                    if (IsBusy)
                    {
                        return;
                    }
                    IsBusy = true;
                    if (!_apiServices.HasInternetConnection())
                    {
                        await _page.DisplayAlert("No Internet access", "Check your connection and try again.", "Ok");
                        IsBusy = false;
                        return;
                    }
                    // The password is checked before the email, so an empty form reports the
                    // missing password first.
                    if (String.IsNullOrWhiteSpace(Password))
                    {
                        await _page.DisplayAlert("Error", "Please, provide a password.", "Ok");
                        IsBusy = false;
                        return;
                    }
                    // When a user was passed in from the implant scan, no email is entered and the
                    // lookup is skipped. An entered email is looked up on every try.
                    if(_lorsaniaUser == null || Email != null)
                    {
                        if (String.IsNullOrWhiteSpace(Email))
                        {
                            await _page.DisplayAlert("Error", "Please, enter your email.", "Ok");
                            IsBusy = false;
                            return;
                        }
                        // The entry is lowercased before the lookup, matching the lowercase form
                        // the settings page saves.
                        _lorsaniaUser = await _apiServices.GetLorsaniaUserByEmailAsync(Email.ToLower());
                        if (_lorsaniaUser == null)
                        {
                            await _page.DisplayAlert("Error", "We could not find any account with this email.", "Ok");
                            IsBusy = false;
                            return;
                        }
                    }
                    

                    // Signs in with the account's UserName, not with the entered email.
                    await _apiServices.LoginAsync(_lorsaniaUser.UserName, Password);
                    if (string.IsNullOrWhiteSpace(Settings.AccessToken))
                    {
                        await _page.DisplayAlert("Error", "Invalid password.", "Ok");
                        IsBusy = false;
                    }
                    else
                    {
                        // These are stored before the user info check, so they stay in Settings
                        // even if that check fails below.
                        Settings.UserName = _lorsaniaUser.UserName;
                        Settings.ImplantId = _lorsaniaUser.ImplantId;
                        Settings.UserId = _lorsaniaUser.UserId;
                        Settings.Email = _lorsaniaUser.Email;
                        var resultUserInfo = await _apiServices.GetUserInfo(Settings.AccessToken);
                        if (resultUserInfo != null)
                        {
                            // A confirmed email replaces the root page with the home view, which
                            // drops the login stack. An unconfirmed one pushes the confirmation
                            // view on top.
                            if (resultUserInfo.EmailConfirmed)
                            {
                                App.Current.MainPage = new NavigationPage(new UserHomeView());
                            }
                            else
                            {
                                await _page.Navigation.PushAsync(new ConfirmAccountView());
                            }
                            IsBusy = false;
                        }
                        else
                        {
                            await _page.DisplayAlert("Error", "Something went wrong. Please, try again later", "Ok");
                            IsBusy = false;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Each read of these command properties builds a new Command that pushes one view.
        /// </summary>
        public Command ScanImplantCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await _page.Navigation.PushAsync(new LoginScanView());
                });
            }
        }

        public Command NormalLoginCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await _page.Navigation.PushAsync(new NormalLoginView());
                });
            }
        }

        public Command RegisterCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await _page.Navigation.PushAsync(new RegisterView());
                });
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// lorsaniaUser is optional. When it is set, the login needs only a password.
        /// </summary>
        public LoginViewModel(Page page, LorsaniaUser lorsaniaUser = null)
        {
            _page = page;
            _lorsaniaUser = lorsaniaUser;
        }
        #endregion
    }
}
