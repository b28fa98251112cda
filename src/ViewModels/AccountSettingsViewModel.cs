/*
 * Backs an account settings page: it holds the user's editable fields as bindable properties,
 * fills them from a loaded user, and saves edits back through ApiServices. The user comes either
 * from the constructor or from a lookup by the stored login email, done once or on every Appearing
 * of the page. Saving first checks the connection and token, then calls AnyChanges, which both
 * reports a difference and sets the date of birth and email flags that the save reads next. An
 * email change is sent before the profile update, and a password change runs after both. The other
 * commands only navigate, passing the loaded user or this view model along.
 */
using EldaNex.Helpers;
using EldaNex.Models;
using EldaNex.Services;
using EldaNex.Views;
using System;
using Xamarin.Forms;

namespace EldaNex.ViewModels
{
    public class AccountSettingsViewModel : BindableObject
    {
        #region Private Fields

        /// <summary>
        /// Supplies DisplayAlert and Navigation for every command here; both constructors set it.
        /// </summary>
        Page _page;
        private ApiServices _apiServices = new ApiServices();
        /// <summary>
        /// The user as last loaded or last saved. AnyChanges compares the form against it, and the
        /// save copies its Id, UserId and UserName into the update.
        /// </summary>
        private LorsaniaUser _lorsaniaUser;
        private string _name;
        private string _dateOfBirthString;
        private string _email;
        private string _phoneNumber;
        private string _implantId;
        private string _oldPassword;
        private string _newPassword;
        private string _confirmPassword;
        private bool _isBusy;
        private bool _isActivityIndicatorRunning;
        /// <summary>
        /// The picker value. When the user has no stored date it starts as today, and AnyChanges
        /// treats that as not set.
        /// </summary>
        private DateTime _dateOfBirth;
        /// <summary>
        /// Written only by AnyChanges and read by SaveChangesCommand right after, so they hold
        /// valid values only for the latest AnyChanges call.
        /// </summary>
        bool _updateDateOfBirth;
        bool _updateEmail;

        #endregion

        #region Public Properties
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public string DateOfBirthString
        {
            get { return _dateOfBirthString; }
            set
            {
                _dateOfBirthString = value;
                OnPropertyChanged(nameof(DateOfBirthString));
            }
        }

        public string Email
        {
            get { return _email; }
            set
            {
                _email = value;
                OnPropertyChanged(nameof(Email));
            }
        }

        public string PhoneNumber
        {
            get { return _phoneNumber; }
            set
            {
                _phoneNumber = value;
                OnPropertyChanged(nameof(PhoneNumber));
            }
        }

        public string ImplantId
        {
            get { return _implantId; }
            set
            {
                _implantId = value;
                OnPropertyChanged(nameof(ImplantId));
            }
        }

        public string OldPassword
        {
            get { return _oldPassword; }
            set
            {
                _oldPassword = value;
                OnPropertyChanged(nameof(OldPassword));
            }
        }

        public string NewPassword
        {
            get { return _newPassword; }
            set
            {
                _newPassword = value;
                OnPropertyChanged(nameof(NewPassword));
            }
        }

        public string ConfirmPassword
        {
            get { return _confirmPassword; }
            set
            {
                _confirmPassword = value;
                OnPropertyChanged(nameof(ConfirmPassword));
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

        public bool IsActivityIndicatorRunning
        {
            get { return _isActivityIndicatorRunning; }
            set
            {
                _isActivityIndicatorRunning = value;
                OnPropertyChanged(nameof(IsActivityIndicatorRunning));
            }
        }

        public DateTime DateOfBirth
        {
            get { return _dateOfBirth; }
            set
            {
                _dateOfBirth = value;
                OnPropertyChanged(nameof(DateOfBirth));
            }
        }

        /// <summary>
        /// Each read of a command property builds a new Command. This one opens the implant scan
        /// edit view for the loaded user.
        /// </summary>
        public Command GoToEditCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await _page.Navigation.PushAsync(new AccountSettingsScanView(_lorsaniaUser));
                });
            }
        }

        public Command NoImplantEditCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await _page.Navigation.PushAsync(new AccountSettingsNoImplantView(_lorsaniaUser));
                });
            }
        }

        public Command DiscardChangesCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Pops without asking when nothing differs; otherwise it pops only after the
                    // user answers Yes.
                    if (AnyChanges())
                    {
                        var alert = await _page.DisplayAlert("Discard changes", "You have made some changes in your account information. Are you sure you want to discard your changes?", "Yes", "No");
                        if (alert)
                        {
                            await _page.Navigation.PopAsync();
                        }
                    }
                    else
                    {
                        await _page.Navigation.PopAsync();
                    }
                });
            }
        }

        public Command ScanNewImplantCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Hands this view model to the scan view. EditImplantScanViewModel writes a
                    // free implant ID into the ImplantId of the view model it is given.
                    await _page.Navigation.PushAsync(new EditImplantScanView(this));
                });
            }
        }

        public Command SaveChangesCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Guards against a second run while one is in progress, such as a double tap.
                    // Every exit after the flags are set clears both again.
                    if (IsBusy)
                    {
                        return;
                    }
                    IsBusy = true;
                    IsActivityIndicatorRunning = true;
                    if (!_apiServices.HasInternetConnection())
                    {
                        await _page.DisplayAlert("No Internet access", "Check your connection and try again.", "Ok");
                        IsBusy = false;
                        IsActivityIndicatorRunning = false;
                        return;
                    }
                    // An expired token clears the stored login. The root page is then replaced
                    // with a fresh NavigationPage, which drops the whole navigation stack.
                    if (!_apiServices.IsTokenValid())
                    {
                        await _page.DisplayAlert("Session expired", "Your session has expired, please log in again.", "Ok");
                        IsBusy = false;
                        IsActivityIndicatorRunning = false;
                        Settings.Password = "";
                        Settings.Email = "";
                        Settings.UserName = "";
                        Settings.ImplantId = "";
                        Settings.AccessToken = "";
                        Settings.AccessTokenExpirationDate = DateTime.UtcNow;
                        Application.Current.MainPage = new NavigationPage(new MainView());
                        return; 
                    }
                    // Profile changes are saved before the password checks below, so a later
                    // password error still leaves the profile update in place.
                    if (AnyChanges())
                    {
                        // Starts from the loaded user for the identity fields, email and date of
                        // birth, and takes name, phone and implant ID from the form.
                        var lorsaniaUserModified = new LorsaniaUser
                        {
                            Id = _lorsaniaUser.Id,
                            Name = Name,
                            Email = _lorsaniaUser.Email,
                            DateOfBirth = _lorsaniaUser.DateOfBirth,
                            UserName = _lorsaniaUser.UserName,
                            PhoneNumber = PhoneNumber,
                            ImplantId = ImplantId,
                            UserId = _lorsaniaUser.UserId
                        };
                        // Example: the stored date is empty and the picker is set to 3 May 1990,
                        // so AnyChanges set the flag and the picked date is sent.
                        if (_updateDateOfBirth)
                        {
                            lorsaniaUserModified.DateOfBirth = DateOfBirth;
                        }

                        // Lowercased the same way AnyChanges lowercases it when comparing with the
                        // stored email.
                        var email = Email.ToLower();
                        if (_updateEmail)
                        {
                            var resultEmail = await _apiServices.ChangeEmailAsync(email, Settings.AccessToken);
                            // If the email change is rejected, nothing is saved and the form keeps
                            // the edits.
                            if (resultEmail)
                            {
                                lorsaniaUserModified.Email = email;
                            }
                            else
                            {
                                await _page.DisplayAlert("Error", "We could not change your email. Please, check it and try again later.", "Ok");
                                IsBusy = false;
                                IsActivityIndicatorRunning = false;
                                return;
                            }
                        }
                        var result = await _apiServices.PutLorsaniaUserAsync(lorsaniaUserModified, Settings.AccessToken);
                        if (!result)
                        {
                            await _page.DisplayAlert("Error", "We could not save your changes. Please, try again later.", "Ok");
                            IsBusy = false;
                            IsActivityIndicatorRunning = false;
                            return;
                        }
                        // Keeps the loaded user, the stored login email and implant ID in step
                        // with what the server accepted.
                        _lorsaniaUser = lorsaniaUserModified;
                        Settings.Email = lorsaniaUserModified.Email;
                        Settings.ImplantId = ImplantId;
                    }
                    
                    // Runs even when the profile had no changes, because any non-blank password
                    // field starts it.
                    if (IsPasswordChanged())
                    {
                        if (string.IsNullOrWhiteSpace(OldPassword))
                        {
                            await _page.DisplayAlert("Change password", "Please enter your old password.", "Ok");
                            IsBusy = false;
                            IsActivityIndicatorRunning = false;
                            return;
                        }
                        if (string.IsNullOrWhiteSpace(NewPassword))
                        {
                            await _page.DisplayAlert("Change password", "Please enter your new password.", "Ok");
                            IsBusy = false;
                            IsActivityIndicatorRunning = false;
                            return;
                        }
                        // A blank or differing confirmation stops here, before any server call.
                        if (string.IsNullOrWhiteSpace(ConfirmPassword) || NewPassword != ConfirmPassword)
                        {
                            await _page.DisplayAlert("Change password", "Passwords must match.", "Ok");
                            IsBusy = false;
                            IsActivityIndicatorRunning = false;
                            return;
                        }
                        var changePasswordResult = await _apiServices.ChangePasswordAsync(OldPassword, NewPassword, ConfirmPassword, Settings.AccessToken);
                        if (changePasswordResult)
                        {
                            Settings.Password = NewPassword;
                            // Clearing the fields makes IsPasswordChanged false on the next save,
                            // so the same change is not sent again.
                            OldPassword = "";
                            NewPassword = "";
                            ConfirmPassword = "";
                        }
                        else
                        {
                            await _page.DisplayAlert("Change password", "We could not change your password. Please, check the fields and try again later.", "Ok");
                            IsBusy = false;
                            IsActivityIndicatorRunning = false;
                            return;
                        }
                    }
                    await _page.DisplayAlert("Changes saved!", "Your changes have been saved", "Ok");
                    IsBusy = false;
                    IsActivityIndicatorRunning = false;
                });
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// With refreshOnAppearing, the user is reloaded every time the page appears. Otherwise it
        /// is loaded once, right here.
        /// </summary>
        public AccountSettingsViewModel(Page page, bool refreshOnAppearing = false)
        {
            _page = page;
            if (refreshOnAppearing)
            {
                _page.Appearing += RefreshView;
            }
            else
            {
                GetLorsaniaUserAndUpdate();
            }
        }

        /// <summary>
        /// Uses the passed user as it is, with no server call or connection check.
        /// </summary>
        public AccountSettingsViewModel(Page page, LorsaniaUser lorsaniaUser)
        {
            _page = page;
            _lorsaniaUser = lorsaniaUser;
            UpdateData();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Because this is async void, the constructor or Appearing handler does not wait for it,
        /// and the fields stay unset until the lookup finishes. With no connection, or when no user
        /// is found, it shows an alert and pops the page.
        /// </summary>
        async void GetLorsaniaUserAndUpdate()
        {
            if (!_apiServices.HasInternetConnection())
            {
                await _page.DisplayAlert("No Internet access", "Check your connection and try again.", "Ok");
                await _page.Navigation.PopAsync();
                return;
            }
            // Looked up by the email stored at login, which a successful save keeps current.
            _lorsaniaUser = await _apiServices.GetLorsaniaUserByEmailAsync(Settings.Email);
            if (_lorsaniaUser == null)
            {
                await _page.DisplayAlert("Error", "We could not get your user info. Please try again later.", "Ok");
                await _page.Navigation.PopAsync();
                return;
            }
            UpdateData();
        }

        /// <summary>
        /// Copies the user into the bindable properties. _lorsaniaUser must not be null here.
        /// </summary>
        private void UpdateData()
        {
            Name = _lorsaniaUser.Name;
            // This is null when no date is stored, while DateOfBirth below falls back to today for
            // the picker.
            DateOfBirthString = _lorsaniaUser.DateOfBirth?.ToShortDateString();
            DateOfBirth = _lorsaniaUser.DateOfBirth ?? DateTime.Now;
            Email = _lorsaniaUser.Email;
            PhoneNumber = _lorsaniaUser.PhoneNumber;
            ImplantId = _lorsaniaUser.ImplantId;
        }

        private void RefreshView(object sender, EventArgs e)
        {
            GetLorsaniaUserAndUpdate();
        }

        /// <summary>
        /// Sets the date of birth and email flags, then tells whether any field differs.
        /// </summary>
        private bool AnyChanges()
        {
            // Reset on each call so that a flag from an earlier check cannot carry into this one.
            _updateDateOfBirth = false;
            // When no date is stored, the picker shows today, so any other picked date counts as a
            // change.
            if (DateOfBirth.Date != DateTime.Now.Date)
            {
                if (_lorsaniaUser.DateOfBirth == null)
                {
                    _updateDateOfBirth = true;
                }
            }
            // Compares by day, month and year only, so the time of day in either value is ignored.
            // For example, stored 1990-05-03 with the picker on 1990-05-04 sets the flag.
            if (_lorsaniaUser.DateOfBirth != null
                && !(DateOfBirth.Day == _lorsaniaUser.DateOfBirth?.Day
                && DateOfBirth.Month == _lorsaniaUser.DateOfBirth?.Month
                && DateOfBirth.Year == _lorsaniaUser.DateOfBirth?.Year))
            {
                _updateDateOfBirth = true;
            }
            // The entry is lowercased before it is compared, so text that differs from a lowercase
            // stored email only in letter case counts as no change.
            _updateEmail = Email.ToLower() != _lorsaniaUser.Email;
            // Name, phone and implant ID are compared exactly, so a change in letter case alone
            // counts as a change.
            if (_updateDateOfBirth || _updateEmail
                || Name != _lorsaniaUser.Name
                || PhoneNumber != _lorsaniaUser.PhoneNumber
                || ImplantId != _lorsaniaUser.ImplantId)
            {
                return true;
            }
            return false;
        }

        private bool IsPasswordChanged()
        {
            // True when any one of the three has text, so filling only one field leads to a
            // validation alert on save.
            if (!string.IsNullOrWhiteSpace(OldPassword)
                || !string.IsNullOrWhiteSpace(NewPassword)
                || !string.IsNullOrWhiteSpace(ConfirmPassword))
            {
                return true;
            }
            return false;
        }
        #endregion
    }
}
