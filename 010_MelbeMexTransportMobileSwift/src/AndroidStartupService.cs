/*
 * Runs a long-lived Android service that owns the logistics engine for the selected profile and
 * turns the engine's events into status-bar notifications and spoken alerts. The constructor
 * resolves the shared view models and subscribes to speech requests and profile changes. OnCreate
 * loads the profiles and reselects the stored one, and that selection's PropertyChanged event
 * stops and restarts the engine. OnStartCommand arms a repeating wake-up alarm and creates the
 * text-to-speech engine. Settings are read from shared preferences once and then cached in the
 * settings view model. While the engine reports tracking, the service stays in the foreground with
 * a persistent notification.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Speech.Tts;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.BroadcastReceivers;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Notification = Android.App.Notification;

namespace MelbeMex.Transport.Mobile.Swift
{
    [Service]
    public class AndroidStartupService : Service, TextToSpeech.IOnInitListener
    {
        protected IProfilesViewModel _profilesViewModel;
        protected LogisticsViewModel _logisticsViewModel;
        private AlertViewModel _alertViewModel;
        /// <summary>
        /// Null whenever no engine is running. StartLogisticsService assigns a new engine, and
        /// StopLogisticsService unloads it and clears the field.
        /// </summary>
        private AndroidLogisticsService _logistics;
        private LocationHandler _locationHandler;
        private IBinder _binder;
        /// <summary>
        /// Last tracking state the engine reported. StopLogisticsService uses it to decide whether
        /// the service has to leave the foreground.
        /// </summary>
        private bool _isTracking;
        private AppSettingsViewModel _appSettingsViewModel;
        private TextToSpeech _tts;

        ILog _log = LogManager.GetLogger(typeof(AndroidStartupService));

        public AndroidStartupService()
        {
            _log.Debug("AndroidStartupService contructor");

            // Registers the shared services, so the Resolve calls below can find them.
            ServiceRegistrar.Startup();

            _profilesViewModel = ServiceContainer.Resolve<IProfilesViewModel>();
            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _alertViewModel = ServiceContainer.Resolve<AlertViewModel>();
            _alertViewModel.OnPlaySpeech += PlaySpeech;
            _alertViewModel.OnForcePlaySpeech += ForcePlaySpeech;
            _appSettingsViewModel = ServiceContainer.Resolve<AppSettingsViewModel>();

            _profilesViewModel.PropertyChanged += ProfilesViewModelOnPropertyChanged;
        }

        protected void InitialiseService()
        {
            _log.Info("InitialiseService");

            if (_locationHandler == null)
            {
                _locationHandler = new LocationHandler();
            }

            // Reading Settings here also triggers the one-time load from shared preferences.
            var profileId = Settings.SelectedProfile;
            // Runs after the async load. Assigning SelectedProfile raises PropertyChanged, which
            // starts the engine. If no profile matches the saved id (for example the default -1),
            // nothing is selected and no engine starts.
            _profilesViewModel.LoadProfilesAsync().ContinueWith(t =>
                {
                    foreach (var profile in _profilesViewModel.Profiles)
                    {
                        if (profile.Id == profileId)
                        {
                            _profilesViewModel.SelectedProfile = profile;
                        }
                    }
                });
        }

        private AppSettings Settings
        {
            get
            {
                // Preferences are read only while the view model reports it is not initialised;
                // after that, the cached Settings object is returned.
                if (!_appSettingsViewModel.Initialised)
                {
                    // The default text size comes from the longer screen side, so it is the same
                    // in portrait and landscape.
                    int max = Resources.DisplayMetrics.WidthPixels > Resources.DisplayMetrics.HeightPixels ? Resources.DisplayMetrics.WidthPixels : Resources.DisplayMetrics.HeightPixels;

                    var checkGpsPrefs = GetSharedPreferences("CheckGps", FileCreationMode.Private);
                    var notificationPrefs = GetSharedPreferences("Notifications", FileCreationMode.Private);
                    var updatePrefs = GetSharedPreferences("UpdateCheck", FileCreationMode.Private);
                    var profilePrefs = GetSharedPreferences("SelectedProfile", FileCreationMode.Private);


                    float textSize = Utility.GetPercent(max, 3);

                    // Each Get call falls back to the given default when the key has never been
                    // saved. KioskModeEnabled and AlertSound are fixed and are not read from
                    // preferences.
                    var settings = new AppSettings
                    {
                        CheckGpsComplete = checkGpsPrefs.GetBoolean("CheckComplete", false),
                        CurrentTextSize = notificationPrefs.GetFloat("TextSize", textSize),
                        JobSound = notificationPrefs.GetBoolean("JobSound", true),
                        LastUpdateCheckTimeTicks = updatePrefs.GetLong("LastUpdateCheckTime", 0),
                        MessageSound = notificationPrefs.GetBoolean("MessageSound", true),
                        SelectedProfile = profilePrefs.GetInt("Profile", -1),
                        ShowJobNotifications = notificationPrefs.GetBoolean("ShowJob", true),
                        ShowMessageNotifications = notificationPrefs.GetBoolean("ShowMessage", true),
                        UseLightTheme = notificationPrefs.GetBoolean("UseLightTheme", false),
                        KioskModeEnabled = false,
                        AlertSound = true,
                    };

                    _appSettingsViewModel.InitialiseSettings(settings);
                }
                return _appSettingsViewModel.Settings;
            }
        }

        private void ProfilesViewModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "SelectedProfile")
            {
                _log.InfoFormat("ProfilesViewModelOnPropertyChanged {0}", _profilesViewModel.SelectedProfile != null ? _profilesViewModel.SelectedProfile.Title : null);

                // The old engine is stopped and unhooked before a new one is built, so two engines
                // never raise notifications at once. Clearing the selection leaves the engine
                // stopped and saves -1 as the selected profile.
                Task.Factory.StartNew(() => { StopLogisticsService(); }).ContinueWith(resultTask =>
                {
                    int savedProfileId = -1;
                    if (_profilesViewModel.SelectedProfile != null)
                    {
                        savedProfileId = _profilesViewModel.SelectedProfile.Id;
                        StartLogisticsService();
                    }
                    Settings.SelectedProfile = savedProfileId;

                    _appSettingsViewModel.SaveSettings();
                });
            }
            else if (propertyChangedEventArgs.PropertyName == "SelectedProfileRegistered")
            {
                // Registration supplies the comms details. With no engine yet, a full start uses
                // them. Otherwise the running engine reinitialises its comms with the newly
                // registered unit.
                if (_logistics == null)
                {
                    StartLogisticsService();
                }
                else
                {
                    Profile savedProfile = _profilesViewModel.SelectedProfile;

                    _log.InfoFormat("StartLogistics - initailiase comms unit {0}, {1}, {4} on mcc {2}:{3}",
                                    savedProfile.FleetId, savedProfile.UnitId, savedProfile.MccAddress,
                                    savedProfile.MccPort, savedProfile.UnitSerialNumber);

                    _logistics.StatusModel.SerialNumber = savedProfile.UnitSerialNumber;
                    _logistics.InitialiseComms(savedProfile.FleetId, savedProfile.UnitId, savedProfile.MccAddress, savedProfile.MccPort, savedProfile.UnitSerialNumber);
                }
            }
        }

        public override void OnCreate()
        {
            // Marks the service as Started. OnStartCommand compares against Starting to decide
            // whether to arm the alarm.
            _logisticsViewModel.StartupServiceState = LogisticsViewModel.LogisticsStates.Started;
            _log.Debug("AndroidStartupService OnCreate");
            base.OnCreate();
            
            InitialiseService();
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            _log.Debug("AndroidStartupService OnStartCommand");
            // The alarm is armed only when the state is not already Starting. Example: OnCreate
            // sets Started, so the first start command arms the alarm and sets Starting. A second
            // start command sees Starting and skips re-arming.
            if (_logisticsViewModel.StartupServiceState != LogisticsViewModel.LogisticsStates.Starting)
            {
                _log.Info("Setting alarm");
                var alarmIntent = new Intent(this, typeof (AlarmReceiver));
                var pending = PendingIntent.GetBroadcast(this, 0, alarmIntent, 0);
                var alarmManager = (AlarmManager) GetSystemService(AlarmService);
                // Inexact, elapsed-time wake-up alarm that first fires after about fifteen minutes
                // and repeats at roughly that interval, even while the device sleeps.
                alarmManager.SetInexactRepeating(AlarmType.ElapsedRealtimeWakeup, AlarmManager.IntervalFifteenMinutes,
                                                  AlarmManager.IntervalFifteenMinutes, pending);
            }
           _logisticsViewModel.StartupServiceState = LogisticsViewModel.LogisticsStates.Starting;

            // Created once. OnInit runs later, when the engine is ready, and sets the language.
            if (_tts == null)
            {
                _tts = new TextToSpeech(ApplicationContext, this);
            }

            // Sticky asks the system to recreate the service if it is killed.
            return StartCommandResult.Sticky;
        }

        public override IBinder OnBind(Intent intent)
        {
            return _binder;
        }

        public override void OnDestroy()
        {
            _logisticsViewModel.StartupServiceState = LogisticsViewModel.LogisticsStates.Stopped;

            // Reverses the constructor's subscriptions before the engine is stopped, so late
            // events no longer reach this instance.
            _alertViewModel.OnPlaySpeech -= PlaySpeech;
            _alertViewModel.OnForcePlaySpeech -= ForcePlaySpeech;
            _profilesViewModel.PropertyChanged -= ProfilesViewModelOnPropertyChanged;

            StopLogisticsService();

            if (_tts != null)
            {
                // Stop halts any current utterance, and Shutdown releases the engine's resources.
                _tts.Stop();
                _tts.Shutdown();
            }

            base.OnDestroy();
        }
        
        public class ProfileBinder : Binder
        {
            private IProfileService _service;

            public ProfileBinder(IProfileService service)
            {
                _service = service;
            }

            public IProfileService Service
            {
                get { return _service; }
            }
        }

        // Service Handling Code
        public void StartLogisticsService()
        {
            try
            {
                // Builds a fresh engine from the TransportShell raw resource and the shared
                // location handler.
                _logistics = new AndroidLogisticsService(this, Resource.Raw.TransportShell, _locationHandler);

                Profile savedProfile = _profilesViewModel.SelectedProfile;
                // Only a registered profile, one with a serial number, gets comms now. An
                // unregistered one waits for SelectedProfileRegistered.
                if (!string.IsNullOrEmpty(savedProfile.UnitSerialNumber))
                {
                    _log.InfoFormat("StartLogistics - initailiase comms unit {0}, {1}, {4} on mcc {2}:{3}",
                                    savedProfile.FleetId, savedProfile.UnitId, savedProfile.MccAddress,
                                    savedProfile.MccPort, savedProfile.UnitSerialNumber);
                    _logistics.InitialiseComms(savedProfile.FleetId, savedProfile.UnitId, savedProfile.MccAddress,
                                               savedProfile.MccPort, savedProfile.UnitSerialNumber);
                }
                else
                {
                    _log.Info("StartLogistics - not registered - not initialising comms");
                }
                _logistics.AlertModel.OnAlertAdded += AlertModel_OnAlertAdded;
                _logistics.JobsModel.OnJobReadChanged += JobRead;
                _logistics.JobsModel.OnDriverMessageReadChanged += MessageRead;
                _logistics.StatusModel.SerialNumber = savedProfile.UnitSerialNumber;

                string versionName = ApplicationContext.PackageManager.GetPackageInfo(ApplicationContext.PackageName, 0).VersionName;
                // Drops anything after the first space. Example: "2.5 beta" becomes "2.5", giving
                // BuildMajor 2 and BuildMinor 5. A single-part version such as "3" makes the
                // Version constructor throw, and that exception is logged by the catch below.
                int i = versionName.IndexOf(' ');
                if (i >= 0)
                {
                    versionName = versionName.Substring(0, i);
                }
                var v = new Version(versionName);
                _logistics.StatusModel.BuildMajor = v.Major;
                _logistics.StatusModel.BuildMinor = v.Minor;

                _logistics.Tracking.OnCurrentlyTrackingChanged += TrackingChanged;
                // Applies the current tracking state at once, because the event only reports later
                // changes.
                TrackingChanged(_logistics.Tracking.CurrentlyTracking);
            }
            catch (Exception ex)
            {
                // Failures are logged, not rethrown, so the engine may be left partly set up.
                _log.Error(ex);
            }
        }

        public void StopLogisticsService()
        {
            try
            {
                // Leaves the foreground only if the tracking notification put the service there.
                if (_isTracking)
                {
                    StopForeground(true);
                }
                var notificationManager = (NotificationManager) GetSystemService(NotificationService);
                // Clears every notification from this app, including pending job and message
                // alerts.
                notificationManager.CancelAll();

                if (_logistics != null)
                {
                    _logistics.AlertModel.OnAlertAdded -= AlertModel_OnAlertAdded;
                    _logistics.JobsModel.OnJobReadChanged -= JobRead;
                    _logistics.JobsModel.OnDriverMessageReadChanged -= MessageRead;

                    // Unloads the engine's services before dropping the reference. The next start
                    // builds a new engine.
                    _logistics.UnLoadServices();
                    _logistics = null;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        private void AlertModel_OnAlertAdded(Alert alert)
        {
            // Only new messages and new jobs produce notifications, and each has its own show and
            // sound preference. Other alert types are ignored here.
            switch (alert.AlertType)
            {
                case Alert.AlertTypes.NewDriverMessage:
                    if (Settings.ShowMessageNotifications)
                    {
                        NewNotification(alert, Settings.MessageSound);
                    }
                    break;
                case Alert.AlertTypes.NewJob:
                    if (Settings.ShowJobNotifications)
                    {
                        NewNotification(alert, Settings.JobSound);
                    }
                    break;
            }
        }

        private void NewNotification(Alert alert, bool playSound)
        {
            // Instantiate the builder and set notification elements:
            var intent = new Intent(this, typeof(NotificationActivity));
            // Opens the activity in a fresh task and clears any existing one.
            intent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);
            // Intents that differ only in extras count as equal to PendingIntent. Setting the
            // alert type as the action keeps each type's PendingIntent separate. With
            // UpdateCurrent, a later alert of the same type replaces the extras.
            intent.SetAction(alert.AlertType.ToString());
            intent.PutExtra("AlertId", alert.Id);
            // Extra data is forwarded only when it is a boxed int.
            if (alert.AlertData != null && alert.AlertData is int)
            {
                intent.PutExtra("AlertDataInt", (int)alert.AlertData);
            }

            PendingIntent pendingIntent =
                    PendingIntent.GetActivity(this, 0, intent,
                    PendingIntentFlags.UpdateCurrent);

            var builder =
                    new Notification.Builder(this)
                    .SetContentTitle(alert.NotificationTitle)
                    .SetContentText(alert.NotificationContent)
                    .SetSmallIcon(Resource.Drawable.Icon)
                    .SetNumber(alert.NotificationCount)
                    .SetAutoCancel(true)
                    .SetContentIntent(pendingIntent);

            // Build the notification:
            if (playSound)
            {
                builder = builder.SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification));
            }
            var notification = builder.Build();

            // Get the notification manager:
            var notificationManager =
                    GetSystemService(NotificationService) as NotificationManager;

            // Publish the notification:
            notificationManager.Notify((int)alert.AlertType, notification);
            // The notification id is the alert type's integer value, so each type shows at most
            // one notification and a newer alert replaces the older one.
            alert.OnAlertFinished += Alert_OnAlertFinished;
        }

        private void Alert_OnAlertFinished(Alert alert)
        {
            // Unsubscribes first, so this handler runs at most once per alert.
            alert.OnAlertFinished -= Alert_OnAlertFinished;
            var notificationManager = GetSystemService(NotificationService) as NotificationManager;
            // Cancels by type id, which removes whichever notification of that type is currently
            // showing.
            notificationManager.Cancel((int)alert.AlertType);
        }

        private void TrackingChanged(bool currentlyTracking)
        {
            // Stored so StopLogisticsService knows whether to call StopForeground.
            _isTracking = currentlyTracking;

            if (_isTracking)
            {
                // Instantiate the builder and set notification elements:
                var intent = new Intent(this, typeof(MainActivity));
                    intent.AddFlags(ActivityFlags.NewTask);
                PendingIntent pendingIntent =
                        PendingIntent.GetActivity(this, 0, intent,
                        PendingIntentFlags.UpdateCurrent);

                var notification =
                        new Notification.Builder(this)
                        .SetContentTitle("Swift Tracking")
                        .SetContentText("Swift is currently Tracking")
                        .SetContentIntent(pendingIntent)
                        .SetSmallIcon(Resource.Drawable.tracking)
                        .Build();

                // NoClear stops the user from swiping the tracking notification away while
                // tracking lasts.
                notification.Flags |= NotificationFlags.NoClear;

                // Id 100 identifies the tracking notification. Running in the foreground makes the
                // system much less likely to kill the service while tracking.
                StartForeground(100, notification);
            }
            else
            {
                // True also removes the tracking notification.
                StopForeground(true);
            }
        }

        private void JobRead(IJobsModel jobsModel, int dispatchId)
        {
            // The job notification is cleared only once no unread jobs remain. Reading one of
            // several jobs leaves it visible.
            if (!jobsModel.UnreadJobs)
            {
                var notificationManager = GetSystemService(NotificationService) as NotificationManager;
                notificationManager.Cancel((int)Alert.AlertTypes.NewJob);
            }
        }

        private void MessageRead(IJobsModel jobModel)
        {
            // Same rule as JobRead, applied to unread driver messages.
            if (!jobModel.UnreadMessages)
            {
                var notificationManager = GetSystemService(NotificationService) as NotificationManager;
                notificationManager.Cancel((int)Alert.AlertTypes.NewDriverMessage);
            }
        }

        #region Audo Playback

        public void OnInit([GeneratedEnumAttribute] OperationResult status)
        {
            // The language is set only on successful initialisation. On failure the engine keeps
            // its default.
            if (status == OperationResult.Success)
            {
                if (_tts != null)
                {
                    _tts.SetLanguage(Java.Util.Locale.English);
                }
            }
        }

        public void PlaySpeech(string speech, bool stopExisting = true)
        {
            // Does nothing until OnStartCommand has created the engine, and speech errors are
            // logged rather than passed to the caller.
            if (_tts != null)
            {
                try
                {
                    PlaySpeechUsingTTS(speech, stopExisting);
                }
                catch (Exception ex)
                {
                    _log.Error(string.Format("PlaySpeech {0}, {1} {2}", stopExisting, speech, ex.Message), ex);
                }
            }
        }

        private void ForcePlaySpeech(string speech, bool stopExisting = true)
        {
            // No guard or catch here, so errors, including an engine that was never created, reach
            // the view model that raised the event.
            PlaySpeechUsingTTS(speech, stopExisting);
        }

        private void PlaySpeechUsingTTS(string speech, bool stopExisting = true)
        {
            // When stopExisting is true, current speech is cut off and the queue is flushed.
            // Otherwise the text is queued after whatever is already playing.
            if (stopExisting)
            {
                if (_tts.IsSpeaking)
                {
                    _tts.Stop();
                }
            }

            // API level 21 added the Speak overload that takes a Bundle and an utterance id. Older
            // devices use the HashMap overload.
            if ((int)Build.VERSION.SdkInt >= 21)
            {
                _tts.Speak(speech, stopExisting ? QueueMode.Flush : QueueMode.Add, null, null);
            }
            else
            {
                _tts.Speak(speech, stopExisting ? QueueMode.Flush : QueueMode.Add, null);
            }
        }

        #endregion
    }
}
