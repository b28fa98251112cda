/*
 * Backs a multi-step Xamarin.Forms page that shows and edits a user's public profile record and
 * its three lists of vaccinations, allergies and medications. The record is either passed in or
 * fetched by Settings.UserId, and UpdateData copies it into bindable properties while keeping
 * snapshot lists of what the server returned. Edits go to the bound properties and observable
 * collections, and the delete commands also record removed items. FinishCommand calls AnyChanges,
 * which both detects edited fields and sets the selection fields and flags that decide what goes
 * into the PUT, then syncs each list against its snapshot. IsBusy is shared by the async commands,
 * so a second tap is ignored while one is running.
 */
using EldaNex.Helpers;
using EldaNex.Models;
using EldaNex.Services;
using EldaNex.Views;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace EldaNex.ViewModels
{
    /// <summary>
    /// Derives from BindableObject so OnPropertyChanged raises change notifications for the view's
    /// bindings; each public setter passes its own name as a string, so renaming a property means
    /// updating that string too.
    /// </summary>
    public class PublicInfoViewModel : BindableObject
    {
        /// <summary>
        /// Page that owns this view model: every alert, push and pop goes through it, and the
        /// second constructor subscribes to its Appearing event.
        /// </summary>
        Page _page;
        /// <summary>
        /// Record as loaded from the server. It is the baseline AnyChanges compares against, and
        /// FinishCommand copies its Id and UserId, and by default its date of birth, blood type and
        /// gender, into the PUT body. It is null until loaded, so members that read it need a
        /// completed load.
        /// </summary>
        PublicLorsaniaUser _publicLorsaniaUser;
        /// <summary>
        /// Single ApiServices instance used for the connectivity and token checks and for every
        /// fetch, put, post and delete.
        /// </summary>
        ApiServices _apiServices = new ApiServices();
        ObservableCollection<PublicVaccination> _vaccinations = new ObservableCollection<PublicVaccination>();
        ObservableCollection<PublicAllergy> _allergies = new ObservableCollection<PublicAllergy>();
        ObservableCollection<PublicMedication> _medications = new ObservableCollection<PublicMedication>();
        /// <summary>
        /// Items exactly as fetched in UpdateData. The bound collections hold copies, so UI edits
        /// leave these untouched and the Update methods can compare text by Id to tell edited rows
        /// from unchanged ones.
        /// </summary>
        List<PublicVaccination> _originalVaccinations = new List<PublicVaccination>();
        /// <summary>
        /// Items removed with DeleteVaccineCommand since the last load; UpdateVaccinations deletes
        /// those whose Id is in the originals. The allergy and medication pairs below work the same
        /// way.
        /// </summary>
        List<PublicVaccination> _deletedVaccinations = new List<PublicVaccination>();
        List<PublicAllergy> _originalAllergies = new List<PublicAllergy>();
        List<PublicAllergy> _deletedAllergies = new List<PublicAllergy>();
        List<PublicMedication> _originalMedications = new List<PublicMedication>();
        List<PublicMedication> _deletedMedications = new List<PublicMedication>();
        bool _isBusy;
        bool _isActivityIndicatorRunning;
        string _evteRex;
        string _contactName;
        string _emergencyContactName;
        string _emergencyContactAddressFirstLine;
        string _emergencyContactAddressSecondLine;
        string _dateOfBirthString;
        string _bloodType;
        string _gender;
        string _gpAddressFirstLine;
        string _gpAddressSecondLine;
        string _postCode;
        string _language;
        string _height;
        string _weight;
        string _preexistingConditions;
        string _other;

        /// <summary>
        /// Picker value. When the record has no date of birth it starts at the moment of loading,
        /// and AnyChanges treats a value still equal to today as not picked.
        /// </summary>
        DateTime _dateOfBirth;
        /// <summary>
        /// Enum form of the BloodType string, set by AnyChanges and read by FinishCommand only when
        /// _updateBloodType is set; _genderSelected works the same way for Gender.
        /// </summary>
        BloodType _bloodTypeSelected;
        Gender _genderSelected;
        /// <summary>
        /// Written by AnyChanges to mark which of the three typed fields differ from the loaded
        /// record, so FinishCommand overrides only those in the PUT body.
        /// </summary>
        bool _updateDateOfBirth;
        bool _updateBloodType;
        bool _updateGender;
        /// <summary>
        /// Visibility flags computed in UpdateData from the loaded values; nothing else in the view
        /// model recomputes them after the user edits fields or lists.
        /// </summary>
        bool _anyEmergencyContactAddress;
        bool _anyGPAddress;
        bool _showOnlyBloodType;
        bool _showOnlyWeight;
        bool _anyVaccination;
        bool _anyAllergy;
        bool _anyMedication;
        /// <summary>
        /// Step of the multi-page editor; ContinueCommand keeps it within 0 to 3, while
        /// GoToPageCommand sets it from a command parameter.
        /// </summary>
        int _currentPageIndex;

        /// <summary>
        /// Guard shared by the async commands: each returns at once while it is true, so a second
        /// tap during a network call or navigation does nothing. Each early return in those
        /// commands resets it before leaving.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// Drives the loading spinner separately from IsBusy: page loads and GoToEditCommand toggle
        /// only IsBusy, while export and finish toggle both.
        /// </summary>
        public bool IsActivityIndicatorRunning
        {
            get
            {
                return _isActivityIndicatorRunning;
            }
            set
            {
                _isActivityIndicatorRunning = value;
                OnPropertyChanged("IsActivityIndicatorRunning");
            }
        }

        public string EvteRex
        {
            get
            {
                return _evteRex;
            }
            set
            {
                _evteRex = value;
                OnPropertyChanged("EvteRex");
            }
        }

        public string ContactName
        {
            get
            {
                return _contactName;
            }
            set
            {
                _contactName = value;
                OnPropertyChanged("ContactName");
            }
        }

        public string EmergencyContactName
        {
            get
            {
                return _emergencyContactName;
            }
            set
            {
                _emergencyContactName = value;
                OnPropertyChanged("EmergencyContactName");
            }
        }

        public string EmergencyContactAddressFirstLine
        {
            get
            {
                return _emergencyContactAddressFirstLine;
            }
            set
            {
                _emergencyContactAddressFirstLine = value;
                OnPropertyChanged("EmergencyContactAddressFirstLine");
            }
        }

        public string EmergencyContactAddressSecondLine
        {
            get
            {
                return _emergencyContactAddressSecondLine;
            }
            set
            {
                _emergencyContactAddressSecondLine = value;
                OnPropertyChanged("EmergencyContactAddressSecondLine");
            }
        }

        /// <summary>
        /// Display text for the loaded date; it is null when the record has no date of birth,
        /// because UpdateData applies ToShortDateString through the null-conditional operator.
        /// </summary>
        public string DateOfBirthString
        {
            get
            {
                return _dateOfBirthString;
            }
            set
            {
                _dateOfBirthString = value;
                OnPropertyChanged("DateOfBirthString");
            }
        }

        public DateTime DateOfBirth
        {
            get
            {
                return _dateOfBirth;
            }
            set
            {
                _dateOfBirth = value;
                OnPropertyChanged("DateOfBirth");
            }
        }

        public string BloodType
        {
            get
            {
                return _bloodType;
            }
            set
            {
                _bloodType = value;
                OnPropertyChanged("BloodType");
            }
        }

        /// <summary>
        /// A new list is built on each read. These strings are the exact keys that AnyChanges maps
        /// to the BloodType enum and that UpdateData maps back from it; "N/A" has no case there, so
        /// it falls to the default and becomes NO_ANSWER, as an empty string does.
        /// </summary>
        public List<string> BloodTypeList
        {
            get
            {
                return new List<string>
                {
                    "A+",
                    "B+",
                    "0+",
                    "AB+",
                    "A-",
                    "B-",
                    "0-",
                    "AB-",
                    "N/A"
                };
            }
        }

        public string Gender
        {
            get
            {
                return _gender;
            }
            set
            {
                _gender = value;
                OnPropertyChanged("Gender");
            }
        }

        /// <summary>
        /// Same contract as BloodTypeList: "Transgender" maps to the Trasgender member, and "N/A"
        /// or an empty string falls to NO_ANSWER in AnyChanges.
        /// </summary>
        public List<string> GenderList
        {
            get
            {
                return new List<string>
                {
                    "Male",
                    "Female",
                    "Transgender",
                    "Other",
                    "N/A"
                };
            }
        }

        /// <summary>
        /// The setter replaces the whole collection. UpdateData does this on each load, and the
        /// change notification makes the view rebind to the new instance.
        /// </summary>
        public ObservableCollection<PublicVaccination> Vaccinations
        {
            get
            {
                return _vaccinations;
            }
            set
            {
                _vaccinations = value;
                OnPropertyChanged("Vaccinations");
            }
        }

        public string GPAddressFirstLine
        {
            get
            {
                return _gpAddressFirstLine;
            }
            set
            {
                _gpAddressFirstLine = value;
                OnPropertyChanged("GPAddressFirstLine");
            }
        }

        public string GPAddressSecondLine
        {
            get
            {
                return _gpAddressSecondLine;
            }
            set
            {
                _gpAddressSecondLine = value;
                OnPropertyChanged("GPAddressSecondLine");
            }
        }

        public string PostCode
        {
            get
            {
                return _postCode;
            }
            set
            {
                _postCode = value;
                OnPropertyChanged("PostCode");
            }
        }

        public string Language
        {
            get
            {
                return _language;
            }
            set
            {
                _language = value;
                OnPropertyChanged("Language");
            }
        }

        public string Height
        {
            get
            {
                return _height;
            }
            set
            {
                _height = value;
                OnPropertyChanged("Height");
            }
        }

        public string Weight
        {
            get
            {
                return _weight;
            }
            set
            {
                _weight = value;
                OnPropertyChanged("Weight");
            }
        }

        public ObservableCollection<PublicAllergy> Allergies
        {
            get
            {
                return _allergies;
            }
            set
            {
                _allergies = value;
                OnPropertyChanged("Allergies");
            }
        }

        public string PreexistingConditions
        {
            get
            {
                return _preexistingConditions;
            }
            set
            {
                _preexistingConditions = value;
                OnPropertyChanged("PreexistingConditions");
            }
        }

        public ObservableCollection<PublicMedication> Medications
        {
            get
            {
                return _medications;
            }
            set
            {
                _medications = value;
                OnPropertyChanged("Medications");
            }
        }

        public string Other
        {
            get
            {
                return _other;
            }
            set
            {
                _other = value;
                OnPropertyChanged("Other");
            }
        }

        /// <summary>
        /// True when either emergency contact address line held non-blank text at load.
        /// </summary>
        public bool AnyEmergencyContactAddress
        {
            get
            {
                return _anyEmergencyContactAddress;
            }
            set
            {
                _anyEmergencyContactAddress = value;
                OnPropertyChanged("AnyEmergencyContactAddress");
            }
        }

        public bool AnyGPAddress
        {
            get
            {
                return _anyGPAddress;
            }
            set
            {
                _anyGPAddress = value;
                OnPropertyChanged("AnyGPAddress");
            }
        }

        /// <summary>
        /// True only when the loaded gender is blank and a blood type is present; ShowOnlyWeight
        /// follows the same rule for height and weight.
        /// </summary>
        public bool ShowOnlyBloodType
        {
            get
            {
                return _showOnlyBloodType;
            }
            set
            {
                _showOnlyBloodType = value;
                OnPropertyChanged("ShowOnlyBloodType");
            }
        }

        public bool ShowOnlyWeight
        {
            get
            {
                return _showOnlyWeight;
            }
            set
            {
                _showOnlyWeight = value;
                OnPropertyChanged("ShowOnlyWeight");
            }
        }

        public bool AnyVaccination
        {
            get
            {
                return _anyVaccination;
            }
            set
            {
                _anyVaccination = value;
                OnPropertyChanged("AnyVaccination");
            }
        }

        public bool AnyAllergy
        {
            get
            {
                return _anyAllergy;
            }
            set
            {
                _anyAllergy = value;
                OnPropertyChanged("AnyAllergy");
            }
        }

        public bool AnyMedication
        {
            get
            {
                return _anyMedication;
            }
            set
            {
                _anyMedication = value;
                OnPropertyChanged("AnyMedication");
            }
        }

        public int CurrentPageIndex
        {
            get
            {
                return _currentPageIndex;
            }
            set
            {
                _currentPageIndex = value;
                OnPropertyChanged("CurrentPageIndex");
            }
        }

        /// <summary>
        /// Each read returns a new Command. The added item gets a fresh GUID as its Id, which never
        /// matches an Id in _originalVaccinations, so UpdateVaccinations posts it; if its text
        /// stays blank, it is skipped and never sent.
        /// </summary>
        public Command AddVaccineCommand
        {
            get
            {
                return new Command(() =>
                {
                    Vaccinations.Add(new PublicVaccination { Id = Guid.NewGuid().ToString() });
                });
            }
        }

        /// <summary>
        /// Removes the tapped item from the bound list and records it. An item added in this
        /// session is recorded too, but UpdateVaccinations only deletes Ids present in the loaded
        /// snapshot, so such an item is simply dropped.
        /// </summary>
        public Command DeleteVaccineCommand
        {
            get
            {
                return new Command(arg =>
                {
                    var vaccination = arg as PublicVaccination;
                    Vaccinations.Remove(vaccination);
                    _deletedVaccinations.Add(vaccination);
                });
            }
        }

        /// <summary>
        /// Same pattern as AddVaccineCommand: a fresh GUID Id means the item is posted on save, and
        /// blank text means it is not sent.
        /// </summary>
        public Command AddAllergyCommand
        {
            get
            {
                return new Command(() =>
                {
                    Allergies.Add(new PublicAllergy { Id = Guid.NewGuid().ToString() });
                });
            }
        }

        /// <summary>
        /// Same as DeleteVaccineCommand, but for allergies and _deletedAllergies.
        /// </summary>
        public Command DeleteAllergyCommand
        {
            get
            {
                return new Command(arg =>
                {
                    var allergy = arg as PublicAllergy;
                    Allergies.Remove(allergy);
                    _deletedAllergies.Add(allergy);
                });
            }
        }

        /// <summary>
        /// Same pattern as AddVaccineCommand, but for medications.
        /// </summary>
        public Command AddMedicationCommand
        {
            get
            {
                return new Command(() =>
                {
                    Medications.Add(new PublicMedication { Id = Guid.NewGuid().ToString() });
                });
            }
        }

        /// <summary>
        /// Same as DeleteVaccineCommand, but for medications and _deletedMedications.
        /// </summary>
        public Command DeleteMedicationCommand
        {
            get
            {
                return new Command(arg =>
                {
                    var medication = arg as PublicMedication;
                    Medications.Remove(medication);
                    _deletedMedications.Add(medication);
                });
            }
        }

        /// <summary>
        /// Pushes the edit view with the loaded record. IsBusy stays true until PushAsync
        /// completes, so a double tap cannot push the view twice.
        /// </summary>
        public Command GoToEditCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (IsBusy)
                    {
                        return;
                    }

                    IsBusy = true;

                    await _page.Navigation.PushAsync(new PublicInfoEditView(_publicLorsaniaUser));

                    IsBusy = false;
                });
            }
        }

        /// <summary>
        /// Runs in order: storage permission, connectivity, token validity, then the PDF request
        /// and the local save. Each failure clears both busy flags and stops, and an expired token
        /// also signs the user out.
        /// </summary>
        public Command ExportToPdfCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (IsBusy)
                    {
                        return;
                    }

                    IsBusy = true;
                    IsActivityIndicatorRunning = true;

                    // A refused permission ends the command silently here; any explanation comes
                    // only from the rationale alert inside RequestStoragePermissionsAsync.
                    bool hasStoragePermissions = await RequestStoragePermissionsAsync();

                    if (!hasStoragePermissions)
                    {
                        IsBusy = false;
                        IsActivityIndicatorRunning = false;
                        return;
                    }

                    // The connectivity and token checks run before any request, so a failed check
                    // sends nothing to the server.
                    if (!_apiServices.HasInternetConnection())
                    {
                        await _page.DisplayAlert("No Internet access",
                            "Check your connection and try again.",
                            "Ok");

                        IsBusy = false;
                        IsActivityIndicatorRunning = false;
                        return;
                    }

                    if (!_apiServices.IsTokenValid())
                    {
                        await _page.DisplayAlert("Session expired",
                   "Your session has expired, please, log in again.",
                   "Ok");

                        IsBusy = false;
                        IsActivityIndicatorRunning = false;

                        // Clears every stored credential and sets the token expiry to now, then
                        // replaces MainPage with a new navigation stack rooted at MainView,
                        // discarding the current stack; FinishCommand repeats the same block.
                        Settings.Password = "";
                        Settings.Email = "";
                        Settings.UserName = "";
                        Settings.ImplantId = "";
                        Settings.AccessToken = "";
                        Settings.AccessTokenExpirationDate = DateTime.UtcNow;
                        Application.Current.MainPage = new NavigationPage(new MainView());
                        return;
                    }

                    // The bound collections are copied into plain lists, so the request sees the
                    // entries as they are at this moment, including unsaved ones.
                    var vaccinations = new List<PublicVaccination>();
                    vaccinations.AddRange(Vaccinations);
                    var allergies = new List<PublicAllergy>();
                    allergies.AddRange(Allergies);
                    var medications = new List<PublicMedication>();
                    medications.AddRange(Medications);

                    // The user fields sent here come from the loaded record, not from the edited
                    // properties, so unsaved field edits do not appear in the PDF.
                    var bytes = await _apiServices.GetPublicInfoPdfAsync(
                        _publicLorsaniaUser,
                        vaccinations,
                        allergies,
                        medications,
                        Settings.AccessToken);

                    // Null or zero-length content counts as a failed export, with an error alert
                    // and no file written.
                    if (bytes == null || bytes.Length == 0)
                    {
                        await _page.DisplayAlert("Error",
                            "Something went wrong exporting your information to PDF.",
                            "Ok");

                        IsBusy = false;
                        IsActivityIndicatorRunning = false;
                        return;
                    }

                    // The bytes are handed to LocalFileService with the name PublicInfo and the
                    // extension pdf; the busy flags clear only after the save is awaited.
                    LocalFileService localFileService = new LocalFileService(_page);
                    await localFileService.SaveAsync(bytes, "PublicInfo", "pdf");

                    IsBusy = false;
                    IsActivityIndicatorRunning = false;
                });
            }
        }

        /// <summary>
        /// The command parameter must be an integer string such as "2"; int.Parse throws on
        /// anything else, and the value is not range-checked here.
        /// </summary>
        public Command GoToPageCommand
        {
            get
            {
                return new Command<string>((pageIndex) =>
                {
                    CurrentPageIndex = int.Parse(pageIndex);
                });
            }
        }

        /// <summary>
        /// Advances one step and wraps: from step 3 it returns to 0, since (3 + 1) % 4 is 0.
        /// </summary>
        public Command ContinueCommand
        {
            get
            {
                return new Command(() =>
                {
                    CurrentPageIndex = (CurrentPageIndex + 1) % 4;
                });
            }
        }

        /// <summary>
        /// On steps 1 to 3 it moves back one step. On step 0 it leaves the page, asking first when
        /// AnyChanges reports edited fields; AnyChanges looks only at the scalar fields, so edits
        /// limited to the three lists pop the page without asking.
        /// </summary>
        public Command BackCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (CurrentPageIndex > 0)
                    {
                        CurrentPageIndex--;
                    }
                    else
                    {
                        if (AnyChanges())
                        {
                            var discardChanges = await _page.DisplayAlert("Discard changes",
                                "You have made some changes in your public information. Are you sure you want to discard your changes?",
                                "Yes",
                                "No");

                            if (discardChanges)
                            {
                                await _page.Navigation.PopAsync();
                            }
                        }
                        else
                        {
                            await _page.Navigation.PopAsync();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Runs the connectivity and token checks, then PUTs the user record only if AnyChanges
        /// finds edited fields, then syncs the lists. On success it shows a confirmation and pops
        /// the page.
        /// </summary>
        public Command FinishCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (IsBusy)
                    {
                        return;
                    }

                    IsBusy = true;
                    IsActivityIndicatorRunning = true;

                    if (!_apiServices.HasInternetConnection())
                    {
                        await _page.DisplayAlert("No Internet access",
                            "Check your connection and try again.",
                            "Ok");

                        IsBusy = false;
                        IsActivityIndicatorRunning = false;
                        return;
                    }

                    if (!_apiServices.IsTokenValid())
                    {
                        await _page.DisplayAlert("Session expired",
                    "Your session has expired, please, log in again.",
                    "Ok");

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

                    // AnyChanges must run before itemToUpdate is built, because it sets the
                    // _update flags and the selected enum values that are read just below.
                    if (AnyChanges())
                    {
                        // Editable text fields come from the bound properties. Id, UserId and, by
                        // default, the three typed fields come from the loaded record, so an
                        // unchanged date, blood type or gender is sent back as loaded.
                        var itemToUpdate = new PublicLorsaniaUser
                        {
                            Id = _publicLorsaniaUser.Id,
                            EvteRex = EvteRex,
                            ContactName = ContactName,
                            EmergencyContactName = EmergencyContactName,
                            EmergencyContactAddressFirstLine = EmergencyContactAddressFirstLine,
                            EmergencyContactAddressSecondLine = EmergencyContactAddressSecondLine,
                            DateOfBirth = _publicLorsaniaUser.DateOfBirth,
                            BloodType = _publicLorsaniaUser.BloodType,
                            Gender = _publicLorsaniaUser.Gender,
                            GPAddressFirstLine = GPAddressFirstLine,
                            GPAddressSecondLine = GPAddressSecondLine,
                            PostCode = PostCode,
                            Language = Language,
                            Height = Height,
                            Weight = Weight,
                            PreexistingConditions = PreexistingConditions,
                            Other = Other,
                            UserId = _publicLorsaniaUser.UserId
                        };

                        // Example: the record holds 1 May 1990 and the picker is changed to 2 May
                        // 1990; AnyChanges sets _updateDateOfBirth, and the new date replaces the
                        // loaded one here.
                        if (_updateDateOfBirth)
                        {
                            itemToUpdate.DateOfBirth = DateOfBirth;
                        }

                        if (_updateBloodType)
                        {
                            itemToUpdate.BloodType = _bloodTypeSelected;
                        }

                        if (_updateGender)
                        {
                            itemToUpdate.Gender = _genderSelected;
                        }

                        // A failed PUT returns before any list is touched, so the lists are never
                        // synced against a record that did not save.
                        var isSuccessful = await _apiServices.PutPublicLorsaniaUserAsync(itemToUpdate, Settings.AccessToken);

                        if (!isSuccessful)
                        {
                            await _page.DisplayAlert("Error",
                                "We could not save your changes. Please, try again later.",
                                "Ok");

                            IsBusy = false;
                            IsActivityIndicatorRunning = false;
                            return;
                        }
                    }

                    // Lists are synced after the user record and only when that step succeeded or
                    // was skipped. An item that could not be saved keeps the page open.
                    var listsSaved = await UpdateVaccinations();
                    // The non-short-circuit &= still awaits each call after a false, so all three
                    // lists are attempted and any single failure leaves listsSaved false.
                    listsSaved &= await UpdateAllergies();
                    listsSaved &= await UpdateMedications();

                    if (!listsSaved)
                    {
                        await _page.DisplayAlert("Error",
                            "We could not save your changes. Please, try again later.",
                            "Ok");

                        IsBusy = false;
                        IsActivityIndicatorRunning = false;
                        return;
                    }

                    // The page is popped only after this alert is dismissed and the busy flags are
                    // cleared.
                    await _page.DisplayAlert("Changes saved!",
                       "Your changes have been saved",
                       "Ok");

                    IsBusy = false;
                    IsActivityIndicatorRunning = false;

                    await _page.Navigation.PopAsync();
                });
            }
        }

        /// <summary>
        /// Uses a record already in hand, so the user record is not fetched; UpdateData still
        /// fetches the three lists.
        /// </summary>
        public PublicInfoViewModel(Page page, PublicLorsaniaUser publicLorsaniaUser)
        {
            _page = page;
            _publicLorsaniaUser = publicLorsaniaUser;

            UpdateData();
        }

        /// <summary>
        /// Fetches the record by Settings.UserId. With refreshOnAppearing, the fetch runs on each
        /// Appearing event of the page, so data reloads whenever the page is shown again, for
        /// example after a pushed page is popped; otherwise the fetch starts at once from the
        /// constructor.
        /// </summary>
        public PublicInfoViewModel(Page page, bool refreshOnAppearing = false)
        {
            _page = page;

            if (refreshOnAppearing)
            {
                _page.Appearing += RefreshView;
            }
            else
            {
                GetPublicDataAndUpdate();
            }
        }

        /// <summary>
        /// This method is async void, so the constructor returns before the fetch ends and no
        /// caller receives its exceptions. With no connection or a null record, it alerts and pops
        /// the page; on success it hands off to UpdateData, which clears IsBusy when done.
        /// </summary>
        private async void GetPublicDataAndUpdate()
        {
            // Setting IsBusy during the load also makes the guarded commands ignore taps until
            // loading ends.
            IsBusy = true;

            if (!_apiServices.HasInternetConnection())
            {
                await _page.DisplayAlert("No Internet access",
                    "Check your connection and try again.",
                    "Ok");

                // Failure pops this page, so the user lands back on the previous page.
                await _page.Navigation.PopAsync();
                IsBusy = false;
                return;
            }

            // The record is looked up by the stored Settings.UserId, not by any id held in this
            // view model.
            _publicLorsaniaUser = await _apiServices.GetPublicLorsaniaUserByUserIdAsync(Settings.UserId);

            if (_publicLorsaniaUser == null)
            {
                await _page.DisplayAlert("Error",
               "We could not get your public info. Please try again later.",
               "Ok");

                await _page.Navigation.PopAsync();
                IsBusy = false;
                return;
            }

            UpdateData();
        }

        /// <summary>
        /// Copies _publicLorsaniaUser into the bound properties and reloads the three lists;
        /// requires _publicLorsaniaUser to be non-null. async void, so callers are not told when
        /// loading ends.
        /// </summary>
        private async void UpdateData()
        {
            IsBusy = true;

            // Connectivity is checked again here because the first constructor reaches UpdateData
            // without going through GetPublicDataAndUpdate.
            if (!_apiServices.HasInternetConnection())
            {
                await _page.DisplayAlert("No Internet access",
                    "Check your connection and try again.",
                    "Ok");

                await _page.Navigation.PopAsync();
                IsBusy = false;
                return;
            }

            EvteRex = _publicLorsaniaUser.EvteRex;
            ContactName = _publicLorsaniaUser.ContactName;
            EmergencyContactName = _publicLorsaniaUser.EmergencyContactName;
            EmergencyContactAddressFirstLine = _publicLorsaniaUser.EmergencyContactAddressFirstLine;
            EmergencyContactAddressSecondLine = _publicLorsaniaUser.EmergencyContactAddressSecondLine;
            // A missing date gives a null display string, and the picker falls back to the current
            // date and time, which AnyChanges later recognises by comparing against today.
            DateOfBirthString = _publicLorsaniaUser.DateOfBirth?.ToShortDateString();
            DateOfBirth = _publicLorsaniaUser.DateOfBirth ?? DateTime.Now;

            // Maps the enum to the picker string; any value without a case, such as NO_ANSWER,
            // becomes an empty string.
            switch (_publicLorsaniaUser.BloodType)
            {
                case Models.BloodType.A_POS:
                    BloodType = "A+";
                    break;

                case Models.BloodType.B_POS:
                    BloodType = "B+";
                    break;

                case Models.BloodType.ZERO_POS:
                    BloodType = "0+";
                    break;

                case Models.BloodType.AB_POS:
                    BloodType = "AB+";
                    break;

                case Models.BloodType.A_NEG:
                    BloodType = "A-";
                    break;

                case Models.BloodType.B_NEG:
                    BloodType = "B-";
                    break;

                case Models.BloodType.ZERO_NEG:
                    BloodType = "0-";
                    break;

                case Models.BloodType.AB_NEG:
                    BloodType = "AB-";
                    break;

                default:
                    BloodType = "";
                    break;
            }

            // NO_ANSWER becomes an empty string and Trasgender becomes the picker's "Transgender";
            // other members use their enum name, which for Male, Female and Other matches
            // GenderList.
            Gender = (_publicLorsaniaUser.Gender == Models.Gender.NO_ANSWER) ? ""
                : (_publicLorsaniaUser.Gender == Models.Gender.Trasgender) ? "Transgender"
                : _publicLorsaniaUser.Gender.ToString();
            GPAddressFirstLine = _publicLorsaniaUser.GPAddressFirstLine;
            GPAddressSecondLine = _publicLorsaniaUser.GPAddressSecondLine;
            PostCode = _publicLorsaniaUser.PostCode;
            Language = _publicLorsaniaUser.Language;
            Height = _publicLorsaniaUser.Height;
            Weight = _publicLorsaniaUser.Weight;
            PreexistingConditions = _publicLorsaniaUser.PreexistingConditions;
            Other = _publicLorsaniaUser.Other;
            // Either line is enough: a blank first line with a non-blank second line still gives
            // true.
            AnyEmergencyContactAddress = !string.IsNullOrWhiteSpace(EmergencyContactAddressFirstLine)
                || !string.IsNullOrWhiteSpace(EmergencyContactAddressSecondLine);
            AnyGPAddress = !string.IsNullOrWhiteSpace(GPAddressFirstLine)
                || !string.IsNullOrWhiteSpace(GPAddressSecondLine);
            ShowOnlyBloodType = string.IsNullOrWhiteSpace(Gender)
                && !string.IsNullOrWhiteSpace(BloodType);
            ShowOnlyWeight = string.IsNullOrWhiteSpace(Height) && !string.IsNullOrWhiteSpace(Weight);

            //Retrieve vaccinations
            var vaccinations = await _apiServices.GetPublicVaccinationsByUserIdAsync(_publicLorsaniaUser.UserId);

            // Fresh collections and empty deleted lists on every load, so deletions recorded
            // before a reload are not replayed by the next save.
            Vaccinations = new ObservableCollection<PublicVaccination>();
            _originalVaccinations = new List<PublicVaccination>();
            _deletedVaccinations = new List<PublicVaccination>();

            foreach (var vaccination in vaccinations)
            {
                // Each bound item is a new object copying Id, text and UserId, while the fetched
                // object goes into the snapshot; editing the bound item therefore cannot change
                // the snapshot used by UpdateVaccinations.
                Vaccinations.Add(new PublicVaccination
                {
                    Id = vaccination.Id,
                    Vaccination = vaccination.Vaccination,
                    UserId = vaccination.UserId
                });

                _originalVaccinations.Add(vaccination);
            }

            // Computed once here; adding or deleting items afterwards does not update it.
            AnyVaccination = Vaccinations.Count != 0;

            //Retrieve allergies
            var allergies = await _apiServices.GetPublicAllergiesByUserIdAsync(_publicLorsaniaUser.UserId);

            // Allergies and medications follow the same reload, copy and snapshot steps as
            // vaccinations.
            Allergies = new ObservableCollection<PublicAllergy>();
            _originalAllergies = new List<PublicAllergy>();
            _deletedAllergies = new List<PublicAllergy>();

            foreach (var allergy in allergies)
            {
                Allergies.Add(new PublicAllergy
                {
                    Id = allergy.Id,
                    Allergy = allergy.Allergy,
                    UserId = allergy.UserId
                });

                _originalAllergies.Add(allergy);
            }

            AnyAllergy = Allergies.Count != 0;

            //Retrieve medications
            var medications = await _apiServices.GetPublicMedicationsByUserIdAsync(_publicLorsaniaUser.UserId);

            Medications = new ObservableCollection<PublicMedication>();
            _originalMedications = new List<PublicMedication>();
            _deletedMedications = new List<PublicMedication>();

            foreach (var medication in medications)
            {
                Medications.Add(new PublicMedication
                {
                    Id = medication.Id,
                    Medication = medication.Medication,
                    UserId = medication.UserId
                });

                _originalMedications.Add(medication);
            }

            AnyMedication = Medications.Count != 0;

            // IsBusy clears only after all three lists have loaded.
            IsBusy = false;
        }

        /// <summary>
        /// Appearing handler; each firing starts a new fetch and a full reload, replacing any
        /// unsaved edits in the bound properties and lists.
        /// </summary>
        private void RefreshView(object sender, EventArgs e)
        {
            GetPublicDataAndUpdate();
        }

        /// <summary>
        /// Returns true when any scalar field differs from the loaded record. As a side effect, it
        /// sets _updateDateOfBirth (reset to false at the start), _bloodTypeSelected,
        /// _genderSelected and the blood type and gender flags that FinishCommand reads. List edits
        /// are not considered.
        /// </summary>
        private bool AnyChanges()
        {
            //DateOfBirth
            _updateDateOfBirth = false;

            // With no stored date, the picker started at the current date, so any other date
            // counts as picked. Example: an untouched picker shows today and sets no flag, while 3
            // March 1985 sets it. Only day, month and year are compared.
            if (DateOfBirth.Day != DateTime.Now.Day || DateOfBirth.Month != DateTime.Now.Month || DateOfBirth.Year != DateTime.Now.Year)
            {
                if (_publicLorsaniaUser.DateOfBirth == null)
                {
                    _updateDateOfBirth = true;
                }
            }

            // With a stored date, any difference in day, month or year from the picker flags an
            // update; the time of day is ignored.
            if (_publicLorsaniaUser.DateOfBirth != null &&
                (DateOfBirth.Day != _publicLorsaniaUser.DateOfBirth?.Day ||
                DateOfBirth.Month != _publicLorsaniaUser.DateOfBirth?.Month ||
                DateOfBirth.Year != _publicLorsaniaUser.DateOfBirth?.Year))
            {
                _updateDateOfBirth = true;
            }

            //BloodType
            switch (BloodType)
            {
                // Maps the picker string back to the enum; "N/A", an empty string or null fall to
                // the default and become NO_ANSWER.
                case "A+":
                    _bloodTypeSelected = Models.BloodType.A_POS;
                    break;

                case "B+":
                    _bloodTypeSelected = Models.BloodType.B_POS;
                    break;

                case "0+":
                    _bloodTypeSelected = Models.BloodType.ZERO_POS;
                    break;

                case "AB+":
                    _bloodTypeSelected = Models.BloodType.AB_POS;
                    break;

                case "A-":
                    _bloodTypeSelected = Models.BloodType.A_NEG;
                    break;

                case "B-":
                    _bloodTypeSelected = Models.BloodType.B_NEG;
                    break;

                case "0-":
                    _bloodTypeSelected = Models.BloodType.ZERO_NEG;
                    break;

                case "AB-":
                    _bloodTypeSelected = Models.BloodType.AB_NEG;
                    break;

                default:
                    _bloodTypeSelected = EldaNex.Models.BloodType.NO_ANSWER;
                    break;
            }

            // A difference from the loaded enum marks the blood type for the PUT body.
            if (_bloodTypeSelected != _publicLorsaniaUser.BloodType)
            {
                _updateBloodType = true;
            }

            //Gender
            switch (Gender)
            {
                // Same mapping for gender: "N/A", an empty string or null fall to the default and
                // become NO_ANSWER.
                case "Male":
                    _genderSelected = EldaNex.Models.Gender.Male;
                    break;

                case "Female":
                    _genderSelected = EldaNex.Models.Gender.Female;
                    break;

                case "Transgender":
                    _genderSelected = EldaNex.Models.Gender.Trasgender;
                    break;

                case "Other":
                    _genderSelected = EldaNex.Models.Gender.Other;
                    break;

                default:
                    _genderSelected = EldaNex.Models.Gender.NO_ANSWER;
                    break;
            }

            if (_genderSelected != _publicLorsaniaUser.Gender)
            {
                _updateGender = true;
            }

            // A change to a typed field returns early, skipping the text comparison.
            if (_updateBloodType || _updateGender || _updateDateOfBirth)
            {
                return true;
            }

            // Plain string != is ordinal and case-sensitive, and null differs from an empty
            // string, so a field loaded as null that now holds "" counts as a change.
            if (EvteRex != _publicLorsaniaUser.EvteRex
                || ContactName != _publicLorsaniaUser.ContactName
                || EmergencyContactName != _publicLorsaniaUser.EmergencyContactName
                || EmergencyContactAddressFirstLine != _publicLorsaniaUser.EmergencyContactAddressFirstLine
                || EmergencyContactAddressSecondLine != _publicLorsaniaUser.EmergencyContactAddressSecondLine
                || GPAddressFirstLine != _publicLorsaniaUser.GPAddressFirstLine
                || GPAddressSecondLine != _publicLorsaniaUser.GPAddressSecondLine
                || PostCode != _publicLorsaniaUser.PostCode
                || Language != _publicLorsaniaUser.Language
                || Height != _publicLorsaniaUser.Height
                || Weight != _publicLorsaniaUser.Weight
                || PreexistingConditions != _publicLorsaniaUser.PreexistingConditions
                || Other != _publicLorsaniaUser.Other)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares the edited list with the copy taken on load: blank entries are skipped, entries
        /// with a known Id are sent only if their text changed, and unknown Ids are posted as new.
        /// Returns false when a put or post failed.
        /// </summary>
        private async Task<bool> UpdateVaccinations()
        {
            // Starts true and is ANDed with each put or post result, so one failure makes the
            // whole result false while later items are still sent.
            var saved = true;
            // Blank or whitespace-only entries are skipped, whether new or existing.
            foreach (var vaccination in Vaccinations)
            {
                if (!string.IsNullOrWhiteSpace(vaccination.Vaccination))
                {
                    // Matched by Id against the snapshot: a match with changed text is PUT, a
                    // match with the same text is not sent, and no match means the entry was added
                    // in this session and is POSTed.
                    var originalVaccination = _originalVaccinations
                        .Find(x => x.Id == vaccination.Id);

                    if (originalVaccination != null)
                    {
                        if (originalVaccination.Vaccination != vaccination.Vaccination)
                        {
                            saved &= await _apiServices.PutPublicVaccinationAsync(
                                vaccination, Settings.AccessToken);
                        }
                    }
                    else
                    {
                        saved &= await _apiServices.PostPublicVaccinationAsync(
                                vaccination, Settings.AccessToken);
                    }
                }
            }

            // Only removed items whose Id is in the snapshot exist on the server, so only those
            // get a delete call; the delete result is not folded into saved.
            foreach (var vaccination in _deletedVaccinations)
            {
                var originalVaccination = _originalVaccinations
                .Find(x => x.Id == vaccination.Id);

                if (originalVaccination != null)
                {
                    await _apiServices.DeletePublicVaccinationAsync(
                                vaccination.Id, Settings.AccessToken);
                }
            }

            return saved;
        }

        /// <summary>
        /// Same steps as UpdateVaccinations, applied to the allergies, their snapshot and their
        /// deleted list.
        /// </summary>
        private async Task<bool> UpdateAllergies()
        {
            var saved = true;
            foreach (var allergy in Allergies)
            {
                if (!string.IsNullOrWhiteSpace(allergy.Allergy))
                {
                    var originalAllergy = _originalAllergies
                        .Find(x => x.Id == allergy.Id);

                    if (originalAllergy != null)
                    {
                        if (originalAllergy.Allergy != allergy.Allergy)
                        {
                            saved &= await _apiServices.PutPublicAllergyAsync(
                                allergy, Settings.AccessToken);
                        }
                    }
                    else
                    {
                        saved &= await _apiServices.PostPublicAllergyAsync(
                                allergy, Settings.AccessToken);
                    }
                }
            }

            // As with vaccinations, only deleted allergies present in the snapshot are deleted,
            // and their results do not affect saved.
            foreach (var allergy in _deletedAllergies)
            {
                var originalAllergy = _originalAllergies
                .Find(x => x.Id == allergy.Id);

                if (originalAllergy != null)
                {
                    await _apiServices.DeletePublicAllergyAsync(
                                allergy.Id, Settings.AccessToken);
                }
            }

            return saved;
        }

        /// <summary>
        /// Same steps as UpdateVaccinations, applied to the medications, their snapshot and their
        /// deleted list.
        /// </summary>
        private async Task<bool> UpdateMedications()
        {
            var saved = true;
            foreach (var medication in Medications)
            {
                if (!string.IsNullOrWhiteSpace(medication.Medication))
                {
                    var originalMedication = _originalMedications
                        .Find(x => x.Id == medication.Id);

                    if (originalMedication != null)
                    {
                        if (originalMedication.Medication != medication.Medication)
                        {
                            saved &= await _apiServices.PutPublicMedicationAsync(
                                medication, Settings.AccessToken);
                        }
                    }
                    else
                    {
                        saved &= await _apiServices.PostPublicMedicationAsync(
                                medication, Settings.AccessToken);
                    }
                }
            }

            // As with vaccinations, only deleted medications present in the snapshot are deleted,
            // and their results do not affect saved.
            foreach (var medication in _deletedMedications)
            {
                var originalMedication = _originalMedications
                .Find(x => x.Id == medication.Id);

                if (originalMedication != null)
                {
                    await _apiServices.DeletePublicMedicationAsync(
                                medication.Id, Settings.AccessToken);
                }
            }

            return saved;
        }

        /// <summary>
        /// Returns true at once if storage permission is already granted. Otherwise it shows a
        /// rationale alert when the plugin reports one is due, requests the permission, and returns
        /// true only if the result for Storage is Granted. If the result dictionary lacks Storage,
        /// the earlier non-granted status stands and the method returns false.
        /// </summary>
        async Task<bool> RequestStoragePermissionsAsync()
        {
            var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);

            if (status != PermissionStatus.Granted)
            {
                if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Storage))
                {
                    await _page.DisplayAlert("Permissions needed", "Storage permissions needed.", "Ok");
                }

                var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Storage });

                if (results.ContainsKey(Permission.Storage))
                {
                    status = results[Permission.Storage];
                }

                if (status == PermissionStatus.Granted)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return true;
            }
        }
    }
}
