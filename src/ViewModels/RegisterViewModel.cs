/*
 * Backs a registration page, where the bound Email, Password, ConfirmPassword and TermsAccepted
 * fields feed RegisterCommand. The command checks connectivity, blank fields, terms acceptance,
 * that the email is unused and that the passwords match, and only then registers through
 * ApiServices. After a successful registration it logs in to get a token, posts the account
 * record, stores the implant id and email in Helpers.Settings, and posts new public and private
 * profile records with that token. IsBusy keeps a second run from starting while one is in
 * progress. Alerts and navigation go through the page given to the constructor.
 */
using System;
using EldaNex.Models;
using EldaNex.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace EldaNex.ViewModels
{
    public class RegisterViewModel : BindableObject
    {
        // Services
        ApiServices _apiServices = new ApiServices();

        // Local variables
        private Xamarin.Forms.Page _page;
        /// <summary>
        /// Optional account object from the constructor; when null, RegisterCommand builds a new
        /// one with a fresh GUID as its Id.
        /// </summary>
        private LorsaniaUser _lorsaniaUser;
        string _email;
        string _password;
        string _confirmPassword;

        bool _termsAccepted;

        /// <summary>
        /// Set at the start of RegisterCommand; each failed check clears it again before returning
        /// so the user can retry.
        /// </summary>
        bool _isBusy;

        // Bindable properties
        public string Email
        {
            get { return _email; }
            set
            {
                _email = value;
                OnPropertyChanged("Email");
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                OnPropertyChanged("Password");
            }
        }

        public string ConfirmPassword
        {
            get { return _confirmPassword; }
            set
            {
                _confirmPassword = value;
                OnPropertyChanged("ConfirmPassword");
            }
        }

        public bool TermsAccepted
        {
            get { return _termsAccepted; }
            set
            {
                _termsAccepted = value;
                OnPropertyChanged("TermsAccepted");
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        // Commands
        public Command RegisterCommand
        {
            get
            {
                // A new Command is built on every get, so the IsBusy check, not the command
                // instance, is what stops overlapping runs.
                return new Command(async () =>
                {
                    if (IsBusy)
                    {
                        return;
                    }

                    IsBusy = true;

                    // Checks run in this order, and the first one that fails shows its alert and
                    // ends the run: internet, blank fields, terms, existing email, password match.
                    if (!_apiServices.HasInternetConnection())
                    {
                        await _page.DisplayAlert("No Internet access", "Check your connection and try again.", "Ok");

                        IsBusy = false;
                        return;
                    }

                    // Check if the fields are empty
                    if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password) || string.IsNullOrWhiteSpace(ConfirmPassword))
                    {
                        await _page.DisplayAlert("Error", "All fields are required.", "Ok");

                        IsBusy = false;
                        return;
                    }

                    // Check if terms and conditions and privaci policy are accepted
                    if (!TermsAccepted)
                    {
                        await _page.DisplayAlert("Error", "You must accept the Terms And Conditions and the Privacy Policy to continue.", "Ok");

                        IsBusy = false;
                        return;
                    }

                    // Check if the email exist on the server
                    string emailLower = Email.ToLower();
                    LorsaniaUser lorsaniaUserResult = await _apiServices.GetLorsaniaUserByEmailAsync(emailLower);
                    if(lorsaniaUserResult != null)
                    {
                        await _page.DisplayAlert("Error", "There is an existing account with this email.", "Ok");

                        IsBusy = false;
                        return;
                    }

                    // Check if both passwords are the same
                    if (Password != ConfirmPassword)
                    {
                        // This runs after the server lookup, so a mismatch is reported only once
                        // the email is known to be free.
                        await _page.DisplayAlert("Error", "Passwords don't match.", "Ok");

                        IsBusy = false;
                        return;
                    }

                    // A false result skips all record creation, shows a generic alert and clears
                    // IsBusy.
                    if (await _apiServices.RegisterAsync(emailLower, Password, ConfirmPassword))
                    {
                        // The token returned here authorizes all three post calls below; the login
                        // uses the user name held in Helpers.Settings with the entered password.
                        string token = await _apiServices.LoginAsync(Helpers.Settings.UserName, Password);
                        
                        // Create User
                        if(_lorsaniaUser == null)
                        {
                            // A new record gets a fresh GUID as Id; a record passed to the
                            // constructor keeps its Id and only has Email and UserName
                            // overwritten.
                            _lorsaniaUser = new LorsaniaUser
                            {
                                Id = Guid.NewGuid().ToString(),
                                Email = emailLower,
                                UserName = Helpers.Settings.UserName
                            };
                        }
                        else
                        {
                            _lorsaniaUser.Email = emailLower;
                            _lorsaniaUser.UserName = Helpers.Settings.UserName;
                        }

                        // Settings are saved and the public and private records are created only
                        // when this post succeeds; on failure an alert is shown, but the flow
                        // still reaches the confirmation alert and the pop below.
                        bool result = await _apiServices.PostLorsaniaUserAsync(_lorsaniaUser, token);
                        if (result)
                        {
                            // Store on device too
                            Helpers.Settings.ImplantId = _lorsaniaUser.ImplantId;
                            Helpers.Settings.Email = emailLower;

                            // Create Public User
                            PublicLorsaniaUser publicLorsaniaUser = new PublicLorsaniaUser
                            {
                                Id = Guid.NewGuid().ToString(),
                                BloodType = BloodType.NO_ANSWER,
                                Gender = Gender.NO_ANSWER,
                            };

                            // The public record starts with NO_ANSWER for blood type and gender,
                            // and the private record carries only a new Id.
                            PrivateLorsaniaUser privateLorsaniaUser = new PrivateLorsaniaUser
                            {
                                Id = Guid.NewGuid().ToString(),
                            };

                            // Both posts are always attempted, one after the other, even if the
                            // first fails; either failure gives a single alert and registration
                            // still goes on to the confirmation step.
                            bool publicLorsaniaUserResult = await _apiServices.PostPublicLorsaniaUserAsync(publicLorsaniaUser, token);
                            bool privateLorsaniaUserResult = await _apiServices.PostPrivateLorsaniaUserAsync(privateLorsaniaUser, token);
                            if(!publicLorsaniaUserResult || !privateLorsaniaUserResult)
                            {
                                // Error creating private and public data
                                await _page.DisplayAlert("Error", "Error creating user public and private data. We will try to create them later. If the problem persists, please contact us on contact@helpdesk.example.", "Ok");
                            }
                        }
                        else
                        {
                            // Error inserting user
                            await _page.DisplayAlert("Error", "Error creating user public and private data. We will try to create them later. If the problem persists, please contact us on contact@helpdesk.example.", "Ok");
                        }

                        // Show confirmation modal
                        await _page.DisplayAlert("Confirm your email", $"We have sent a confirmation email to {emailLower}. Please, confirm your account before login in the app.", "Ok");

                        // Return to Main Page
                        await _page.Navigation.PopAsync();
                    }
                    else
                    {
                        await _page.DisplayAlert("Error", "Something went wrong. Please, check the fields and try again.", "Ok");

                        IsBusy = false;
                    }
                }); 
            }
        }

        public Command OpenLinkCommand
        {
            get
            {
                // The command parameter must be an absolute URL string, because it is parsed with
                // new Uri before Launcher hands it to the system.
                return new Command<string>(async (string url) =>
                {
                    await Launcher.OpenAsync(new Uri(url));
                });
            }
        }

        // Constructor
        public RegisterViewModel(Xamarin.Forms.Page page, LorsaniaUser lorsaniaUser = null)
        {
            // The page is used by every alert and navigation call, so it must be non-null.
            _page = page;
            _lorsaniaUser = lorsaniaUser;
        }
    }
}
