/*
 * Backs a multi-step screen that shows and edits a user's private health profile: scalar details
 * such as insurance, addresses, height and weight, plus vaccination and medication lists and six
 * lists of uploaded documents. Loading runs through GetPrivateDataAndUpdate or goes straight to
 * UpdateData, which copy the server data into bindable properties and keep snapshot lists of
 * exactly what was loaded. Add and delete commands change only the in-memory collections, and each
 * removal is recorded in a matching deleted list. FinishCommand then compares the current state
 * with the snapshots to put the user record, post new items, put changed ones and delete removed
 * ones, uploading or removing document files alongside their records. Most network commands share
 * the same connection and token checks, and an expired token clears the stored login and returns
 * to MainView.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using EldaNex.Services;
using EldaNex.Models;
using EldaNex.Views;
using EldaNex.Helpers;
using Xamarin.Forms;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace EldaNex.ViewModels
{
    /// <summary>
    /// View model behind the private info pages. It extends BindableObject to use its
    /// OnPropertyChanged, so every property setter below notifies the view even when the new value
    /// equals the old one. The object moves through three stages: a load fills the properties and
    /// snapshots, commands edit the collections, and FinishCommand writes the differences back.
    /// </summary>
    public class PrivateInfoViewModel : BindableObject
    {
        #region Fields
        /// <summary>
        /// One service instance handles every connection check, token check, fetch, upload, put,
        /// post and delete this view model makes. Every server call also reads Settings.AccessToken
        /// at the moment it is made.
        /// </summary>
        ApiServices _apiServices = new ApiServices();

        /// <summary>
        /// The page that owns this view model. It is used for alerts, for navigation and as the
        /// host handed to LocalFileService. In the second constructor its Appearing event may also
        /// trigger reloads.
        /// </summary>
        private Page _page;
        /// <summary>
        /// Server copy of the user's profile as last loaded. UpdateData fills the scalar properties
        /// from it, AnyChanges compares against it, and FinishCommand takes its Id and UserId for
        /// the put. It stays null until a load sets it when the constructor without a user argument
        /// is used.
        /// </summary>
        private PrivateLorsaniaUser _privateLorsaniaUser;

        /// <summary>
        /// Re-entry guard. Commands that begin by checking IsBusy return at once while another
        /// operation runs, so a second tap cannot start a parallel file pick or save. Every exit
        /// path of those commands clears it again.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Set only by the commands that call the server or write files (load document, export and
        /// finish). IsBusy is separate because the file-pick and navigation commands set it as
        /// well.
        /// </summary>
        private bool _isActivityIndicatorRunning;
        private string _evteRex;
        private string _privateInsurance;
        private string _contactName;
        private string _gpAddressFirstLine;
        private string _gpAddressSecondLine;
        private string _postCode;
        private string _userAddressFirstLine;
        private string _userAddressSecondLine;
        private string _userAddressPostCode;
        private string _height;
        private string _weight;
        /// <summary>
        /// Editable collections shown in the views. Vaccinations and the six document lists hold
        /// bindable wrappers built from the server items. Medications holds PrivateMedication
        /// objects directly, created as copies in UpdateData.
        /// </summary>
        private ObservableCollection<PrivateVaccinationBindable> _vaccinations;
        private string _preexistingConditions;
        private ObservableCollection<PrivateMedication> _medications;
        private ObservableCollection<PrivateDocumentBindable> _medicalRecords;
        private ObservableCollection<PrivateDocumentBindable> _medicalScans;
        private ObservableCollection<PrivateDocumentBindable> _bloodResults;
        private ObservableCollection<PrivateDocumentBindable> _urineResults;
        private ObservableCollection<PrivateDocumentBindable> _otherResults;
        private ObservableCollection<PrivateDocumentBindable> _otherInformations;

        /// <summary>
        /// The _original lists hold the server objects as loaded by UpdateData and are not edited
        /// afterwards. The Update methods look up each entry by Id in them: no match means a new
        /// entry that is posted, and a match means an existing entry that is compared and maybe put
        /// or deleted. The _deleted lists collect entries removed through the delete commands until
        /// FinishCommand runs. UpdateData resets both kinds on every load.
        /// </summary>
        private List<PrivateVaccination> _originalVaccinations;
        private List<PrivateVaccinationBindable> _deletedVaccinations;
        private List<PrivateMedication> _originalMedications;
        private List<PrivateMedication> _deletedMedications;
        private List<PrivateMedicalRecord> _originalMedicalRecords;
        private List<PrivateDocumentBindable> _deletedMedicalRecords;
        private List<PrivateMedicalScan> _originalMedicalScans;
        private List<PrivateDocumentBindable> _deletedMedicalScans;
        private List<PrivateBloodResult> _originalBloodResults;
        private List<PrivateDocumentBindable> _deletedBloodResults;
        private List<PrivateUrineResult> _originalUrineResults;
        private List<PrivateDocumentBindable> _deletedUrineResults;
        private List<PrivateOtherResult> _originalOtherResults;
        private List<PrivateDocumentBindable> _deletedOtherResults;
        private List<PrivateOtherInformation> _originalOtherInformations;
        private List<PrivateDocumentBindable> _deletedOtherInformations;

        /// <summary>
        /// Visibility flags for the read-only view. They are computed only in UpdateData from the
        /// loaded values, and the add and delete commands do not recompute them, so they describe
        /// the data as it was at load time.
        /// </summary>
        private bool _anyGPAddress;
        private bool _anyUserAddress;
        private bool _showOnlyWeight;
        private bool _anyVaccination;
        private bool _anyMedication;
        private bool _anyMedicalRecord;
        private bool _anyMedicalScan;
        private bool _anyBloodResult;
        private bool _anyUrineResult;
        private bool _anyOtherResult;
        private bool _anyMedicalTestResult;
        private bool _anyOtherInformation;

        /// <summary>
        /// Index of the step shown by the multi-step editor. ContinueCommand keeps it within 0 to
        /// 5, while GoToPageCommand sets whatever number it parses.
        /// </summary>
        private int _currentPageIndex;

        #endregion

        #region General Info Objects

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

        /// <summary>
        /// Bound scalar fields of the profile. UpdateData fills them from the loaded user, the view
        /// edits them, and AnyChanges and FinishCommand read them back.
        /// </summary>
        public string EvteRex
        {
            get { return _evteRex; }
            set
            {
                _evteRex = value;
                OnPropertyChanged(nameof(EvteRex));
            }
        }
        public string PrivateInsurance
        {
            get { return _privateInsurance; }
            set
            {
                _privateInsurance = value;
                OnPropertyChanged(nameof(PrivateInsurance));
            }
        }
        public string ContactName
        {
            get { return _contactName; }
            set
            {
                _contactName = value;
                OnPropertyChanged(nameof(ContactName));
            }
        }
        public string GPAddressFirstLine
        {
            get { return _gpAddressFirstLine; }
            set
            {
                _gpAddressFirstLine = value;
                OnPropertyChanged(nameof(GPAddressFirstLine));
            }
        }
        public string GPAddressSecondLine
        {
            get { return _gpAddressSecondLine; }
            set
            {
                _gpAddressSecondLine = value;
                OnPropertyChanged(nameof(GPAddressSecondLine));
            }
        }
        public string PostCode
        {
            get { return _postCode; }
            set
            {
                _postCode = value;
                OnPropertyChanged(nameof(PostCode));
            }
        }
        public string UserAddressFirstLine
        {
            get { return _userAddressFirstLine; }
            set
            {
                _userAddressFirstLine = value;
                OnPropertyChanged(nameof(UserAddressFirstLine));
            }
        }
        public string UserAddressSecondLine
        {
            get { return _userAddressSecondLine; }
            set
            {
                _userAddressSecondLine = value;
                OnPropertyChanged(nameof(UserAddressSecondLine));
            }
        }
        public string UserAddressPostCode
        {
            get { return _userAddressPostCode; }
            set
            {
                _userAddressPostCode = value;
                OnPropertyChanged(nameof(UserAddressPostCode));
            }
        }
        public string Height
        {
            get { return _height; }
            set
            {
                _height = value;
                OnPropertyChanged(nameof(Height));
            }
        }
        public string Weight
        {
            get { return _weight; }
            set
            {
                _weight = value;
                OnPropertyChanged(nameof(Weight));
            }
        }
        /// <summary>
        /// UpdateData replaces this collection on every load, and the setter's notification makes
        /// the view rebind to the new instance. After that, adds and removes are reported by the
        /// ObservableCollection itself. The same holds for the other collection properties below.
        /// </summary>
        public ObservableCollection<PrivateVaccinationBindable> Vaccinations
        {
            get { return _vaccinations; }
            set
            {
                _vaccinations = value;
                OnPropertyChanged(nameof(Vaccinations));
            }
        }
        public string PreexistingConditions
        {
            get { return _preexistingConditions; }
            set
            {
                _preexistingConditions = value;
                OnPropertyChanged(nameof(PreexistingConditions));
            }
        }
        public ObservableCollection<PrivateMedication> Medications
        {
            get { return _medications; }
            set
            {
                _medications = value;
                OnPropertyChanged(nameof(Medications));
            }
        }
        public ObservableCollection<PrivateDocumentBindable> MedicalRecords
        {
            get { return _medicalRecords; }
            set
            {
                _medicalRecords = value;
                OnPropertyChanged(nameof(MedicalRecords));
            }
        }
        public ObservableCollection<PrivateDocumentBindable> MedicalScans
        {
            get { return _medicalScans; }
            set
            {
                _medicalScans = value;
                OnPropertyChanged(nameof(MedicalScans));
            }
        }
        public ObservableCollection<PrivateDocumentBindable> BloodResults
        {
            get { return _bloodResults; }
            set
            {
                _bloodResults = value;
                OnPropertyChanged(nameof(BloodResults));
            }
        }
        public ObservableCollection<PrivateDocumentBindable> UrineResults
        {
            get { return _urineResults; }
            set
            {
                _urineResults = value;
                OnPropertyChanged(nameof(UrineResults));
            }
        }
        public ObservableCollection<PrivateDocumentBindable> OtherResults
        {
            get { return _otherResults; }
            set
            {
                _otherResults = value;
                OnPropertyChanged(nameof(OtherResults));
            }
        }
        public ObservableCollection<PrivateDocumentBindable> OtherInformations
        {
            get { return _otherInformations; }
            set
            {
                _otherInformations = value;
                OnPropertyChanged(nameof(OtherInformations));
            }
        }
        #endregion

        #region Other Info Objects

        public bool AnyGPAddress
        {
            get { return _anyGPAddress; }
            set
            {
                _anyGPAddress = value;
                OnPropertyChanged(nameof(AnyGPAddress));
            }
        }
        public bool AnyUserAddress
        {
            get { return _anyUserAddress; }
            set
            {
                _anyUserAddress = value;
                OnPropertyChanged(nameof(AnyUserAddress));
            }
        }
        /// <summary>
        /// Set in UpdateData to true only when Height is blank or whitespace and Weight is not.
        /// </summary>
        public bool ShowOnlyWeight
        {
            get { return _showOnlyWeight; }
            set
            {
                _showOnlyWeight = value;
                OnPropertyChanged(nameof(ShowOnlyWeight));
            }
        }
        public bool AnyVaccination
        {
            get { return _anyVaccination; }
            set
            {
                _anyVaccination = value;
                OnPropertyChanged(nameof(AnyVaccination));
            }
        }
        public bool AnyMedication
        {
            get { return _anyMedication; }
            set
            {
                _anyMedication = value;
                OnPropertyChanged(nameof(AnyMedication));
            }
        }
        public bool AnyMedicalRecord
        {
            get { return _anyMedicalRecord; }
            set
            {
                _anyMedicalRecord = value;
                OnPropertyChanged(nameof(AnyMedicalRecord));
            }
        }
        public bool AnyMedicalScan
        {
            get { return _anyMedicalScan; }
            set
            {
                _anyMedicalScan = value;
                OnPropertyChanged(nameof(AnyMedicalScan));
            }
        }
        public bool AnyBloodResult
        {
            get { return _anyBloodResult; }
            set
            {
                _anyBloodResult = value;
                OnPropertyChanged(nameof(AnyBloodResult));
            }
        }
        public bool AnyUrineResult
        {
            get { return _anyUrineResult; }
            set
            {
                _anyUrineResult = value;
                OnPropertyChanged(nameof(AnyUrineResult));
            }
        }
        public bool AnyOtherResult
        {
            get { return _anyOtherResult; }
            set
            {
                _anyOtherResult = value;
                OnPropertyChanged(nameof(AnyOtherResult));
            }
        }
        /// <summary>
        /// Set in UpdateData to true when any of the blood, urine or other result lists had at
        /// least one entry at load.
        /// </summary>
        public bool AnyMedicalTestResult
        {
            get { return _anyMedicalTestResult; }
            set
            {
                _anyMedicalTestResult = value;
                OnPropertyChanged(nameof(AnyMedicalTestResult));
            }
        }
        public bool AnyOtherInformation
        {
            get { return _anyOtherInformation; }
            set
            {
                _anyOtherInformation = value;
                OnPropertyChanged(nameof(AnyOtherInformation));
            }
        }

        public int CurrentPageIndex
        {
            get { return _currentPageIndex; }
            set
            {
                _currentPageIndex = value;
                OnPropertyChanged(nameof(CurrentPageIndex));
            }
        }

        #endregion

        #region Vaccination Commands
        /// <summary>
        /// Each get builds a new Command, so the bound object differs every time the property is
        /// read. Like every collection command here, it needs UpdateData to have assigned the
        /// collection first.
        /// </summary>
        public Command AddVaccineCommand
        {
            get
            {
                return new Command(() =>
                {
                    // A fresh GUID Id never matches an entry in _originalVaccinations, so
                    // UpdateVaccinations posts this entry on save, but only if its Vaccination
                    // text is filled in by then. ExpirationDate starts at the current local time.
                    Vaccinations.Add(new PrivateVaccinationBindable
                    {
                        Id = Guid.NewGuid().ToString(),
                        ExpirationDate = DateTime.Now
                    });
                });
            }
        }

        /// <summary>
        /// The command parameter is the row's item. It is removed from the visible collection and
        /// remembered in _deletedVaccinations, and nothing is sent until FinishCommand. At save,
        /// only an item whose Id is in _originalVaccinations is deleted on the server, so an entry
        /// added and removed in the same session is simply dropped.
        /// </summary>
        public Command DeleteVaccineCommand
        {
            get
            {
                return new Command(arg =>
                {
                    var vacToBeDeleted = arg as PrivateVaccinationBindable;
                    Vaccinations.Remove(vacToBeDeleted);
                    _deletedVaccinations.Add(vacToBeDeleted);
                });
            }
        }
        #endregion

        #region Medication Commands
        /// <summary>
        /// Adds a blank medication with a new GUID Id. UpdateMedications posts it only once both
        /// Medication and Dosage are non-blank; otherwise it is ignored at save.
        /// </summary>
        public Command AddMedicationCommand
        {
            get
            {
                return new Command(() =>
                {
                    Medications.Add(new PrivateMedication
                    {
                        Id = Guid.NewGuid().ToString()
                    });
                });
            }
        }

        /// <summary>
        /// Same pattern as DeleteVaccineCommand. Removal is local and recorded in
        /// _deletedMedications, and a server delete happens at save only for an Id present in
        /// _originalMedications.
        /// </summary>
        public Command DeleteMedicationCommand
        {
            get
            {
                return new Command(arg =>
                {
                    var medToBeDeleted = arg as PrivateMedication;
                    Medications.Remove(medToBeDeleted);
                    _deletedMedications.Add(medToBeDeleted);
                });
            }
        }
        #endregion

        #region Medical Document Commands
        /// <summary>
        /// Lets the user pick a file and queues it as a new medical record. The steps run in this
        /// order: busy guard, storage permission, file picker, duplicate name check, add. The bytes
        /// stay in memory on the new entry and are uploaded only by UpdateMedicalRecords during
        /// FinishCommand.
        /// </summary>
        public Command AddMedicalRecordCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (IsBusy)
                        return;

                    IsBusy = true;

                    // A denied permission ends the command without a further message.
                    // RequestStoragePermissionsAsync has already shown the rationale alert when
                    // the platform asked for one.
                    if (!await RequestStoragePermissionsAsync())
                    {
                        IsBusy = false;
                        return;
                    }

                    // PickFile returns null when the user cancels. The DataArray bytes of a picked
                    // file are kept on the entry until save or until the entry is removed.
                    FileData fileData = await CrossFilePicker.Current.PickFile();
                    if (fileData == null) // user canceled file picking
                    {
                        IsBusy = false;
                        return;
                    }

                    // The new GUID Id has no match in _originalMedicalRecords, so saving uploads
                    // DocumentData into the medicalrecords folder and then posts the record. Date
                    // is the moment of picking.
                    var doc = new PrivateDocumentBindable
                    {
                        Id = Guid.NewGuid().ToString(),
                        Date = DateTime.Now,
                        DocumentData = fileData.DataArray,
                        FileName = fileData.FileName
                    };

                    // Names must be unique within this one list, because the stored file is later
                    // uploaded, fetched and deleted by folder plus file name. The comparison is
                    // exact ordinal string equality: 'Scan.pdf' and 'scan.pdf' are both accepted,
                    // while a second 'scan.pdf' is refused. The same name may still appear in a
                    // different document list, because each list has its own folder.
                    if (MedicalRecords.Any(x => x.FileName == doc.FileName))
                    {
                        await _page.DisplayAlert("Error", "You can't add duplicated documents. There is already a document called " + doc.FileName, "Ok");
                        IsBusy = false;
                        return;
                    }

                    MedicalRecords.Add(doc);
                    IsBusy = false;
                });
            }
        }

        /// <summary>
        /// Local removal only. UpdateMedicalRecords later deletes the stored file and then, if that
        /// succeeds, the record, but only for entries that were loaded from the server.
        /// </summary>
        public Command DeleteMedicalRecordCommand
        {
            get
            {
                return new Command(arg =>
                {
                    var docToBeDeleted = arg as PrivateDocumentBindable;
                    MedicalRecords.Remove(docToBeDeleted);
                    _deletedMedicalRecords.Add(docToBeDeleted);
                });
            }
        }

        /// <summary>
        /// Same flow as AddMedicalRecordCommand, applied to MedicalScans: guard, permission, pick,
        /// duplicate check within MedicalScans, then queue. The bytes are uploaded into the
        /// medicalscans folder at save.
        /// </summary>
        public Command AddMedicalScanCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (IsBusy)
                        return;

                    IsBusy = true;

                    if (!await RequestStoragePermissionsAsync())
                    {
                        IsBusy = false;
                        return;
                    }

                    FileData fileData = await CrossFilePicker.Current.PickFile();
                    if (fileData == null) // user canceled file picking
                    {
                        IsBusy = false;
                        return;
                    }

                    var doc = new PrivateDocumentBindable
                    {
                        Id = Guid.NewGuid().ToString(),
                        Date = DateTime.Now,
                        DocumentData = fileData.DataArray,
                        FileName = fileData.FileName
                    };

                    if (MedicalScans.Any(x => x.FileName == doc.FileName))
                    {
                        await _page.DisplayAlert("Error", "You can't add duplicated documents. There is already a document called " + doc.FileName, "Ok");
                        IsBusy = false;
                        return;
                    }

                    MedicalScans.Add(doc);
                    IsBusy = false;
                });
            }
        }

        /// <summary>
        /// Local removal recorded in _deletedMedicalScans; the file and record of a loaded scan are
        /// deleted by UpdateMedicalScans at save.
        /// </summary>
        public Command DeleteMedicalScanCommand
        {
            get
            {
                return new Command(arg =>
                {
                    var docToBeDeleted = arg as PrivateDocumentBindable;
                    MedicalScans.Remove(docToBeDeleted);
                    _deletedMedicalScans.Add(docToBeDeleted);
                });
            }
        }
        #endregion

        #region Test Results Commands
        /// <summary>
        /// Same pick, duplicate check and queue flow as the other add commands, this time for
        /// BloodResults. The upload goes to the bloodresults folder when FinishCommand runs.
        /// </summary>
        public Command AddBloodResultCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (IsBusy)
                        return;

                    IsBusy = true;

                    if (!await RequestStoragePermissionsAsync())
                    {
                        IsBusy = false;
                        return;
                    }

                    FileData fileData = await CrossFilePicker.Current.PickFile();
                    if (fileData == null) // user canceled file picking
                    {
                        IsBusy = false;
                        return;
                    }

                    var doc = new PrivateDocumentBindable
                    {
                        Id = Guid.NewGuid().ToString(),
                        Date = DateTime.Now,
                        DocumentData = fileData.DataArray,
                        FileName = fileData.FileName
                    };

                    if (BloodResults.Any(x => x.FileName == doc.FileName))
                    {
                        await _page.DisplayAlert("Error", "You can't add duplicated documents. There is already a document called " + doc.FileName, "Ok");
                        IsBusy = false;
                        return;
                    }

                    BloodResults.Add(doc);
                    IsBusy = false;
                });
            }
        }

        /// <summary>
        /// Local removal recorded in _deletedBloodResults; UpdateBloodResults deletes the stored
        /// file and record of a loaded entry at save.
        /// </summary>
        public Command DeleteBloodResultCommand
        {
            get
            {
                return new Command(arg =>
                {
                    var docToBeDeleted = arg as PrivateDocumentBindable;
                    BloodResults.Remove(docToBeDeleted);
                    _deletedBloodResults.Add(docToBeDeleted);
                });
            }
        }

        /// <summary>
        /// Same flow for UrineResults, with the duplicate check limited to that list and the upload
        /// going to the urineresults folder at save.
        /// </summary>
        public Command AddUrineResultCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (IsBusy)
                        return;

                    IsBusy = true;

                    if (!await RequestStoragePermissionsAsync())
                    {
                        IsBusy = false;
                        return;
                    }

                    FileData fileData = await CrossFilePicker.Current.PickFile();
                    if (fileData == null) // user canceled file picking
                    {
                        IsBusy = false;
                        return;
                    }

                    var doc = new PrivateDocumentBindable
                    {
                        Id = Guid.NewGuid().ToString(),
                        Date = DateTime.Now,
                        DocumentData = fileData.DataArray,
                        FileName = fileData.FileName
                    };

                    if (UrineResults.Any(x => x.FileName == doc.FileName))
                    {
                        await _page.DisplayAlert("Error", "You can't add duplicated documents. There is already a document called " + doc.FileName, "Ok");
                        IsBusy = false;
                        return;
                    }

                    UrineResults.Add(doc);
                    IsBusy = false;
                });
            }
        }

        /// <summary>
        /// Local removal recorded in _deletedUrineResults for UpdateUrineResults to act on at save.
        /// </summary>
        public Command DeleteUrineResultCommand
        {
            get
            {
                return new Command(arg =>
                {
                    var docToBeDeleted = arg as PrivateDocumentBindable;
                    UrineResults.Remove(docToBeDeleted);
                    _deletedUrineResults.Add(docToBeDeleted);
                });
            }
        }

        /// <summary>
        /// Same flow for OtherResults, uploaded into the otherresults folder at save.
        /// </summary>
        public Command AddOtherResultCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (IsBusy)
                        return;

                    IsBusy = true;

                    if (!await RequestStoragePermissionsAsync())
                    {
                        IsBusy = false;
                        return;
                    }

                    FileData fileData = await CrossFilePicker.Current.PickFile();
                    if (fileData == null) // user canceled file picking
                    {
                        IsBusy = false;
                        return;
                    }

                    var doc = new PrivateDocumentBindable
                    {
                        Id = Guid.NewGuid().ToString(),
                        Date = DateTime.Now,
                        DocumentData = fileData.DataArray,
                        FileName = fileData.FileName
                    };

                    if (OtherResults.Any(x => x.FileName == doc.FileName))
                    {
                        await _page.DisplayAlert("Error", "You can't add duplicated documents. There is already a document called " + doc.FileName, "Ok");
                        IsBusy = false;
                        return;
                    }

                    OtherResults.Add(doc);
                    IsBusy = false;
                });
            }
        }

        /// <summary>
        /// Local removal recorded in _deletedOtherResults for UpdateOtherResults to act on at save.
        /// </summary>
        public Command DeleteOtherResultCommand
        {
            get
            {
                return new Command(arg =>
                {
                    var docToBeDeleted = arg as PrivateDocumentBindable;
                    OtherResults.Remove(docToBeDeleted);
                    _deletedOtherResults.Add(docToBeDeleted);
                });
            }
        }

        #endregion

        #region Other information commands
        /// <summary>
        /// Same flow for OtherInformations, uploaded into the otherinformations folder at save.
        /// </summary>
        public Command AddOtherInformationCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (IsBusy)
                        return;

                    IsBusy = true;

                    if (!await RequestStoragePermissionsAsync())
                    {
                        IsBusy = false;
                        return;
                    }

                    FileData fileData = await CrossFilePicker.Current.PickFile();
                    if (fileData == null) // user canceled file picking
                    {
                        IsBusy = false;
                        return;
                    }

                    var doc = new PrivateDocumentBindable
                    {
                        Id = Guid.NewGuid().ToString(),
                        Date = DateTime.Now,
                        DocumentData = fileData.DataArray,
                        FileName = fileData.FileName
                    };

                    if (OtherInformations.Any(x => x.FileName == doc.FileName))
                    {
                        await _page.DisplayAlert("Error", "You can't add duplicated documents. There is already a document called " + doc.FileName, "Ok");
                        IsBusy = false;
                        return;
                    }

                    OtherInformations.Add(doc);
                    IsBusy = false;
                });
            }
        }

        /// <summary>
        /// Local removal recorded in _deletedOtherInformations for UpdateOtherInformations to act
        /// on at save.
        /// </summary>
        public Command DeleteOtherInformationCommand
        {
            get
            {
                return new Command(arg =>
                {
                    var docToBeDeleted = arg as PrivateDocumentBindable;
                    OtherInformations.Remove(docToBeDeleted);
                    _deletedOtherInformations.Add(docToBeDeleted);
                });
            }
        }
        #endregion

        /// <summary>
        /// Downloads a stored document and writes it to the device through LocalFileService. The
        /// parameter is the tapped item. Its folder is worked out from the collection that holds
        /// it, and the file is fetched by that folder and its FileName with the current access
        /// token. Storage permission is requested before any network check because the result is
        /// written locally.
        /// </summary>
        public Command LoadDocumentCommand
        {
            get
            {
                return new Command(async (arg) =>
                {
                    if (IsBusy)
                        return;

                    IsBusy = true;
                    IsActivityIndicatorRunning = true;

                    if (!await RequestStoragePermissionsAsync())
                    {
                        IsBusy = false;
                        IsActivityIndicatorRunning = false;
                        return;
                    }

                    // Check if there is internet connection.
                    if (!_apiServices.HasInternetConnection())
                    {
                        await _page.DisplayAlert("No Internet access", "Check your connection and try again.", "Ok");
                        IsBusy = false;
                        IsActivityIndicatorRunning = false;
                        return;
                    }

                    // check if token is still valid
                    if (!_apiServices.IsTokenValid())
                    {
                        // Expired session: the stored credentials and token are cleared, the
                        // expiration is set to now, and MainPage is replaced with a new
                        // NavigationPage rooted at MainView. That replacement drops the whole
                        // navigation stack, including this page. The same block appears in the
                        // other network commands and in both load methods.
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

                    var doc = arg as PrivateDocumentBindable;

                    // The first collection that contains the item wins, checked in the order
                    // shown. An item found in none of the first five falls through to
                    // 'otherinformations', and that includes an item from OtherInformations
                    // itself. These folder names are the same strings the Update methods use for
                    // uploads and deletes.
                    string folderName = "";
                    if (MedicalRecords.Contains(doc))
                        folderName = "medicalrecords";
                    else if (MedicalScans.Contains(doc))
                        folderName = "medicalscans";
                    else if (BloodResults.Contains(doc))
                        folderName = "bloodresults";
                    else if (UrineResults.Contains(doc))
                        folderName = "urineresults";
                    else if (OtherResults.Contains(doc))
                        folderName = "otherresults";
                    else
                        folderName = "otherinformations";

                    var bytes = await _apiServices.GetDocumentAsync(folderName, doc.FileName, Settings.AccessToken);

                    // A null result and a zero-length array both count as a failed download. The
                    // user sees a generic error and nothing is written locally.
                    if (bytes == null || bytes.Length == 0)
                    {
                        await _page.DisplayAlert("Error", "Something went wrong. Please, try again later.", "Ok");

                        IsBusy = false;
                        IsActivityIndicatorRunning = false;
                        return;
                    }

                    LocalFileService localFileService = new LocalFileService(_page);
                    // Splits at the last dot. For 'scan.v2.pdf' the dot index is 7, so filename is
                    // 'scan.v2' and Split('.').Last() gives extension 'pdf'. For 'report', with no
                    // dot, filename is 'report' and extension is empty. For 'notes.', filename is
                    // 'notes' and extension is empty.
                    int dotIndex = doc.FileName.LastIndexOf('.');
                    string filename = dotIndex >= 0 ? doc.FileName.Substring(0, dotIndex) : doc.FileName;
                    string extension = dotIndex >= 0 ? doc.FileName.Split('.').Last() : "";
                    await localFileService.SaveAsync(bytes, filename, extension);

                    IsBusy = false;
                    IsActivityIndicatorRunning = false;
                });
            }
        }

        /// <summary>
        /// Opens the edit view for the loaded user object. IsBusy is held while PushAsync runs, so
        /// a repeated tap during the push is ignored.
        /// </summary>
        public Command GoToEditCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (IsBusy)
                        return;

                    IsBusy = true;
                    await _page.Navigation.PushAsync(new PrivateInfoEditView(_privateLorsaniaUser));
                    IsBusy = false;
                });
            }
        }

        /// <summary>
        /// Asks the server to render the profile as a PDF and saves the returned bytes locally. The
        /// user object sent is the loaded one, so unsaved edits to the scalar fields are not part
        /// of the export.
        /// </summary>
        public Command ExportToPdfCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (IsBusy)
                        return;

                    IsBusy = true;
                    IsActivityIndicatorRunning = true;

                    if (!await RequestStoragePermissionsAsync())
                    {
                        IsBusy = false;
                        IsActivityIndicatorRunning = false;
                        return;
                    }

                    // Check if there is internet connection.
                    if (!_apiServices.HasInternetConnection())
                    {
                        await _page.DisplayAlert("No Internet access", "Check your connection and try again.", "Ok");
                        IsBusy = false;
                        IsActivityIndicatorRunning = false;
                        return;
                    }

                    // check if token is still valid
                    if (!_apiServices.IsTokenValid())
                    {
                        await _page.DisplayAlert("Session expired", "Your session has expired, please, log in again.", "Ok");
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

                    // Builds the lists sent with the PDF request. Vaccinations and the six
                    // document kinds come from the _original snapshots taken at load, so they
                    // match the server. Medications come from the live Medications collection, so
                    // medication edits that are not yet saved are included.
                    List<PrivateVaccination> vaccinations = new List<PrivateVaccination>();
                    vaccinations.AddRange(_originalVaccinations);

                    List<PrivateMedication> medications = new List<PrivateMedication>();
                    medications.AddRange(Medications);

                    List<PrivateMedicalRecord> medRecs = new List<PrivateMedicalRecord>();
                    medRecs.AddRange(_originalMedicalRecords);

                    List<PrivateMedicalScan> medScans = new List<PrivateMedicalScan>();
                    medScans.AddRange(_originalMedicalScans);

                    List<PrivateBloodResult> bloodResults = new List<PrivateBloodResult>();
                    bloodResults.AddRange(_originalBloodResults);

                    List<PrivateUrineResult> urineResults = new List<PrivateUrineResult>();
                    urineResults.AddRange(_originalUrineResults);

                    List<PrivateOtherResult> otherResults = new List<PrivateOtherResult>();
                    otherResults.AddRange(_originalOtherResults);

                    List<PrivateOtherInformation> otherInfos = new List<PrivateOtherInformation>();
                    otherInfos.AddRange(_originalOtherInformations);

                    var bytes = await _apiServices.GetPrivateInfoPdfAsync(_privateLorsaniaUser, vaccinations, medications, medRecs, medScans,
                        bloodResults, urineResults, otherResults, otherInfos,
                        Settings.AccessToken);

                    // A null or empty reply is reported as an export failure, and no file is
                    // written.
                    if (bytes == null || bytes.Length == 0)
                    {
                        await _page.DisplayAlert("Error", "Something went wrong exporting your information to PDF.", "Ok");

                        IsBusy = false;
                        IsActivityIndicatorRunning = false;
                        return;
                    }

                    LocalFileService localFileService = new LocalFileService(_page);
                    // The file name is always "PrivateInfo" with extension "pdf". LocalFileService
                    // replaces a file of that name.
                    await localFileService.SaveAsync(bytes, "PrivateInfo", "pdf");

                    IsBusy = false;
                    IsActivityIndicatorRunning = false;
                });
            }
        }

        /// <summary>
        /// The command parameter is a string parsed with int.Parse, so '3' sets CurrentPageIndex to
        /// 3. A non-numeric string throws FormatException, and no range check is applied to the
        /// parsed number.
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
        /// Advances one step and wraps around. With six steps numbered 0 to 5, index 5 becomes (5 +
        /// 1) % 6 = 0, so Continue on the last step returns to the first one.
        /// </summary>
        public Command ContinueCommand
        {
            get
            {
                return new Command(() =>
                {
                    CurrentPageIndex = (CurrentPageIndex + 1) % 6;
                });
            }
        }

        /// <summary>
        /// On any step after the first it moves back one step. On step 0 it leaves the page, asking
        /// for confirmation only when AnyChanges reports a difference. AnyChanges looks only at the
        /// scalar fields, so edits made only to the lists close the page without a prompt, and
        /// nothing from them has been sent.
        /// </summary>
        public Command BackCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (CurrentPageIndex > 0)
                        CurrentPageIndex--;
                    else
                    {
                        if (AnyChanges())
                        {
                            // The overload with accept and cancel labels returns true for 'Yes'.
                            // Choosing 'No' keeps the user on step 0 with the edits in place.
                            if (await _page.DisplayAlert("Discard changes", "You have made some changes in your private information. Are you sure you want to discard your changes?", "Yes", "No"))
                                await _page.Navigation.PopAsync();
                        }
                        else
                            await _page.Navigation.PopAsync();
                    }
                });
            }
        }

        /// <summary>
        /// Saves all edits. After the connection and token checks, the user record is put only when
        /// a scalar field differs, and the list savers then run for every kind. Any failure shows
        /// an error and leaves the page open with the edits in place; success shows a confirmation
        /// and pops the page.
        /// </summary>
        public Command FinishCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (IsBusy)
                        return;

                    IsBusy = true;
                    IsActivityIndicatorRunning = true;

                    // Check if there is internet connection.
                    if (!_apiServices.HasInternetConnection())
                    {
                        await _page.DisplayAlert("No Internet access", "Check your connection and try again.", "Ok");
                        IsBusy = false;
                        IsActivityIndicatorRunning = false;
                        return;
                    }

                    // check if token is still valid
                    if (!_apiServices.IsTokenValid())
                    {
                        await _page.DisplayAlert("Session expired", "Your session has expired, please, log in again.", "Ok");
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

                    if (AnyChanges())
                    {
                        // A new object is sent rather than the loaded one. It carries the loaded
                        // Id and UserId plus the current values of the twelve edited fields, and
                        // _privateLorsaniaUser itself is left as loaded.
                        PrivateLorsaniaUser updatedPrivateLorsaniaUser = new PrivateLorsaniaUser
                        {
                            Id = _privateLorsaniaUser.Id,
                            EvteRex = EvteRex,
                            PrivateInsurance = PrivateInsurance,
                            ContactName = ContactName,
                            GPAddressFirstLine = GPAddressFirstLine,
                            GPAddressSecondLine = GPAddressSecondLine,
                            PostCode = PostCode,
                            UserAddressFirstLine = UserAddressFirstLine,
                            UserAddressSecondLine = UserAddressSecondLine,
                            UserAddressPostCode = UserAddressPostCode,
                            Height = Height,
                            Weight = Weight,
                            PreexistingConditions = PreexistingConditions,
                            UserId = _privateLorsaniaUser.UserId
                        };

                        // If this put fails the command returns before any list is saved, so no
                        // list changes reach the server on that attempt.
                        if (!await _apiServices.PutPrivateLorsaniaUserAsync(updatedPrivateLorsaniaUser, Settings.AccessToken))
                        {
                            await _page.DisplayAlert("Error", "We could not save your changes. Please, try again later.", "Ok");
                            IsBusy = false;
                            IsActivityIndicatorRunning = false;
                            return;
                        }
                    }

                    // The eight lists are saved one after another in this order. An item that
                    // could not be saved keeps the page open once all eight have been tried.
                    var listsSaved = await UpdateVaccinations();
                    // The &= operator on bool does not short-circuit, so each Update method is
                    // still awaited after an earlier one returned false.
                    listsSaved &= await UpdateMedications();
                    listsSaved &= await UpdateMedicalRecords();
                    listsSaved &= await UpdateMedicalScans();
                    listsSaved &= await UpdateBloodResults();
                    listsSaved &= await UpdateUrineResults();
                    listsSaved &= await UpdateOtherResults();
                    listsSaved &= await UpdateOtherInformations();
                    if (!listsSaved)
                    {
                        // Saves that did succeed are already on the server at this point, while
                        // the local collections and snapshots are left as they were.
                        await _page.DisplayAlert("Error", "We could not save your changes. Please, try again later.", "Ok");
                        IsBusy = false;
                        IsActivityIndicatorRunning = false;
                        return;
                    }

                    await _page.DisplayAlert("Changes saved!", "Your changes have been saved", "Ok");
                    IsBusy = false;
                    IsActivityIndicatorRunning = false;
                    // The page is popped only after the user dismisses the confirmation.
                    await _page.Navigation.PopAsync();
                });
            }
        }

        #region Constructors

        /// <summary>
        /// Used when the caller already holds the user object, so the fetch is skipped. UpdateData
        /// is async void, so the constructor returns at its first await while loading continues.
        /// The collections stay null until their fetches complete.
        /// </summary>
        public PrivateInfoViewModel(Page page, PrivateLorsaniaUser privateLorsaniaUser)
        {
            _page = page;
            _privateLorsaniaUser = privateLorsaniaUser;

            UpdateData();
        }

        /// <summary>
        /// Loads the user itself. With refreshOnAppearing true it subscribes RefreshView to the
        /// page's Appearing event, so every appearance fetches everything again and replaces local
        /// edits. Otherwise it fetches once, right away.
        /// </summary>
        public PrivateInfoViewModel(Page page, bool refreshOnAppearing = false)
        {
            _page = page;

            if (refreshOnAppearing)
                _page.Appearing += RefreshView;
            else
                GetPrivateDataAndUpdate();
        }
        #endregion

        /// <summary>
        /// Fetches the profile by the stored Settings.UserId and then hands off to UpdateData. It
        /// is async void because it starts from a constructor and an event handler, and neither can
        /// await it.
        /// </summary>
        async void GetPrivateDataAndUpdate()
        {
            IsBusy = true;

            // Check if there is internet connection.
            if (!_apiServices.HasInternetConnection())
            {
                await _page.DisplayAlert("No Internet access", "Check your connection and try again.", "Ok");
                await _page.Navigation.PopAsync();
                IsBusy = false; // because we return after PopAsync()
                return;
            }

            // check if token is still valid
            if (!_apiServices.IsTokenValid())
            {
                // Same expired-session handling as in the commands: credentials cleared and
                // MainPage replaced, with IsBusy cleared last.
                await _page.DisplayAlert("Session expired", "Your session has expired, please, log in again.", "Ok");
                Settings.Password = "";
                Settings.Email = "";
                Settings.UserName = "";
                Settings.ImplantId = "";
                Settings.AccessToken = "";
                Settings.AccessTokenExpirationDate = DateTime.UtcNow;
                Application.Current.MainPage = new NavigationPage(new MainView());
                IsBusy = false;
                return;
            }

            // A null result is treated as a failed fetch, and the page is closed after the alert.
            // On success UpdateData runs its own connection and token checks again before it loads
            // the lists.
            _privateLorsaniaUser = await _apiServices.GetPrivateLorsaniaUserByUserIdAsync(Settings.UserId, Settings.AccessToken);
            if (_privateLorsaniaUser == null)
            {
                await _page.DisplayAlert("Error", "We could not get your private info. Please try again later.", "Ok");
                await _page.Navigation.PopAsync();
                IsBusy = false; // because we return after PopAsync()
                return;
            }

            UpdateData();
        }

        /// <summary>
        /// Copies the loaded user into the bindable properties, derives the visibility flags, then
        /// fetches the eight lists in turn. For every list it builds fresh bindable wrappers, a
        /// fresh _original snapshot holding the server objects themselves and an empty _deleted
        /// list, so edits made before a reload are discarded. IsBusy stays true until the last list
        /// is loaded.
        /// </summary>
        async void UpdateData()
        {
            IsBusy = true;

            // Check if there is internet connection.
            if (!_apiServices.HasInternetConnection())
            {
                await _page.DisplayAlert("No Internet access", "Check your connection and try again.", "Ok");
                await _page.Navigation.PopAsync();
                IsBusy = false; // because we return after PopAsync()
                return;
            }

            // check if token is still valid
            if (!_apiServices.IsTokenValid())
            {
                await _page.DisplayAlert("Session expired", "Your session has expired, please, log in again.", "Ok");
                IsBusy = false;
                Settings.Password = "";
                Settings.Email = "";
                Settings.UserName = "";
                Settings.ImplantId = "";
                Settings.AccessToken = "";
                Settings.AccessTokenExpirationDate = DateTime.UtcNow;
                Application.Current.MainPage = new NavigationPage(new MainView());
                return;
            }

            // _privateLorsaniaUser must be set before this point. Both constructors and
            // GetPrivateDataAndUpdate ensure that, or return first.
            EvteRex = _privateLorsaniaUser.EvteRex;
            PrivateInsurance = _privateLorsaniaUser.PrivateInsurance;
            ContactName = _privateLorsaniaUser.ContactName;
            GPAddressFirstLine = _privateLorsaniaUser.GPAddressFirstLine;
            GPAddressSecondLine = _privateLorsaniaUser.GPAddressSecondLine;
            PostCode = _privateLorsaniaUser.PostCode;
            UserAddressFirstLine = _privateLorsaniaUser.UserAddressFirstLine;
            UserAddressSecondLine = _privateLorsaniaUser.UserAddressSecondLine;
            UserAddressPostCode = _privateLorsaniaUser.UserAddressPostCode;
            Height = _privateLorsaniaUser.Height;
            Weight = _privateLorsaniaUser.Weight;
            PreexistingConditions = _privateLorsaniaUser.PreexistingConditions;

            // An address counts as present when either of its two lines has non-whitespace text;
            // the post code alone does not count. ShowOnlyWeight: Height '' with Weight '72' gives
            // true, Height '180' with Weight '72' gives false, and both blank gives false.
            AnyGPAddress = !string.IsNullOrWhiteSpace(GPAddressFirstLine) || !string.IsNullOrWhiteSpace(GPAddressSecondLine);
            AnyUserAddress = !string.IsNullOrWhiteSpace(UserAddressFirstLine) || !string.IsNullOrWhiteSpace(UserAddressSecondLine);
            ShowOnlyWeight = string.IsNullOrWhiteSpace(Height) && !string.IsNullOrWhiteSpace(Weight);

            // Each wrapper gets DateString from ToShortDateString, which follows the device
            // culture, while Date keeps the full value for the later comparison.
            var bloodResults = await _apiServices.GetPrivateBloodResultsByIdAsync(_privateLorsaniaUser.UserId, Settings.AccessToken);
            BloodResults = new ObservableCollection<PrivateDocumentBindable>();
            _originalBloodResults = new List<PrivateBloodResult>();
            _deletedBloodResults = new List<PrivateDocumentBindable>();
            foreach (var bloodResult in bloodResults)
            {
                BloodResults.Add(new PrivateDocumentBindable
                {
                    Id = bloodResult.Id,
                    FileName = bloodResult.FileName,
                    DateString = bloodResult.Date.ToShortDateString(),
                    Date = bloodResult.Date,
                    UserId = bloodResult.UserId
                });
                // The server object itself goes into the snapshot, separate from the wrapper.
                // Edits to the wrapper's Date therefore leave the snapshot's Date as loaded for
                // the comparison in UpdateBloodResults.
                _originalBloodResults.Add(bloodResult);
            }
            AnyBloodResult = BloodResults.Count != 0;

            var urineResults = await _apiServices.GetPrivateUrineResultsByIdAsync(_privateLorsaniaUser.UserId, Settings.AccessToken);
            UrineResults = new ObservableCollection<PrivateDocumentBindable>();
            _originalUrineResults = new List<PrivateUrineResult>();
            _deletedUrineResults = new List<PrivateDocumentBindable>();
            foreach (var urineResult in urineResults)
            {
                UrineResults.Add(new PrivateDocumentBindable
                {
                    Id = urineResult.Id,
                    FileName = urineResult.FileName,
                    DateString = urineResult.Date.ToShortDateString(),
                    Date = urineResult.Date,
                    UserId = urineResult.UserId
                });
                _originalUrineResults.Add(urineResult);
            }
            AnyUrineResult = UrineResults.Count != 0;

            var otherResults = await _apiServices.GetPrivateOtherResultsByIdAsync(_privateLorsaniaUser.UserId, Settings.AccessToken);
            OtherResults = new ObservableCollection<PrivateDocumentBindable>();
            _originalOtherResults = new List<PrivateOtherResult>();
            _deletedOtherResults = new List<PrivateDocumentBindable>();
            foreach (var otherResult in otherResults)
            {
                OtherResults.Add(new PrivateDocumentBindable
                {
                    Id = otherResult.Id,
                    FileName = otherResult.FileName,
                    DateString = otherResult.Date.ToShortDateString(),
                    Date = otherResult.Date,
                    UserId = otherResult.UserId
                });
                _originalOtherResults.Add(otherResult);
            }
            AnyOtherResult = OtherResults.Count != 0;

            // Set after the three result lists so that it reads their freshly computed flags.
            AnyMedicalTestResult = AnyBloodResult || AnyUrineResult || AnyOtherResult;

            var vaccinations = await _apiServices.GetPrivateVaccinationsByUserIdAsync(_privateLorsaniaUser.UserId, Settings.AccessToken);
            Vaccinations = new ObservableCollection<PrivateVaccinationBindable>();
            _originalVaccinations = new List<PrivateVaccination>();
            _deletedVaccinations = new List<PrivateVaccinationBindable>();
            foreach (var vaccination in vaccinations)
            {
                // ExpirationDateString uses the device's short date format, and ExpirationDate
                // keeps the value that UpdateVaccinations later compares by day, month and year.
                Vaccinations.Add(new PrivateVaccinationBindable
                {
                    Id = vaccination.Id,
                    Vaccination = vaccination.Vaccination,
                    ExpirationDateString = vaccination.ExpirationDate.ToShortDateString(),
                    ExpirationDate = vaccination.ExpirationDate,
                    UserId = vaccination.UserId
                });
                _originalVaccinations.Add(vaccination);
            }
            AnyVaccination = Vaccinations.Count != 0;

            var medications = await _apiServices.GetPrivateMedicationsByUserIdAsync(_privateLorsaniaUser.UserId, Settings.AccessToken);
            Medications = new ObservableCollection<PrivateMedication>();
            _originalMedications = new List<PrivateMedication>();
            _deletedMedications = new List<PrivateMedication>();
            foreach (var medication in medications)
            {
                // Medications are copied into new PrivateMedication objects rather than shown
                // directly. Edits in the view change only the copies, so UpdateMedications can
                // compare them with the untouched objects in _originalMedications.
                Medications.Add(new PrivateMedication
                {
                    Id = medication.Id,
                    Medication = medication.Medication,
                    Dosage = medication.Dosage,
                    UserId = medication.UserId
                });
                _originalMedications.Add(medication);
            }
            AnyMedication = Medications.Count != 0;

            // These three lists are fetched by Settings.UserId, while the lists above use
            // _privateLorsaniaUser.UserId.
            var medicalRecords = await _apiServices.GetPrivateMedicalRecordsByIdAsync(Settings.UserId, Settings.AccessToken);
            MedicalRecords = new ObservableCollection<PrivateDocumentBindable>();
            _originalMedicalRecords = new List<PrivateMedicalRecord>();
            _deletedMedicalRecords = new List<PrivateDocumentBindable>();
            foreach (var medRec in medicalRecords)
            {
                MedicalRecords.Add(new PrivateDocumentBindable
                {
                    Id = medRec.Id,
                    FileName = medRec.FileName,
                    DateString = medRec.Date.ToShortDateString(),
                    Date = medRec.Date,
                    UserId = medRec.UserId
                });
                _originalMedicalRecords.Add(medRec);
            }
            AnyMedicalRecord = MedicalRecords.Count != 0;

            // Same wrapper, snapshot and reset pattern as the lists above, for the scans.
            var medicalScans = await _apiServices.GetPrivateMedicalScansByIdAsync(Settings.UserId, Settings.AccessToken);
            MedicalScans = new ObservableCollection<PrivateDocumentBindable>();
            _originalMedicalScans = new List<PrivateMedicalScan>();
            _deletedMedicalScans = new List<PrivateDocumentBindable>();
            foreach (var medScan in medicalScans)
            {
                MedicalScans.Add(new PrivateDocumentBindable
                {
                    Id = medScan.Id,
                    FileName = medScan.FileName,
                    DateString = medScan.Date.ToShortDateString(),
                    Date = medScan.Date,
                    UserId = medScan.UserId
                });
                _originalMedicalScans.Add(medScan);
            }
            AnyMedicalScan = MedicalScans.Count != 0;

            var otherInfos = await _apiServices.GetPrivateOtherInformationsByUserIdAsync(Settings.UserId, Settings.AccessToken);
            OtherInformations = new ObservableCollection<PrivateDocumentBindable>();
            _originalOtherInformations = new List<PrivateOtherInformation>();
            _deletedOtherInformations = new List<PrivateDocumentBindable>();
            foreach (var otherInfo in otherInfos)
            {
                OtherInformations.Add(new PrivateDocumentBindable
                {
                    Id = otherInfo.Id,
                    FileName = otherInfo.FileName,
                    DateString = otherInfo.Date.ToShortDateString(),
                    Date = otherInfo.Date,
                    UserId = otherInfo.UserId
                });
                _originalOtherInformations.Add(otherInfo);
            }
            AnyOtherInformation = OtherInformations.Count != 0;

            IsBusy = false;
        }

        /// <summary>
        /// Appearing handler attached by the second constructor. Every appearance re-fetches
        /// everything, which also resets the edit state.
        /// </summary>
        void RefreshView(object sender, EventArgs e)
        {
            GetPrivateDataAndUpdate();
        }

        /// <summary>
        /// Compares the twelve scalar properties with the loaded user using string equality, so
        /// null and '' count as different: a field loaded as null that now holds '' reports a
        /// change. List edits are not checked here.
        /// </summary>
        private bool AnyChanges()
        {
            if (EvteRex != _privateLorsaniaUser.EvteRex ||
                PrivateInsurance != _privateLorsaniaUser.PrivateInsurance ||
                ContactName != _privateLorsaniaUser.ContactName ||
                GPAddressFirstLine != _privateLorsaniaUser.GPAddressFirstLine ||
                GPAddressSecondLine != _privateLorsaniaUser.GPAddressSecondLine ||
                PostCode != _privateLorsaniaUser.PostCode ||
                UserAddressFirstLine != _privateLorsaniaUser.UserAddressFirstLine ||
                UserAddressSecondLine != _privateLorsaniaUser.UserAddressSecondLine ||
                UserAddressPostCode != _privateLorsaniaUser.UserAddressPostCode ||
                Height != _privateLorsaniaUser.Height ||
                Weight != _privateLorsaniaUser.Weight ||
                PreexistingConditions != _privateLorsaniaUser.PreexistingConditions)
                return true;
            return false;
        }

        /// <summary>
        /// Posts new vaccinations, puts changed ones, and deletes removed ones that exist on the
        /// server. Returns false when a put or post failed.
        /// </summary>
        private async Task<bool> UpdateVaccinations()
        {
            var saved = true;
            // Create new entries and update existing entries
            foreach (var vacBindable in Vaccinations)
            {
                // Entries with blank Vaccination text are skipped. A new blank entry is never
                // posted, and an existing entry that was blanked keeps its old value on the
                // server.
                if (!string.IsNullOrWhiteSpace(vacBindable.Vaccination))
                {
                    var originalVac = _originalVaccinations.Find(x => x.Id == vacBindable.Id);
                    var vac = new PrivateVaccination
                    {
                        Id = vacBindable.Id,
                        Vaccination = vacBindable.Vaccination,
                        ExpirationDate = vacBindable.ExpirationDate,
                        UserId = vacBindable.UserId
                    };
                    if (originalVac != null)
                    {
                        // Only the calendar date of ExpirationDate matters. 1 May at 10:00 and 1
                        // May at 18:00 compare equal, so no put is sent, while a different text or
                        // day sends one.
                        if (originalVac.Vaccination != vac.Vaccination ||
                            originalVac.ExpirationDate.Day != vac.ExpirationDate.Day ||
                            originalVac.ExpirationDate.Month != vac.ExpirationDate.Month ||
                            originalVac.ExpirationDate.Year != vac.ExpirationDate.Year)
                        {
                            // &= keeps later puts and posts running after a failure, but the false
                            // result is remembered and returned.
                            saved &= await _apiServices.PutPrivateVaccinationAsync(vac, Settings.AccessToken);
                        }
                    }
                    else
                    {
                        saved &= await _apiServices.PostPrivateVaccinationAsync(vac, Settings.AccessToken);
                    }
                }
            }

            // Delete removed vaccinations
            foreach (var vacBindable in _deletedVaccinations)
            {
                // Delete results are not checked, so a failed delete does not change the returned
                // value.
                var originalVac = _originalVaccinations.Find(x => x.Id == vacBindable.Id);
                if (originalVac != null)
                {
                    await _apiServices.DeletePrivateVaccinationAsync(vacBindable.Id, Settings.AccessToken);
                }
            }

            return saved;
        }

        /// <summary>
        /// Posts new medications, puts changed ones and deletes removed ones that came from the
        /// server. An entry is handled only when both Medication and Dosage are non-blank. A filled
        /// entry whose Id is not in _originalMedications is posted, and a matching one is put when
        /// either text differs. Returns false when a put or post failed; delete results do not
        /// affect it.
        /// </summary>
        private async Task<bool> UpdateMedications()
        {
            var saved = true;
            // Create new entries and update existing entries
            foreach (var med in Medications)
            {
                if (!string.IsNullOrWhiteSpace(med.Medication) && !string.IsNullOrWhiteSpace(med.Dosage))
                {
                    var originalMed = _originalMedications.Find(x => x.Id == med.Id);
                    if (originalMed != null)
                    {
                        if (originalMed.Medication != med.Medication ||
                            originalMed.Dosage != med.Dosage)
                        {
                            // The bound object itself is sent, since Medications already holds the
                            // model type.
                            saved &= await _apiServices.PutPrivateMedicationAsync(med, Settings.AccessToken);
                        }
                    }
                    else
                    {
                        saved &= await _apiServices.PostPrivateMedicationAsync(med, Settings.AccessToken);
                    }
                }
            }

            // Delete removed medications
            foreach (var med in _deletedMedications)
            {
                var originalMed = _originalMedications.Find(x => x.Id == med.Id);
                if (originalMed != null)
                {
                    await _apiServices.DeletePrivateMedicationAsync(med.Id, Settings.AccessToken);
                }
            }

            return saved;
        }

        /// <summary>
        /// Existing records whose date changed have their file downloaded and re-uploaded before
        /// the put. New records upload the picked bytes and are only posted if the upload succeeds.
        /// Returns false when an upload, put or post failed.
        /// </summary>
        private async Task<bool> UpdateMedicalRecords()
        {
            var saved = true;
            // Delete removed medical records first, so that a new record of the same name keeps its file
            foreach (var rec in _deletedMedicalRecords)
            {
                var originalMed = _originalMedicalRecords.Find(x => x.Id == rec.Id);
                if (originalMed != null)
                {
                    // The record is deleted only after its stored file was removed. If the file
                    // delete fails the record stays, and saved is not changed.
                    if (await _apiServices.DeleteDocumentAsync("medicalrecords", rec.FileName, Settings.AccessToken))
                    {
                        await _apiServices.DeletePrivateMedicalRecordAsync(rec.Id, Settings.AccessToken);
                    }
                }
            }
            // Create new entries and update existing entries
            foreach (var rec in MedicalRecords)
            {
                // Entries without a file name are skipped entirely.
                if (!string.IsNullOrWhiteSpace(rec.FileName))
                {
                    var originalMed = _originalMedicalRecords.Find(x => x.Id == rec.Id);
                    var medicalRecord = new PrivateMedicalRecord
                    {
                        Id = rec.Id,
                        Date = rec.Date,
                        FileName = rec.FileName,
                        UserId = rec.UserId
                    };
                    if (originalMed != null)
                    {
                        // Only a change of calendar day triggers work. The stored file is fetched
                        // and uploaded again under the same name before the put, so the record and
                        // its file are written together.
                        if (originalMed.Date.Day != rec.Date.Day ||
                            originalMed.Date.Month != rec.Date.Month ||
                            originalMed.Date.Year != rec.Date.Year)
                        {
                            var docData = await _apiServices.GetDocumentAsync("medicalrecords", rec.FileName, Settings.AccessToken);
                            rec.DocumentData = docData;
                            if (await _apiServices.UploadDocumentAsync(rec.DocumentData, rec.FileName, "medicalrecords", Settings.AccessToken))
                            {
                                saved &= await _apiServices.PutPrivateMedicalRecordAsync(medicalRecord, Settings.AccessToken);
                            }
                            else
                            {
                                saved = false;
                            }
                        }
                    }
                    else
                    {
                        // New entry: DocumentData holds the bytes picked in
                        // AddMedicalRecordCommand. The record is posted only after the upload
                        // reports success; a failed upload sets saved to false and skips the post.
                        if (await _apiServices.UploadDocumentAsync(rec.DocumentData, rec.FileName, "medicalrecords", Settings.AccessToken))
                        {
                            saved &= await _apiServices.PostPrivateMedicalRecordAsync(medicalRecord, Settings.AccessToken);
                        }
                        else
                        {
                            saved = false;
                        }
                    }
                }
            }

            return saved;
        }

        /// <summary>
        /// Same delete-then-save flow as UpdateMedicalRecords, against the medicalscans folder.
        /// Removed loaded scans lose their file and then their record, changed dates re-upload the
        /// stored file before the put, and new scans upload their picked bytes before the post.
        /// Returns false when an upload, put or post failed.
        /// </summary>
        private async Task<bool> UpdateMedicalScans()
        {
            var saved = true;
            // Delete removed medical scans
            foreach (var sc in _deletedMedicalScans)
            {
                var originalScan = _originalMedicalScans.Find(x => x.Id == sc.Id);
                if (originalScan != null)
                {
                    if (await _apiServices.DeleteDocumentAsync("medicalscans", sc.FileName, Settings.AccessToken))
                    {
                        await _apiServices.DeletePrivateMedicalScanAsync(sc.Id, Settings.AccessToken);
                    }
                }
            }
            // Create new entries and update existing entries
            foreach (var sc in MedicalScans)
            {
                if (!string.IsNullOrWhiteSpace(sc.FileName))
                {
                    var originalScan = _originalMedicalScans.Find(x => x.Id == sc.Id);
                    var medicalScan = new PrivateMedicalScan
                    {
                        Id = sc.Id,
                        Date = sc.Date,
                        FileName = sc.FileName,
                        UserId = sc.UserId
                    };
                    if (originalScan != null)
                    {
                        if (originalScan.Date.Day != medicalScan.Date.Day ||
                            originalScan.Date.Month != medicalScan.Date.Month ||
                            originalScan.Date.Year != medicalScan.Date.Year)
                        {
                            var docData = await _apiServices.GetDocumentAsync("medicalscans", sc.FileName, Settings.AccessToken);
                            sc.DocumentData = docData;
                            if (await _apiServices.UploadDocumentAsync(sc.DocumentData, sc.FileName, "medicalscans", Settings.AccessToken))
                            {
                                saved &= await _apiServices.PutPrivateMedicalScanAsync(medicalScan, Settings.AccessToken);
                            }
                            else
                            {
                                saved = false;
                            }
                        }
                    }
                    else
                    {
                        if (await _apiServices.UploadDocumentAsync(sc.DocumentData, sc.FileName, "medicalscans", Settings.AccessToken))
                        {
                            saved &= await _apiServices.PostPrivateMedicalScanAsync(medicalScan, Settings.AccessToken);
                        }
                        else
                        {
                            saved = false;
                        }
                    }
                }
            }

            return saved;
        }

        /// <summary>
        /// Same flow as UpdateMedicalScans for the bloodresults folder, with one difference in
        /// order. The stored file of each existing entry is downloaded before the date comparison,
        /// so every loaded result costs one download per save even when unchanged. Upload and put
        /// still happen only when the calendar date differs.
        /// </summary>
        private async Task<bool> UpdateBloodResults()
        {
            var saved = true;
            // Delete removed blood results
            foreach (var res in _deletedBloodResults)
            {
                var originalRes = _originalBloodResults.Find(x => x.Id == res.Id);
                if (originalRes != null)
                {
                    if (await _apiServices.DeleteDocumentAsync("bloodresults", res.FileName, Settings.AccessToken))
                    {
                        await _apiServices.DeletePrivateBloodResultAsync(res.Id, Settings.AccessToken);
                    }
                }
            }
            // Create new entries and update existing entries
            foreach (var res in BloodResults)
            {
                if (!string.IsNullOrWhiteSpace(res.FileName))
                {
                    var originalRes = _originalBloodResults.Find(x => x.Id == res.Id);
                    var testResult = new PrivateBloodResult
                    {
                        Id = res.Id,
                        Date = res.Date,
                        FileName = res.FileName,
                        UserId = res.UserId
                    };
                    if (originalRes != null)
                    {
                        var docData = await _apiServices.GetDocumentAsync("bloodresults", res.FileName, Settings.AccessToken);
                        res.DocumentData = docData;
                        if (originalRes.Date.Day != testResult.Date.Day ||
                            originalRes.Date.Month != testResult.Date.Month ||
                            originalRes.Date.Year != testResult.Date.Year)
                        {
                            if (await _apiServices.UploadDocumentAsync(res.DocumentData, res.FileName, "bloodresults", Settings.AccessToken))
                            {
                                saved &= await _apiServices.PutPrivateBloodResultAsync(testResult, Settings.AccessToken);
                            }
                            else
                            {
                                saved = false;
                            }
                        }
                    }
                    else
                    {
                        if (await _apiServices.UploadDocumentAsync(res.DocumentData, res.FileName, "bloodresults", Settings.AccessToken))
                        {
                            saved &= await _apiServices.PostPrivateBloodResultAsync(testResult, Settings.AccessToken);
                        }
                        else
                        {
                            saved = false;
                        }
                    }
                }
            }

            return saved;
        }

        /// <summary>
        /// Mirrors UpdateBloodResults for the urineresults folder, including the download of every
        /// existing entry before its date check.
        /// </summary>
        private async Task<bool> UpdateUrineResults()
        {
            var saved = true;
            // Delete removed urine results
            foreach (var res in _deletedUrineResults)
            {
                var originalRes = _originalUrineResults.Find(x => x.Id == res.Id);
                if (originalRes != null)
                {
                    if (await _apiServices.DeleteDocumentAsync("urineresults", res.FileName, Settings.AccessToken))
                    {
                        await _apiServices.DeletePrivateUrineResultAsync(res.Id, Settings.AccessToken);
                    }
                }
            }
            // Create new entries and update existing entries
            foreach (var res in UrineResults)
            {
                if (!string.IsNullOrWhiteSpace(res.FileName))
                {
                    var originalRes = _originalUrineResults.Find(x => x.Id == res.Id);
                    var testResult = new PrivateUrineResult
                    {
                        Id = res.Id,
                        Date = res.Date,
                        FileName = res.FileName,
                        UserId = res.UserId
                    };
                    if (originalRes != null)
                    {
                        var docData = await _apiServices.GetDocumentAsync("urineresults", res.FileName, Settings.AccessToken);
                        res.DocumentData = docData;
                        if (originalRes.Date.Day != testResult.Date.Day ||
                            originalRes.Date.Month != testResult.Date.Month ||
                            originalRes.Date.Year != testResult.Date.Year)
                        {
                            if (await _apiServices.UploadDocumentAsync(res.DocumentData, res.FileName, "urineresults", Settings.AccessToken))
                            {
                                saved &= await _apiServices.PutPrivateUrineResultAsync(testResult, Settings.AccessToken);
                            }
                            else
                            {
                                saved = false;
                            }
                        }
                    }
                    else
                    {
                        if (await _apiServices.UploadDocumentAsync(res.DocumentData, res.FileName, "urineresults", Settings.AccessToken))
                        {
                            saved &= await _apiServices.PostPrivateUrineResultAsync(testResult, Settings.AccessToken);
                        }
                        else
                        {
                            saved = false;
                        }
                    }
                }
            }

            return saved;
        }

        /// <summary>
        /// Mirrors UpdateBloodResults for the otherresults folder: removals first, then posts and
        /// date-driven puts, with each existing entry downloaded before its check.
        /// </summary>
        private async Task<bool> UpdateOtherResults()
        {
            var saved = true;
            // Delete removed other results
            foreach (var res in _deletedOtherResults)
            {
                var originalRes = _originalOtherResults.Find(x => x.Id == res.Id);
                if (originalRes != null)
                {
                    if (await _apiServices.DeleteDocumentAsync("otherresults", res.FileName, Settings.AccessToken))
                    {
                        await _apiServices.DeletePrivateOtherResultAsync(res.Id, Settings.AccessToken);
                    }
                }
            }
            // Create new entries and update existing entries
            foreach (var res in OtherResults)
            {
                if (!string.IsNullOrWhiteSpace(res.FileName))
                {
                    var originalRes = _originalOtherResults.Find(x => x.Id == res.Id);
                    var testResult = new PrivateOtherResult
                    {
                        Id = res.Id,
                        Date = res.Date,
                        FileName = res.FileName,
                        UserId = res.UserId
                    };
                    if (originalRes != null)
                    {
                        var docData = await _apiServices.GetDocumentAsync("otherresults", res.FileName, Settings.AccessToken);
                        res.DocumentData = docData;
                        if (originalRes.Date.Day != testResult.Date.Day ||
                            originalRes.Date.Month != testResult.Date.Month ||
                            originalRes.Date.Year != testResult.Date.Year)
                        {
                            if (await _apiServices.UploadDocumentAsync(res.DocumentData, res.FileName, "otherresults", Settings.AccessToken))
                            {
                                saved &= await _apiServices.PutPrivateOtherResultAsync(testResult, Settings.AccessToken);
                            }
                            else
                            {
                                saved = false;
                            }
                        }
                    }
                    else
                    {
                        if (await _apiServices.UploadDocumentAsync(res.DocumentData, res.FileName, "otherresults", Settings.AccessToken))
                        {
                            saved &= await _apiServices.PostPrivateOtherResultAsync(testResult, Settings.AccessToken);
                        }
                        else
                        {
                            saved = false;
                        }
                    }
                }
            }

            return saved;
        }

        /// <summary>
        /// Mirrors UpdateBloodResults for the otherinformations folder. Returns false when an
        /// upload, put or post failed.
        /// </summary>
        private async Task<bool> UpdateOtherInformations()
        {
            var saved = true;
            // Delete removed other informations
            foreach (var res in _deletedOtherInformations)
            {
                var originalRes = _originalOtherInformations.Find(x => x.Id == res.Id);
                if (originalRes != null)
                {
                    if (await _apiServices.DeleteDocumentAsync("otherinformations", res.FileName, Settings.AccessToken))
                    {
                        await _apiServices.DeletePrivateOtherInformationAsync(res.Id, Settings.AccessToken);
                    }
                }
            }
            // Create new entries and update existing entries
            foreach (var info in OtherInformations)
            {
                if (!string.IsNullOrWhiteSpace(info.FileName))
                {
                    var originalInfo = _originalOtherInformations.Find(x => x.Id == info.Id);
                    var otherInfo = new PrivateOtherInformation
                    {
                        Id = info.Id,
                        Date = info.Date,
                        FileName = info.FileName,
                        UserId = info.UserId
                    };
                    if (originalInfo != null)
                    {
                        var docData = await _apiServices.GetDocumentAsync("otherinformations", info.FileName, Settings.AccessToken);
                        info.DocumentData = docData;
                        if (originalInfo.Date.Day != info.Date.Day ||
                            originalInfo.Date.Month != info.Date.Month ||
                            originalInfo.Date.Year != info.Date.Year)
                        {
                            if (await _apiServices.UploadDocumentAsync(info.DocumentData, info.FileName, "otherinformations", Settings.AccessToken))
                            {
                                saved &= await _apiServices.PutPrivateOtherInformationAsync(otherInfo, Settings.AccessToken);
                            }
                            else
                            {
                                saved = false;
                            }
                        }
                    }
                    else
                    {
                        if (await _apiServices.UploadDocumentAsync(info.DocumentData, info.FileName, "otherinformations", Settings.AccessToken))
                        {
                            saved &= await _apiServices.PostPrivateOtherInformationAsync(otherInfo, Settings.AccessToken);
                        }
                        else
                        {
                            saved = false;
                        }
                    }
                }
            }

            return saved;
        }

        /// <summary>
        /// Returns true at once when storage permission is already granted. Otherwise it shows a
        /// short explanation if the platform says a rationale is due, requests the permission and
        /// returns whether the reply grants it. If the reply has no Storage entry, the earlier
        /// non-granted status is kept and the result is false.
        /// </summary>
        private async Task<bool> RequestStoragePermissionsAsync()
        {
            var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);

            if (status != PermissionStatus.Granted)
            {
                if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Storage))
                {
                    await _page.DisplayAlert("Permissions needed", "Storage permissions needed.", "Ok");
                }

                var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Storage);
                if (results.ContainsKey(Permission.Storage))
                    status = results[Permission.Storage];

                return status == PermissionStatus.Granted;
            }
            else
            {
                return true;
            }
        }
    }
}
