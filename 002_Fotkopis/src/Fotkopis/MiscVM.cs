/*
 * Holds the shared view-state the main window binds to: progress and busy text for long
 * operations, the cancel flags, user settings, and read-only version and year values. Each
 * notifying property stores its value in a private field and then calls OnPropertyRaised with its
 * own name, so bound controls re-read it. The notification is raised on every assignment, even
 * when the value is unchanged. CanCancel and BeingCanceled work as a pair, because setting
 * CanCancel always clears BeingCanceled first. BeingCanceled, SettingsLastGpxDir, SettingsLastDir,
 * ThisYear and AppVersion raise no notification, so bound controls are not told when they change.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Fotkopis
{
    // VM = Misc UI / Bussiness logic data
    // for misc stuff like settings, GPX, simple data etc. that does not have its own class file yet.
    public class MiscVM : System.ComponentModel.INotifyPropertyChanged
    {
        // public accesors that have bindings :
        // (need to be Property get/set publics because PropertyRaised events)
        // 1) accessed by MainWindow.xaml.cs (c#) event code
        //    (they are mostly started on a Background Thread since workers,
        //     so restrictions of interaction with the main thread of WPF apps applies)
        // 2) accessed by MainWindow.xaml UI XAML
        //    (we cannot just call directly UI (xaml) form these handlers, -> INotifyPropertyChanged interface is used)
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Backing field for ProgressValue. No range is enforced here, so the caller decides the
        /// scale the bound progress bar uses.
        /// </summary>
        private int progress;

        // overal progress of long operation. It is bound (WPF binding)
        // to progress bar in the main UI
        public int ProgressValue
        {
            get => progress;
            set
            {
                progress = value;
                // The string must match the property name exactly, because WPF matches bindings by
                // name; a mismatch leaves the UI stale without any error.
                OnPropertyRaised("ProgressValue");
            }
        }

        // bank field of BusyMessage property
        private string busyMessage;

        // used for misc. information on Long runinng operation.
        public string BusyMessage
        {
            get => busyMessage;
            set
            {
                busyMessage = value;
                OnPropertyRaised("BusyMessage");
            }
        }

        // bank field of can cancel
        private bool canCancel;

        // sets the cancel for long running operations/busy mode.
        // initially set to False.
        public bool CanCancel
        {
            get => canCancel;
            set
            {
                canCancel = value;
                // Any assignment to CanCancel, true or false, clears a pending cancel request
                // before notifying, so a request left from an earlier operation does not carry
                // over once CanCancel is set again.
                BeingCanceled = false;
                // Raised only after both fields are updated, so a handler that reads CanCancel and
                // BeingCanceled sees the new pair.
                OnPropertyRaised("CanCancel");
            }
        }

        // bank field of progressbarIndet
        private bool progressBarIndeterminate;

        // True if progressbar shows the indeterminate "wait" UI mode
        public bool ProgressBarIndeterminate
        {
            get => progressBarIndeterminate;
            set
            {
                progressBarIndeterminate = value;
                OnPropertyRaised("ProgressBarIndeterminate");
            }
        }

        // bank fields for setting properties
        private string settingsExifToolPath;
        /// <summary>
        /// KeyValuePair is a struct, so before the first assignment SelectedGeoDB holds a pair with
        /// null Key and null Value rather than being null itself.
        /// </summary>
        private KeyValuePair<string, string> selectedGeoDB;
        private string settingsGeoDBPath;
        private bool settingsCreateBackups;
        private bool settingsKeepTimeStamps;
        private bool settingsPreferTranslatedNames;
        private bool settingsThenPreferInternationalNames;
        /// <summary>
        /// A plain int with no bounds check; zero or negative values are stored and passed on
        /// unchanged.
        /// </summary>
        private int settingsAcceptedCityPerimeter;
        private bool settingsAppendDistrictName;
        private bool settingsAppendQuarterName;
        private bool settingsGpxAveraging;
        private string geoDbVersion;
        private string geoDbName;
        private int gpxTimeShift;
        private string elevationServiceID;
        private ElevationService elevationService;

        // path to the exiftool executable
        public string SettingsExifToolPath
        {
            get => settingsExifToolPath;
            set
            {
                // The path is stored as given; nothing here checks that the file exists.
                settingsExifToolPath = value;
                OnPropertyRaised("SettingsExifToolPath");
            }
        }

        /// <summary>
        /// Starts as an empty dictionary, so GeoDbs is not null until something assigns null.
        /// Adding entries to the existing dictionary raises no notification; only replacing the
        /// whole dictionary does.
        /// </summary>
        private Dictionary<string, string> geoDBs = new Dictionary<string, string>();

        // dictionary of available local geo dbs and free online dbs
        public Dictionary<string, string> GeoDbs
        {
            get => geoDBs;
            set
            {
                geoDBs = value;
                OnPropertyRaised("GeoDbs");
            }
        }

        // selected from GeoDbs
        public KeyValuePair<string, string> SelectedGeoDB // selected from Binded GeoDbs combobox items
        {
            get => selectedGeoDB;
            set
            {
                selectedGeoDB = value;
                OnPropertyRaised("SelectedGeoDB");
            }
        }

        public string SettingsGeoDBPath
        {
            get => settingsGeoDBPath;
            set
            {
                settingsGeoDBPath = value;
                OnPropertyRaised("SettingsGeoDBPath");
            }
        }

        /// <summary>
        /// litle checkbox, before we write into pictures, if this is true we create new backups of it
        /// </summary>
        public bool SettingsCreateBackups
        {
            get => settingsCreateBackups;
            set
            {
                settingsCreateBackups = value;
                OnPropertyRaised("SettingsCreateBackups");
            }
        }

        // sets keeptimestamps information when operatingon pictures
        public bool SettingsKeepTimeStamps
        {
            get => settingsKeepTimeStamps;
            set
            {
                settingsKeepTimeStamps = value;
                OnPropertyRaised("SettingsKeepTimeStamps");
            }
        }

        // settings prefer translated names
        public bool SettingsPreferTranslatedNames
        {
            get => settingsPreferTranslatedNames;
            set
            {
                settingsPreferTranslatedNames = value;
                OnPropertyRaised("SettingsPreferTranslatedNames");
            }
        }

        // settings for name prfered after translated
        public bool SettingsThenPreferInternationalNames
        {
            get => settingsThenPreferInternationalNames;
            set
            {
                settingsThenPreferInternationalNames = value;
                OnPropertyRaised("SettingsThenPreferInternationalNames");
            }
        }

        // Default Accepted City Perimeter
        public int SettingsAcceptedCityPerimeter
        {
            get => settingsAcceptedCityPerimeter;
            set
            {
                settingsAcceptedCityPerimeter = value;
                OnPropertyRaised("SettingsAcceptedCityPerimeter");
            }
        }

        // whe a city is found, we can select to append the "district" after its name in "city" EXIF location field
        public bool SettingsAppendDistrictName
        {
            get => settingsAppendDistrictName;
            set
            {
                settingsAppendDistrictName = value;
                OnPropertyRaised("SettingsAppendDistrictName");
            }
        }

        // add name of quarter if applicable in returned location names
        public bool SettingsAppendQuarterName
        {
            get => settingsAppendQuarterName;
            set
            {
                settingsAppendQuarterName = value;
                OnPropertyRaised("SettingsAppendQuarterName");
            }
        }

        // determine of time of the gpx entry should be interpolated if between two of them
        public bool SettingsGpxAveraging
        {
            get => settingsGpxAveraging;
            set
            {
                settingsGpxAveraging = value;
                OnPropertyRaised("SettingsGpxAveraging");
            }
        }

        // current year for the copyright notice
        public int ThisYear { get { return DateTime.Now.Year; } private set { } }

        // GEOBD binary copyright version
        public string GeoDbVersion
        {
            get => geoDbVersion;
            set
            {
                geoDbVersion = value;
                OnPropertyRaised("GeoDbVersion");
            }
        }

        // Name of geodb
        public string GeoDbName
        {
            get => geoDbName;
            set
            {
                geoDbName = value;
                OnPropertyRaised("GeoDbName");
            }
        }

        // app version
        public string AppVersion
        {
            // Read on every get from the version of the assembly that contains this class. The
            // empty setter discards any assigned value and raises no notification.
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
            set { }
        }

        // last GPX folder that was opened
        public string SettingsLastGpxDir { get; internal set; }

        // last folder of any file that was opened
        public string SettingsLastDir { get; internal set; }

        public int GpxTimeShift
        {
            get => gpxTimeShift;
            set
            {
                gpxTimeShift = value;
                OnPropertyRaised("GpxTimeShift");
            }
        }

        /// <summary>
        /// The ID string and the ElevationService object are separate fields with separate
        /// notifications. Setting one neither changes nor checks the other.
        /// </summary>
        public string SettingsElevationServiceID
        {
            get => elevationServiceID;
            set
            {
                elevationServiceID = value;
                OnPropertyRaised("SettingsElevationServiceID");
            }
        }

        public ElevationService SettingsElevationService
        {
            get => elevationService;
            set
            {
                elevationService = value;
                OnPropertyRaised("SettingsElevationService");
            }
        }

        /// <summary>
        /// rised when cancelling long operations
        /// </summary>
        public bool BeingCanceled { get; internal set; }

        /// <summary>
        /// Creates a new PropertyChangedEventArgs on each call and invokes subscribers
        /// synchronously on whatever thread called the setter, background workers included; nothing
        /// here moves the call to the UI thread. With no subscribers the call does nothing.
        /// </summary>
        private void OnPropertyRaised(string propertyname)
        {
            // every change of anyting that has PORPERTYCHANGED binding makes the UI (MainWindow.xaml)
            // update.
            if (PropertyChanged != null)
                PropertyChanged.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyname));
        }
    }
}
