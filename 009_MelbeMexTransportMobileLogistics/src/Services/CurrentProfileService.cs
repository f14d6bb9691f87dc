/*
 * Exposes the profile currently selected in the profiles view model as a service: its identity
 * values, per-profile settings, named override values and the list of menu apps. Override values
 * are loaded lazily into a cache. LoadApps resets that cache and rebuilds the app list; it runs on
 * Initialise, when the view model reports SelectedProfileUpdated, and at the end of
 * NewConfigDownloaded. Run must be called after the DownloadUpdates and Mcc services exist,
 * because it attaches the handlers that turn their callbacks into this class's events.
 * NewConfigDownloaded replaces the profile's database rows from a downloaded XML config and then
 * reloads the apps.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services
{
    using MelbeMex.Services.DownloadUpdates;
    using MelbeMex.Sys.Config;
    using MelbeMex.Sys.Services;
    using MelbeMex.Transport.GenericProtocol;
    using MelbeMex.Transport.GenericProtocol.Logistics;
    using MelbeMex.Transport.Mobile.Logistics.Data;
    using MelbeMex.Transport.Mobile.Logistics.Data.Fatigue;
    using MelbeMex.Transport.Mobile.Logistics.Data.OverSpeed;
    using MelbeMex.Transport.Mobile.Logistics.Data.Phone;
    using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
    using MelbeMex.Transport.Mobile.Logistics.Utilities;
    using MelbeMex.Transport.Mobile.Logistics.ViewModels;
    using log4net;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Xml.Linq;

    public class CurrentProfileService : IService, IRunnable
    {
        /// <summary>
        /// Id of the selected profile, or -1 when none is selected. NewConfigDownloaded and
        /// LoadApps key their database rows on this value.
        /// </summary>
        public int CurrentProfileId
        {
            get
            {
                if (_profilesViewModel.SelectedProfile != null)
                    return _profilesViewModel.SelectedProfile.Id;
                return -1;
            }
        }

        /// <summary>
        /// Null when no profile is selected; CreateUnitKey and IsIAPProfile read this same serial
        /// number.
        /// </summary>
        public string CurrentProfileSerailNumber
        {
            get
            {
                if (_profilesViewModel.SelectedProfile != null)
                    return _profilesViewModel.SelectedProfile.UnitSerialNumber;
                return null;
            }
        }

        public int CurrentFleetId
        {
            get
            {
                if (_profilesViewModel.SelectedProfile != null)
                    return _profilesViewModel.SelectedProfile.FleetId;
                return -1;
            }
        }

        public int CurrentUnitId
        {
            get
            {
                if (_profilesViewModel.SelectedProfile != null)
                    return _profilesViewModel.SelectedProfile.UnitId;
                return -1;
            }
        }

        /// <summary>
        /// Builds the key from the serial number parsed as a long. When parsing fails for any
        /// reason (null, non-digits, beyond the long range), it falls back to packing the fleet and
        /// unit ids: FleetId 3 and UnitId 10 give 3*256+10 = 778. Returns null when no profile is
        /// selected.
        /// </summary>
        public UnitKey CreateUnitKey()
        {
            if (_profilesViewModel.SelectedProfile != null)
            {
                try
                {
                    // Serial-based keys also carry the hardware type from ServiceContainer; the
                    // fallback key below is built without one.
                    return new UnitKey(long.Parse(_profilesViewModel.SelectedProfile.UnitSerialNumber), ServiceContainer.Hardware);
                }
                catch
                {
                    // Old style temporary code driven by GPS Fleet ID & Unit ID
                    return new UnitKey((_profilesViewModel.SelectedProfile.FleetId * 256) + _profilesViewModel.SelectedProfile.UnitId);
                }
            }

            return null;
        }

        /// <summary>
        /// Falls back to "Default" until a config has been installed; NewConfigDownloaded writes
        /// this override from the root Name attribute.
        /// </summary>
        public string ConfigName { get { return GetOverrideString("ConfigName", "Default"); } }

        /// <summary>
        /// Falls back to "0.0"; NewConfigDownloaded writes it from the root Version attribute.
        /// </summary>
        public string ConfigVersion { get { return GetOverrideString("ConfigVersion", "0.0"); } }

        /// <summary>
        /// Returns the live list that LoadApps clears and refills, so a caller holding this
        /// reference sees it change when the profile changes.
        /// </summary>
        public List<App> Apps { get { return _apps; } }

        public bool IsIAPProfile
        {
            // True when the serial number's first three characters are "419". LoadApps combines
            // this with Android hardware to decide whether the IAP app appears.
            get { return _profilesViewModel.SelectedProfile != null && _profilesViewModel.SelectedProfile.UnitSerialNumber != null && _profilesViewModel.SelectedProfile.UnitSerialNumber.Substring(0, 3).Equals("419"); }
        }

        public bool SatelliteActiveMessageSent
        {
            get { return _profilesViewModel.SelectedProfile != null && _profilesViewModel.SelectedProfile.SatelliteActiveMessageSent; }
            // Unlike the other setters here, this one persists the profile straight away through
            // SaveProfileAsync, without waiting for it. Nothing changes when no profile is
            // selected.
            set
            {
                if (_profilesViewModel.SelectedProfile != null)
                {
                    _profilesViewModel.SelectedProfile.SatelliteActiveMessageSent = value;
                    _profilesViewModel.SaveProfileAsync(_profilesViewModel.SelectedProfile);

                    if (OnFuelBurnRateTargetChanged != null)
                        OnFuelBurnRateTargetChanged();
                }
            }
        }

        public string VehicleDisplayName
        {
            get { return _profilesViewModel.SelectedProfile != null ? _profilesViewModel.SelectedProfile.VehicleDisplayName : string.Empty; }
            // Changes only the in-memory profile, as do the setters below; call SaveProfile to
            // persist the change.
            set
            {
                if (_profilesViewModel.SelectedProfile != null)
                    _profilesViewModel.SelectedProfile.VehicleDisplayName = value;
            }
        }

        public float FuelBurnRateTarget
        {
            // Returns 0 when no profile is selected.
            get
            {
                return
                    _profilesViewModel.SelectedProfile != null ? _profilesViewModel.SelectedProfile.FuelBurnRateTarget : 0;
            }
            set
            {
                if (_profilesViewModel.SelectedProfile != null)
                    _profilesViewModel.SelectedProfile.FuelBurnRateTarget = value;
            }
        }

        public int DefectTemplateUniqueKey
        {
            // The defect template values read as 0 when no profile is selected.
            get
            {
                return _profilesViewModel.SelectedProfile != null ? _profilesViewModel.SelectedProfile.DefectTemplateUniqueKey : 0;
            }
            set
            {
                if (_profilesViewModel.SelectedProfile != null)
                    _profilesViewModel.SelectedProfile.DefectTemplateUniqueKey = value;
            }
        }
        public int DefectTemplateListId
        {
            get
            {
                return _profilesViewModel.SelectedProfile != null ? _profilesViewModel.SelectedProfile.DefectTemplateListId : 0;
            }
            set
            {
                if (_profilesViewModel.SelectedProfile != null)
                    _profilesViewModel.SelectedProfile.DefectTemplateListId = value;
            }
        }

        public int DefectTemplateListVersion
        {
            get
            {
                return _profilesViewModel.SelectedProfile != null ? _profilesViewModel.SelectedProfile.DefectTemplateListVersion : 0;
            }
            set
            {
                if (_profilesViewModel.SelectedProfile != null)
                    _profilesViewModel.SelectedProfile.DefectTemplateListVersion = value;
            }
        }

        /// <summary>
        /// Reads the "Locality" override as an int, so a missing or non-numeric value becomes 0
        /// cast to Locality.
        /// </summary>
        public Locality Locality
        {
            get
            {
                return (Locality)GetOverrideInt("Locality");
            }
        }

        public delegate void ProfileErrorDelegate(string error);

        public delegate void ProfileChangedDelegate();

        public event ProfileChangedDelegate OnProfileConfigChanged;
        public event ProfileErrorDelegate OnProfileConfigErrorChanged;
        /// <summary>
        /// Raised from NewInstallReady with the APK provider's version and URL, in place of
        /// installing the APK here.
        /// </summary>
        public delegate void AndroidApkDownloadRequired(Version version, string downloadUrl);
        public event AndroidApkDownloadRequired OnAndroidApkDownloadRequired;
        /// <summary>
        /// Raised by InstallCompleted, before OnProfileConfigChanged.
        /// </summary>
        public event ProfileChangedDelegate OnAndroidConfigUpdated;
        public event ProfileChangedDelegate OnFuelBurnRateTargetChanged;

        /// <summary>
        /// Re-raised from the Mcc data handler once Run has subscribed to it.
        /// </summary>
        public event NewTalon3rdPartyAppToDownload OnNewTalon3rdPartyAppToDownload;

        public int IncidentTemplateListId
        {
            get
            {
                return _profilesViewModel.SelectedProfile != null ? _profilesViewModel.SelectedProfile.IncidentTemplateListId : 0;
            }
            set
            {
                if (_profilesViewModel.SelectedProfile != null)
                    _profilesViewModel.SelectedProfile.IncidentTemplateListId = value;
            }
        }

        public int FuelTypeListId
        {
            // The null-conditional chain also gives 0 when the view model itself is null.
            get { return _profilesViewModel?.SelectedProfile?.FuelTypeListId ?? 0; }
            set
            {
                if (_profilesViewModel?.SelectedProfile != null)
                    _profilesViewModel.SelectedProfile.FuelTypeListId = value;
            }
        }
        
        public int FuelTypeListUniqueKey
        {
            get { return _profilesViewModel?.SelectedProfile?.FuelTypeListUniqueKey ?? 0; }
            set
            {
                if (_profilesViewModel?.SelectedProfile != null)
                    _profilesViewModel.SelectedProfile.FuelTypeListUniqueKey = value;
            }
        }

        /// <summary>
        /// The _profilesViewModel field initialiser runs before this body, so the view model has
        /// already been resolved when the handler is attached. Constructing this service therefore
        /// needs IProfilesViewModel registered in ServiceContainer first.
        /// </summary>
        public CurrentProfileService()
        {
            _providers = new ProviderCollection();
            _apps = new List<App>();
            _profilesViewModel.PropertyChanged += ProfilesPropertyChanged;
        }
        private readonly IProfilesViewModel _profilesViewModel = ServiceContainer.Resolve<IProfilesViewModel>();
        #region Implementation of IService

        public string Name
        {
            get { return _name; }
        }

        public void AddProvider(IProvider provider)
        {
        }

        /// <summary>
        /// Stores the service name and loads the menu apps; the config section is not read.
        /// </summary>
        public void Initialise(string name, IConfigSection section)
        {
            _name = name;
            LoadApps();
        }

        #endregion Implementation of IService

        #region Implementation of IDisposable

        /// <summary>
        /// Disposes each non-null provider, then drops the collection so that a second Dispose
        /// skips the loop.
        /// </summary>
        public void Dispose()
        {
            if (_providers != null)
            {
                foreach (IProvider provider in _providers)
                {
                    if (provider != null)
                    {
                        provider.Dispose();
                    }
                }
            }

            _providers = null;
        }

        #endregion Implementation of IDisposable

        #region IVersion Members

        /// <summary>
        /// Provides version information so that a version number that can be presented to the user as
        /// an indicator of what version the component is.
        /// </summary>
        public string VersionNumber
        {
            // For example, an assembly version of 2.7.x.x gives "2.7".
            get { return string.Format("{0}.{1}", MajorNumber, MinorNumber); }
        }

        /// <summary>
        /// Provides version information so that a version number that can be presented to the user as
        /// an indicator of what version the component is.
        /// </summary>
        public int MajorNumber
        {
            get { return GetType().Assembly.GetName().Version.Major; }
        }

        /// <summary>
        /// Provides version information so that a version number that can be presented to the user as
        /// an indicator of what version the component is.
        /// </summary>
        public int MinorNumber
        {
            get { return GetType().Assembly.GetName().Version.Minor; }
        }

        /// <summary>
        /// Provides build information.
        /// </summary>
        public DateTime Date
        {
            // This is the creation time of the assembly file on disk, not a value stored inside
            // the assembly.
            get { return new System.IO.FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime; }
        }

        #endregion IVersion Members

        #region Implementation of IEnumerable

        public IEnumerator GetEnumerator()
        {
            return _providers.GetEnumerator();
        }

        #endregion Implementation of IEnumerable

        #region Implementation of IRunnable

        /// <summary>
        /// Hooks this service to the DownloadUpdates providers and to the Mcc data handler. A
        /// provider lookup that returns null or throws, including when DownloadUpdates itself is
        /// missing, is logged as a warning and Run carries on.
        /// </summary>
        public void Run()
        {
            var updateService = ServicesList.Instance["DownloadUpdates"] as IDownloadUpdateService;

            try
            {
                var updateProvider = updateService["AndroidConfig"];
                if (updateProvider != null)
                {
                    // The config provider gets all three handlers: a ready update starts its
                    // install, completion raises the config events, and errors go to
                    // OnProfileConfigErrorChanged.
                    updateProvider.OnInstallComplete += InstallCompleted;
                    updateProvider.OnInstallError += InstallationError;
                    updateProvider.OnUpdateReady += NewInstallReady;
                }
                else
                    _log.Warn("No AndroidConfig download update provider on the download service");
            }
            catch
            {
                _log.Warn("No AndroidConfig download update provider on the download service");
            }

            try
            {
                var updateProvider = updateService["AndroidApk"];
                if (updateProvider != null)
                {
                    _log.Error("Adding event listener to AndroidAPK download");
                    // The APK provider needs only the ready handler, because NewInstallReady
                    // passes APK updates to the application instead of installing them.
                    updateProvider.OnUpdateReady += NewInstallReady;
                }
                else
                    _log.Warn("No AndroidApk download update provider on the download service");
            }
            catch
            {
                _log.Warn("No AndroidApk download update provider on the download service");
            }

            // Third-party app notices from the Mcc handler are re-raised through this class's own
            // event.
            var mccService = ServicesList.Instance["Mcc"] as InterfaceCommsService;
            var handler = mccService.DataHandler as LogisticsDataHandler;
            handler.OnNewTalon3rdPartyAppToDownload += DataHandler_OnNewTalon3rdPartyAppToDownload;
        }

        #endregion

        /// <summary>
        /// A missing override, or a value that bool.Parse rejects, gives defaultValue. bool.Parse
        /// accepts "true" or "false" in any letter case, but not "1".
        /// </summary>
        public bool GetOverrideBool(string name, bool defaultValue)
        {
            var over = FindOverride(name);
            if (over != null)
                try
                {
                    return bool.Parse(over.Value);
                }
                catch { }

            return defaultValue;
        }

        /// <summary>
        /// Parse failures, such as "12a" or a value beyond the int range, are swallowed and return
        /// defaultValue.
        /// </summary>
        public int GetOverrideInt(string name, int defaultValue = 0)
        {
            var over = FindOverride(name);
            if (over != null)
                try
                {
                    return int.Parse(over.Value);
                }
                catch { }

            return defaultValue;
        }

        /// <summary>
        /// A value such as "300" overflows a byte, so it also returns defaultValue.
        /// </summary>
        public byte GetOverrideByte(string name, byte defaultValue = 0)
        {
            var over = FindOverride(name);
            if (over != null)
                try
                {
                    return byte.Parse(over.Value);
                }
                catch { }

            return defaultValue;
        }

        /// <summary>
        /// Returns the stored text unparsed, even when it is empty; the default applies only when
        /// no override with that name exists.
        /// </summary>
        public string GetOverrideString(string name, string defaultValue = "")
        {
            var over = FindOverride(name);
            if (over != null)
                return over.Value;

            return defaultValue;
        }
 
        /// <summary>
        /// float.Parse uses the current culture, so the decimal separator in the stored text must
        /// match it, or the default is returned.
        /// </summary>
        public float GetOverrideFloat(string name, float defaultValue = 0)
        {
            var over = FindOverride(name);
            if (over != null)
                try
                {
                    return float.Parse(over.Value);
                }
                catch { }

            return defaultValue;
        }

        public bool IsAppEnabled(AppNames app)
        {
            // Checks the list built by LoadApps, so the default apps added there also count as
            // enabled.
            return _apps.Find(a => a.AppName == app) == null ? false : true;
        }

        public bool IsLoginRequiredForApp(AppNames appName)
        {
            var app = _apps.Find(a => a.AppName == appName);
            // Returns false both when the app is absent and when its login flag is off.
            return app == null ? false : app.IsLoginRequired;
        }

        /// <summary>
        /// Rewrites the selected profile's config from a downloaded document: config name and
        /// version, apps, overrides, satellite packet types, third-party apps, voicemail numbers,
        /// break alert reminders and overspeed alerts. Each section deletes the profile's existing
        /// rows before inserting the new ones. LoadApps runs at the end to rebuild the menu and
        /// clear the override cache.
        /// </summary>
        public void NewConfigDownloaded(XDocument doc)
        {
            // Captured once, so the deletes and inserts below target the same profile even if the
            // selection changes during the install.
            var currentProfileId = CurrentProfileId;

            _log.Debug("Start install new config");

            var configElement = doc.Root;
            // The root Name and Version attributes are required; a missing one throws and stops
            // the install before any rows change.
            SaveOverride("ConfigName", configElement.Attribute("Name").Value);
            SaveOverride("ConfigVersion", configElement.Attribute("Version").Value);

            var conn = Database.GetConnection();
            // Because the delete comes first, an app that fails to parse below is removed from the
            // profile rather than kept with its old settings.
            conn.ExecuteAsync("DELETE FROM App WHERE ProfileId = " + currentProfileId).Wait();

            var appsElement = configElement.Element("Apps");
            // Apps and Overrides are required elements here, whereas the satellite packet,
            // third-party app, voicemail, reminder and overspeed sections are skipped when absent.
            foreach (var appElement in appsElement.Elements("App"))
            {
                try
                {
                    // The Name attribute must match an AppNames member name or number. A bad name,
                    // a missing attribute, or a Position or IsLoginRequired value that cannot be
                    // converted lands in the catch, which logs it and moves on to the next app.
                    var name = (AppNames)System.Enum.Parse(typeof(AppNames), appElement.Attribute("Name").Value);
                    var app = new App
                    {
                        AppName = name,
                        MenuPosition = (int)appElement.Attribute("Position"),
                        DisplayName = appElement.Attribute("DisplayName").Value,
                        IsLoginRequired = (bool)appElement.Attribute("IsLoginRequired"),
                        ProfileId = currentProfileId
                    };

                    // Third-party apps need PackageName, and browser apps need PackageName plus
                    // Arguments; other app types ignore those attributes.
                    if (app.AppName == AppNames.ThirdParty)
                        app.PackageName = appElement.Attribute("PackageName").Value;
                    else if (app.AppName == AppNames.Browser)
                    {
                        app.PackageName = appElement.Attribute("PackageName").Value;
                        app.Arguments = appElement.Attribute("Arguments").Value;
                    }

                    conn.InsertAsync(app).Wait();
                }
                catch (Exception ex)
                {
                    _log.ErrorFormat("Error creating App {0} from config - {1}", appElement.Attribute("Name").Value, ex.Message);
                }
            }

            var overridesElement = configElement.Element("Overrides");
            // Each override goes through SaveOverride, which updates an existing override of that
            // name or creates a new one for the profile.
            foreach (var overrideElement in overridesElement.Elements("Override"))
                SaveOverride(overrideElement.Attribute("Name").Value, overrideElement.Value);

            conn.ExecuteAsync("DELETE FROM SatelliteData WHERE ProfileId = " + currentProfileId).Wait();

            var packetsElement = configElement.Element("SatellitePackets");
            if (packetsElement != null)
            {
                // Each packet's text is parsed as an MCCPacketType name or number; a value that
                // fails to parse throws out of this method.
                foreach (var sElement in packetsElement.Elements("Packet"))
                {
                    var sData = new SatelliteData
                    {
                        PacketType = (MCCPacketType)System.Enum.Parse(typeof(MCCPacketType), sElement.Value),
                        ProfileId = currentProfileId
                    };

                    conn.InsertAsync(sData);
                }
            }

            conn.ExecuteAsync("DELETE FROM ThirdPartyApps WHERE ProfileId = " + currentProfileId).Wait();

            var tPAppsElement = configElement.Element("ThirdPartyApps");
            if (tPAppsElement != null)
            {
                // Allowed and blocked entries are inserted as one batch, told apart by the Blocked
                // flag, with the allowed apps first.
                var aa = tPAppsElement.Elements("AllowedApp").Select(n => new ThirdPartyApps{ProfileId = currentProfileId, Name = n.Attribute("Name").Value, PackageName = n.Attribute("PackageName").Value, Blocked = false}).ToList();
                var ba = tPAppsElement.Elements("BlockedApp").Select(n => new ThirdPartyApps { ProfileId = currentProfileId, Name = n.Attribute("Name").Value, PackageName = n.Attribute("PackageName").Value, Blocked = true }).ToList();
                var ta = new List<ThirdPartyApps>();
                ta.AddRange(aa);
                ta.AddRange(ba);

                conn.InsertAllAsync(ta).Wait();
            }

            conn.ExecuteAsync("DELETE FROM VoiceMailNumber WHERE ProfileId = " + CurrentProfileId).Wait();

            var voiceMailsElement = configElement.Element("VoiceMails");
            if (voiceMailsElement != null)
            {
                var voiceMailNumbers = new List<VoiceMailNumber>();
                foreach (var voiceMail in voiceMailsElement.Elements("VoiceMail"))
                {
                    voiceMailNumbers.Add(new VoiceMailNumber()
                    {
                        Name = voiceMail.Attribute("Name").Value,
                        Number = voiceMail.Attribute("Number").Value,
                        ProfileId = currentProfileId
                    });
                }

                conn.InsertAllAsync(voiceMailNumbers).Wait();
            }

            var breakAlertRemindersElement = configElement.Element("BreakAlertReminders");
            if (breakAlertRemindersElement != null)
            {
                // Select is deferred, so each reminder is built, with its attributes converted and
                // CurrentProfileId read, only when InsertAllAsync enumerates it inside the
                // continuation. Conversion errors therefore surface in that task, not in this
                // method.
                var reminders = breakAlertRemindersElement.Elements( "BreakAlertReminder").Select(n => new BreakAlertReminder() {
                    ProfileId = CurrentProfileId,
                    AudioAlert = (bool)n.Attribute( "AudioAlert" ),
                    TimeBefore = (int)n.Attribute( "TimeBefore" )
                });

                // With our limited number of cextion threads, calling Wait() on a Write inside this method will likely cause our app to hang.
                // Instead, let's process these records later on in a continuation.
                conn.ExecuteAsync("DELETE FROM BreakAlertReminder WHERE ProfileId = " + CurrentProfileId).
                    ContinueWith(t => 
                    {
                        // The continuation runs whether the delete completed or faulted, since
                        // ContinueWith is given no options. The insert task it starts is not
                        // awaited.
                        conn.InsertAllAsync(reminders);
                    } );
            }

            var overspeedAlertsElements = configElement.Element("OverspeedAlerts");
            if (overspeedAlertsElements != null)
            {
                // Built lazily like the reminders. BreachType must name an OverspeedAlertTypes
                // member, and the numeric and boolean attributes must be present; otherwise the
                // failure occurs inside the continuation.
                var alerts = overspeedAlertsElements.Elements("OverspeedAlert").Select(n => new OverSpeedAlertConfig()
                {
                    ProfileId = CurrentProfileId,
                    BreachType = (OverspeedAlertTypes)Enum.Parse( typeof( OverspeedAlertTypes ),  n.Attribute("BreachType").Value ),
                    AlertMessage = n.Attribute("AlertMessage").Value,
                    AutoDismissTimeSeconds = (int)n.Attribute("AutoDismissTimeSeconds"),
                    SpeakAlert = (bool)n.Attribute("SpeakAlert"),
                    SpeakMessage = n.Attribute("SpeakMessage").Value
                } );

                // With our limited number of cextion threads, calling Wait() on a Write inside this method will likely cause our app to hang.
                // Instead, let's process these records later on in a continuation.
                conn.ExecuteAsync("DELETE FROM OverSpeedAlertConfig WHERE ProfileId = " + CurrentProfileId).
                    ContinueWith(t =>
                    {
                        conn.InsertAllAsync(alerts);
                    });
            }

            // Reloads the menu from the App rows written above and clears the override cache, so
            // the next lookup reads the new overrides.
            LoadApps();
        }

        /// <summary>
        /// Starts an asynchronous save without waiting for it, and does nothing when no profile is
        /// selected. This persists the setters that change only the in-memory profile.
        /// </summary>
        public void SaveProfile()
        {
            if (_profilesViewModel.SelectedProfile != null)
                _profilesViewModel.SaveProfileAsync(_profilesViewModel.SelectedProfile);
        }

        /// <summary>
        /// Reacts only to the "SelectedProfileUpdated" notice. Apps are reloaded before
        /// OnProfileConfigChanged fires, so handlers read the new profile's list.
        /// </summary>
        private void ProfilesPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals("SelectedProfileUpdated"))
            {
                LoadApps();

                if (OnProfileConfigChanged != null)
                    OnProfileConfigChanged();
            }
        }

        /// <summary>
        /// Override cache for the selected profile; null means it has not been loaded yet. LoadApps
        /// resets it to null.
        /// </summary>
        private List<Override> _overrides;
        private string _name;
        private ProviderCollection _providers;
        private List<App> _apps;

        /// <summary>
        /// On first use, loads the selected profile's overrides by blocking on the view-model task,
        /// then finds an entry by exact, case-sensitive name. Any exception is logged and yields
        /// null, which callers treat as a missing override, so they use their default. A failed
        /// load leaves the cache null, so the next call tries again.
        /// </summary>
        private Override FindOverride(string name)
        {
            try
            {
                if (_overrides == null)
                {
                    var task = _profilesViewModel.GetProfileOverridesAsync(_profilesViewModel.SelectedProfile);
                    task.Wait();
                    _overrides = task.Result;
                }

                if (_overrides != null)
                    return _overrides.Find(o => o.Name == name);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Error finding Override '{0}' - {1}", name, ex.Message);
            }

            return null;
        }
        /// <summary>
        /// An existing override object is changed in place, so the cached list returns the new
        /// value at once; otherwise a new override is created for the current profile. The save is
        /// not awaited.
        /// </summary>
        private void SaveOverride(string name, string value)
        {
            var over = FindOverride(name);
            if (over == null)
            {
                over = new Override { Name = name, ProfileId = CurrentProfileId };
            }
            over.Value = value;

            _profilesViewModel.SaveOverrideAsync(over);
        }

        /// <summary>
        /// Rebuilds Apps for the selected profile from the App table, blocking until the query
        /// finishes, then filters by hardware and fills in defaults.
        /// </summary>
        private void LoadApps()
        {
            var isAndroidHardware = ServiceContainer.Hardware == HardwareType.XAmarinAndroid;

            _apps.Clear();
            // Cleared so the next override lookup reloads for the now-selected profile, including
            // the lookups made for the default menu below.
            _overrides = null;

            var query =
                Database.GetConnection().Table<App>()
                    .Where(c => c.ProfileId == CurrentProfileId)
                    .ToListAsync();

            query.Wait();

            if (query.Result.Count > 0)
            {
                foreach (var app in query.Result)
                {
                    // The IAP app is kept only on Android hardware, and only for a profile whose
                    // serial number starts with "419".
                    if (app.AppName == AppNames.IAP && !(isAndroidHardware && IsIAPProfile)) // IAP only supported on Android
                        continue;

                    if (isAndroidHardware)      // We've been forced to support the original app on Android - so has doesn't support these
                        _apps.Add(app);
                    else
                    {
                        // On non-Android hardware, these app types are dropped even when the
                        // config lists them.
                        switch (app.AppName)
                        {
                            case AppNames.Phone:
                            case AppNames.DriverPoints:
                            case AppNames.Mass:
                            case AppNames.JobState:
                            case AppNames.EngineData:
                            case AppNames.SMS:
                            case AppNames.EmergencyCall:
                                break;
                            default:
                                _apps.Add(app);
                                break;
                        }
                    }
                }
            }

            // When no rows are stored, or all of them were filtered out, a default menu is built
            // with consecutive positions. With no overrides on non-Android hardware, this gives
            // Login 0, Jobs 1, Messages 2 and Settings 3. On Android with a non-IAP profile,
            // Engine Data takes 3 and Settings moves to 4.
            if (_apps.Count == 0)
            {
                _log.Debug("No apps loaded, create default ones");
                var pos = 0;
                _apps.Add(new App { AppName = AppNames.Login, MenuPosition = pos++, DisplayName = "Login" });
                if (GetOverrideBool("JobsEnabled", true))
                    _apps.Add(new App { AppName = AppNames.Jobs, MenuPosition = pos++, DisplayName = "Jobs" });
                if (GetOverrideBool("MessagesEnabled", true))
                    _apps.Add(new App { AppName = AppNames.Messages, MenuPosition = pos++, DisplayName = "Messages" });
                if (GetOverrideBool("FuelEnabled", false))
                    _apps.Add(new App { AppName = AppNames.Fuel, MenuPosition = pos++, DisplayName = "Fuel" });
                if (GetOverrideBool("DocumentsEnabled", false))
                    _apps.Add(new App { AppName = AppNames.EDocs, MenuPosition = pos++, DisplayName = "Documents" });
                if (isAndroidHardware && IsIAPProfile)
                    _apps.Add(new App { AppName = AppNames.IAP, MenuPosition = pos++, DisplayName = "IAP", IsLoginRequired = false });

                if (isAndroidHardware)      // We've been forced to support the original app on Android - so has doesn't support these
                {
                    if (GetOverrideBool("MassEnabled", false))
                        _apps.Add(new App { AppName = AppNames.Mass, MenuPosition = pos++, DisplayName = "Mass" });

                    _apps.Add(new App { AppName = AppNames.EngineData, MenuPosition = pos++, DisplayName = "Engine Data", IsLoginRequired = false });
                }

                _apps.Add(new App { AppName = AppNames.Settings, MenuPosition = pos++, DisplayName = "Settings", IsLoginRequired = false });
            }
            else
            {
                // Check the required apps exist
                if (!_apps.Exists(a => a.AppName == AppNames.Settings))
                    _apps.Add(new App { AppName = AppNames.Settings, MenuPosition = _apps.Count, DisplayName = "Settings", IsLoginRequired = false });
            }
        }

        #region AndroidUpdateHandlers

        /// <summary>
        /// name identifies the provider that raised the update. An APK provider is handed to the
        /// application through OnAndroidApkDownloadRequired, and nothing happens if no one is
        /// subscribed. Any other provider installs directly. A failed lookup or install is reported
        /// as a profile config error.
        /// </summary>
        private void NewInstallReady(string name, bool forceUpdate)
        {
            try
            {
                var updateService = (IDownloadUpdateService)ServicesList.Instance["DownloadUpdates"];
                var updateProvider = updateService[name];

                if (updateProvider is AndroidApkDownloadUpdate)
                {
                    if (OnAndroidApkDownloadRequired != null)
                    {
                        // Don't install the APK directly here, but allow the application  to provide a progress indicator and
                        var apkProvider = (AndroidApkDownloadUpdate)updateProvider;
                        OnAndroidApkDownloadRequired(apkProvider.CurrentVersion, apkProvider.DownloadUrl);
                    }
                }
                else
                    updateProvider.StartInstall();
            }
            catch
            {
                InstallationError(name, string.Format("Can't find {0} download update provider", name));
            }
        }

        /// <summary>
        /// The provider name is not used; only the message reaches OnProfileConfigErrorChanged.
        /// </summary>
        private void InstallationError(string name, string errorMessage)
        {
            if (OnProfileConfigErrorChanged != null)
                OnProfileConfigErrorChanged(errorMessage);
        }

        /// <summary>
        /// OnAndroidConfigUpdated fires before OnProfileConfigChanged. Apps are not reloaded here.
        /// </summary>
        private void InstallCompleted(string name)
        {
            if (OnAndroidConfigUpdated != null)
                OnAndroidConfigUpdated();

            if (OnProfileConfigChanged != null)
                OnProfileConfigChanged();
        }

#endregion

        
        /// <summary>
        /// Passes the app info and URL on unchanged; with no subscriber, the notice is dropped.
        /// </summary>
        private void DataHandler_OnNewTalon3rdPartyAppToDownload(Talon3rdPartyAppVersionInfo appInfo, string downloadUrl)
        {
            if (OnNewTalon3rdPartyAppToDownload != null)
                OnNewTalon3rdPartyAppToDownload(appInfo, downloadUrl);
        }

        private static readonly ILog _log = LogManager.GetLogger(typeof(CurrentProfileService));
    }
}
