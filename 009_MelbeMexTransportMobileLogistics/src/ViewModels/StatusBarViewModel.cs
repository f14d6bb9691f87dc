/*
 * Collects what a status bar shows: driver name, GPS speed, driver points, fatigue break times,
 * ignition, phone and satellite signal, unit settings and the time display mode. It raises
 * property-changed notifications when the services and models behind those values report changes.
 * The constructor resolves the reachability and logistics view models from ServiceContainer.
 * Whenever the logistics state becomes Running or Stopped, or the profile config changes,
 * InitialiseStatusBar unsubscribes from the old objects, re-reads them from Logistics (or clears
 * them all when not Running) and subscribes again. Getters compute on read and fall back to
 * defaults when a source is null, or for some, when reading it throws. A one-shot three-second
 * timer clears transient status text, and a five-second watchdog blanks the speed when GPS
 * locations stop arriving.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Timers;
using Android.Content;
using Android.OS;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    /// <summary>
    /// stuff from status bar
    /// </summary>
    public class StatusBarViewModel : ViewModelBase
    {
        private LoginService _loginService;
        private IReachabilityService _reachabilityService;
        private InterfaceCommsService _mcc;
        private IM16Service _m16;
        private readonly LogisticsViewModel _logisticsViewModel;
        private CurrentProfileService _currentProfile;
        private IGpsService _gps;
        private IDriverPoints _driverPoints;
        private IFatigueModel _fatigueModel;
        private IStatusModel _statusModel;
        private IJobsModel _jobsModel;
        private IPhoneModel _phoneModel;
        /// <summary>
        /// Last speed in whole km/h from a location with a fix, forced to 0 below 6; null with no
        /// fix, no GPS bound, or after the watchdog fires, and GpsSpeed then shows "--".
        /// </summary>
        private int? _gpsSpeed;
        private string _statusText;
        /// <summary>
        /// Created lazily by the first UpdateStatusText call that asks for clearing, then reused;
        /// AutoReset is off, so it fires once per Start.
        /// </summary>
        private System.Timers.Timer _statusTextTimer;
        /// <summary>
        /// Satellite count from the last location with a fix, and 0 without one; SatCount truncates
        /// it to int.
        /// </summary>
        private double _satCount;
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(StatusBarViewModel));
        private TripViewModel _tripViewModel;
        /// <summary>
        /// Created disabled (due time -1) and only ever armed as a one-shot of 5000 ms, on binding
        /// and on each location update.
        /// </summary>
        private System.Threading.Timer _gpsNotReceivedTimer;

        /// <summary>
        /// Copied from the current profile when binding; when the bar is unbound it keeps its last
        /// value.
        /// </summary>
        public Locality Locality { get; private set; }

        public bool Charging { get; set; }

        /// <summary>
        /// Order of preference: the MCC login data's driver name while a user is logged in through
        /// "MccLoginProvider", then the trip view model's status text while a trip state other than
        /// None is active, then "No Driver". While unbound, _loginService is null, so the first
        /// branch is skipped.
        /// </summary>
        public string DriverName
        {
            get
            {
                if (_logisticsViewModel.Logistics != null &&
                    _loginService != null &&
                    _loginService.AnyUserLoggedIn("MccLoginProvider"))
                {
                    var data = _logisticsViewModel.Logistics.Mcc.DataHandler.LoginData;
                    if (data != null)
                        return data.DriverName;
                }

                if (_tripViewModel != null &&
                        _tripViewModel.CurrentTripState != TripViewModel.TripState.None &&
                        _tripViewModel.StatusBarText != null)
                    return _tripViewModel.StatusBarText;

                return "No Driver";
            }
        }

        public string GpsSpeed
        {
            get
            {
                if (_gps != null && _gpsSpeed.HasValue)
                {
                    // Mph rounds half up from km/h: 100 km/h gives 100 / 1.609344 = 62.14, plus
                    // 0.5 is 62.64, truncated to 62.
                    if (Distance == DistanceSpeed.Km)
                        return _gpsSpeed.Value.ToString();
                    else
                        return ((int)((double)_gpsSpeed.Value / 1.609344 + 0.5)).ToString();
                }
                return "--";
            }
        }

        public int? SpeedLimit
        {
            get { return null; }
        }

        public int? DriverPoints
        {
            get
            {
                // A score of -1 is shown as no score, as is a null field, which is the case when
                // the DriverPoints app is disabled in the profile.
                if (_driverPoints != null && _driverPoints.CurrentScore != -1)
                    return _driverPoints.CurrentScore;
                else
                    return null;
            }
        }

        public string StatusText { get { return _statusText; } }


        /// <summary>
        /// Sets the text and always raises StatusText. With clearText, the timer is stopped and
        /// restarted, so the text clears three seconds after the latest such call. Without it, a
        /// pending clear is cancelled and the text stays until the next update. Null or whitespace
        /// text skips the timer handling, so a clear already pending still fires.
        /// </summary>
        public void UpdateStatusText(string statusText, bool clearText = true)
        {
            _statusText = statusText;

            if(!String.IsNullOrWhiteSpace(_statusText))
            {
                if(clearText)
                {
                    if (_statusTextTimer == null)
                    {
                        _statusTextTimer = new System.Timers.Timer(3000); // three seconds
                        _statusTextTimer.Elapsed += _statusTextTimer_Elapsed;
                        _statusTextTimer.AutoReset = false;
                    }
                    else
                    {
                        _statusTextTimer.Stop();
                    }
                    _statusTextTimer.Start();
                }
                else if(_statusTextTimer != null )
                {
                    _statusTextTimer.Stop(); // do not clear text
                }
            }
            OnPropertyChanged("StatusText");
        }


        public bool FatigueEnabled { get { return _fatigueModel != null && _fatigueModel.FatigueEnabled; } }

        public bool FatigueOnBreak { get { return _fatigueModel != null && _fatigueModel.IsOnBreak; } }

        public BreakType FatigueBreakType { get { return _fatigueModel == null ? BreakType.Work : _fatigueModel.FatigueBreakType; } }

        /// <summary>
        /// Formats the fatigue model's BreakFor minutes through GetBreakText; empty when fatigue is
        /// disabled or has no value.
        /// </summary>
        public string BreakFor
        {
            get
            {
                if (FatigueEnabled)
                {
                    if (_fatigueModel.BreakFor.HasValue)
                        return GetBreakText(_fatigueModel.BreakFor.Value);
                }
                return String.Empty;
            }
        }

        public string BreakIn
        {
            get
            {
                if (FatigueEnabled)
                {
                    if (_fatigueModel.BreakDue.HasValue)
                    {
                        // Remaining time is rounded up to whole minutes: 61.2 minutes left becomes
                        // 62 and reads "1 hr 2 mins". A due time at or before now reads "Overdue".
                        if (_fatigueModel.BreakDue > DateTime.Now)
                        {
                            TimeSpan span = (_fatigueModel.BreakDue.Value - DateTime.Now);
                            return
                                string.Format("{0}", GetBreakText((int)Math.Ceiling(span.TotalMinutes)));
                        }
                        else
                            return "Overdue";
                    }
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// Splits minutes into hours and remainder. For example, 150 gives "2 hrs 30 mins", 60
        /// gives "1 hr", 45 gives "45 mins", and 0 gives an empty string. Negative input also
        /// yields an empty string, because hours and minutes are then never above zero.
        /// </summary>
        public static string GetBreakText(int time)
        {
            var hours = (time / 60);
            var mins = (time % 60);
            var hText = string.Empty;
            if(hours > 1 )
            {
                hText = string.Format("{0} hrs", hours);
            }
            else
                if (hours == 1)
                {
                    hText = "1 hr";
                }
            if (mins > 0 && hText.Length > 0)
            {
                hText = string.Format("{0} {1} mins", hText, mins);
            }
            else if(mins > 0)
            {
                hText = string.Format("{0} mins", mins);
            }
            return hText;
        }

        /// <summary>
        /// Shows Disconnected when no status model is bound.
        /// </summary>
        public TriStateStatus Ignition { get { return _statusModel == null ? TriStateStatus.Disconnected : _statusModel.Ignition; } }

        /// <summary>
        /// Reads the login service through Logistics on each call rather than from the cached
        /// _loginService field.
        /// </summary>
        public bool IsDriverLoggedIn
        {
            get
            {
                return _logisticsViewModel.Logistics != null &&
                    _logisticsViewModel.Logistics.LoginService != null &&
                    _logisticsViewModel.Logistics.LoginService.AnyUserLoggedIn("MccLoginProvider");
            }
        }

        public string DeviceID { get; set; }

        /// <summary>
        /// A failure reading the phone model yields 0, including when _phoneModel is null while
        /// unbound.
        /// </summary>
        public int SignalStrength
        {
            get
            {
                try
                {
                    return _phoneModel.SignalStrength;
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// A failure reading the phone model, including a null _phoneModel while unbound, yields
        /// false.
        /// </summary>
        public bool GprsStatus
        {
            get
            {
                try
                {
                    return _phoneModel.GprsStatus;
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool IsCurrentProfileConnected
        {
            get
            {
                try
                {
                    // _reachabilityService is null if the constructor failed to resolve or
                    // subscribe it; the catch turns that into false.
                    return _reachabilityService.IsCurrentProfileConnected;
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool IsSatelliteModemUsed
        {
            get
            {
                try
                {
                    // Both a null _mcc and an exception from the comms service give false.
                    return _mcc != null ? _mcc.IsSatelliteModemUsed : false;
                }
                catch
                {
                    return false;
                }
            }
        }

        public TriStateStatus SatelliteStatus
        {
            get
            {
                // Only a null check guards this and the next getter; unlike the phone getters, an
                // exception from _mcc is not caught.
                return (_mcc == null) ? TriStateStatus.Disconnected : _mcc.SatelliteStatus;
            }
        }

        public int SatelliteSignalStrength
        {
            get
            {
                return (_mcc != null) ? _mcc.SatSignalStrength : 0;
            }
        }

        public int SatCount
        {
            get { return (int)_satCount; }
        }

        /// <summary>
        /// The setting lives in the status model. While unbound, reads return Km and writes are
        /// dropped. The change notification comes from OnDistanceSettingChanged, not from this
        /// setter.
        /// </summary>
        public DistanceSpeed Distance
        {
            get
            {
                if (_statusModel != null)
                    return _statusModel.DistanceSetting;
                return DistanceSpeed.Km; 
            }

            set
            {
                if (_statusModel != null)
                    _statusModel.DistanceSetting = value;
            }
        }

        /// <summary>
        /// Defaults to Dollar while unbound; writes are dropped then, and this setter raises no
        /// notification.
        /// </summary>
        public Currency Currency
        {
            get
            {
                if (_statusModel != null)
                    return _statusModel.CurrencySetting;
                return Currency.Dollar;
            }
            set
            {
                if (_statusModel != null)
                    _statusModel.CurrencySetting = value;
            }
        }


        /// <summary>
        /// Resolves AppSettingsViewModel on every access; each write through the private setter
        /// saves the settings immediately.
        /// </summary>
        public DateAndTimeDisplay TimeDisplay
        {
            get
            {
                return ServiceContainer.Resolve<AppSettingsViewModel>().Settings.TimeDisplay;
            }
            private set
            {
                var settings = ServiceContainer.Resolve<AppSettingsViewModel>();
                settings.Settings.TimeDisplay = value;
                settings.SaveSettings();
            }
        }

        /// <summary>
        /// The reachability handler is called once by hand so the view reads the initial connection
        /// state. Any failure in resolving or subscribing leaves the field null, and
        /// IsCurrentProfileConnected then reports false.
        /// </summary>
        public StatusBarViewModel()
        {
            try
            {
                _reachabilityService = ServiceContainer.Resolve<IReachabilityService>();
                _reachabilityService.CurrentProfileConnectionChanged += ReachabilityService_CurrentProfileConnectionChanged;
                ReachabilityService_CurrentProfileConnectionChanged(_reachabilityService.IsCurrentProfileConnected);
            }
            catch
            {
                _reachabilityService = null;
            }

            // Must exist before InitialiseStatusBar runs, since that method calls Change on it.
            _gpsNotReceivedTimer = new System.Threading.Timer(GpsNotReceived, null, -1, -1);

            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;
            // If logistics is already running, bind now; otherwise binding waits for the next
            // state change.
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _log.Debug("initialise status bar");
                InitialiseStatusBar();
            }
        }

        /// <summary>
        /// This cycles through date and time, then time only, then date only, and back. Each step
        /// saves the settings. Any other value (the stored default) shows date and time, so it goes to time only.
        /// </summary>
        public void GoToNextTimeDisplay()
        {
            switch(TimeDisplay)
            {
                default:
                case DateAndTimeDisplay.DateAndTime:
                    TimeDisplay = DateAndTimeDisplay.TimeOnly;
                    break;
                case DateAndTimeDisplay.TimeOnly:
                    TimeDisplay = DateAndTimeDisplay.DateOnly;
                    break;
                case DateAndTimeDisplay.DateOnly:
                    TimeDisplay = DateAndTimeDisplay.DateAndTime;
                    break;
            }
        }

        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            _log.DebugFormat("prop changed event {0}", args.PropertyName);
            // Only changes to CurrentLogisticsState matter. Running binds to the new objects, and
            // Stopped clears every field, because InitialiseStatusBar nulls them when the state is
            // not Running. Other states leave the current subscriptions in place.
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
                {
                    _log.Debug("initialise status bar");
                    InitialiseStatusBar();
                }
                else
                    if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Stopped)
                    {
                        _log.Debug("initialise status bar");
                        InitialiseStatusBar();
                    }
            }
        }

        /// <summary>
        /// if the logistics objects change, we need to subscribe to the events we require from the new ones... and unsubscribe to the old ones
        /// </summary>
        private void InitialiseStatusBar()
        {
            // unsubscribe
            if (_currentProfile != null)
            {
                // Handlers come off the old objects before the fields are reassigned. Otherwise an
                // object returned again on rebind would get a second subscription and raise each
                // notification twice.
                _currentProfile.OnProfileConfigChanged -= _currentProfile_OnProfileConfigChanged;
            }
            if (_loginService != null)
            {
                _loginService.OnLoginStatusChanged -= LoginChanged;
            }
            if (_gps != null)
            {
                _gps.LocationChanged -= GpsLocationUpdated;
                // Disarms the watchdog and drops the stale speed while the GPS source may be
                // replaced.
                _gpsNotReceivedTimer.Change(-1, -1);
                _gpsSpeed = null;
            }
            if (_m16 != null)
            {
                _m16.OnSatellilteStateChange -= M16_OnSatellilteStateChange;
            }
            if (_driverPoints != null)
            {
                _driverPoints.OnDriverPointsChanged -= DriverPointsChanged;
            }
            if (_statusModel != null)
            {
                _statusModel.OnIgnitionChanged -= IgnitionChanged;
                _statusModel.OnDistanceSettingChanged -= StatusModel_OnDistanceSettingChanged;
            }
            if (_jobsModel != null)
            {
                _jobsModel.OnDriverMessagesUpdated -= JobsModel_OnDriverMessagesUpdated;
                _jobsModel.OnDriverMessageReadChanged -= JobsModel_OnDriverMessageReadChanged;
                _jobsModel.OnJobReadChanged -= JobsModel_OnJobReadChanged;
                _jobsModel.OnJobsChanged -= JobsModel_OnJobsChanged;
                _jobsModel.OnJobStatusChanged -= JobsModel_OnJobStatusChanged;
            }
            if (_phoneModel != null)
            {
                _phoneModel.OnSignalStrengthChanged -= PhoneModel_OnSignalStrengthChanged;
                _phoneModel.OnGprsActiveChanged -= PhoneModel_OnGprsActiveChanged;
            }
            if (_fatigueModel != null)
            {
                _fatigueModel.OnNextBreakStatusTextChanged -= FatigueNextBreakTextChanged;
            }
            if (_mcc != null)
            {
                _mcc.SatDataChanged -= Mcc_SatDataChanged;
            }


            // now resubscribe
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                // In the Running state, Logistics and its CurrentProfile are dereferenced without
                // null checks.
                _currentProfile = _logisticsViewModel.Logistics.CurrentProfile;
                _loginService = _logisticsViewModel.Logistics.LoginService;
                _gps = _logisticsViewModel.Logistics.Gps;
                _mcc = _logisticsViewModel.Logistics.Mcc;
                _m16 = _logisticsViewModel.Logistics.M16;
                // Driver points and fatigue are assigned only when their app is enabled in the
                // profile. If an app has been disabled, the field is cleared, so the old object from
                // the last bind is neither kept nor resubscribed.
                if (_logisticsViewModel.Logistics.CurrentProfile.IsAppEnabled(AppNames.DriverPoints))
                {
                    _driverPoints = _logisticsViewModel.Logistics.DriverPoints;
                }
                else
                {
                    _driverPoints = null;
                }
                if (_logisticsViewModel.Logistics.CurrentProfile.IsAppEnabled(AppNames.Break))
                {
                    _fatigueModel = _logisticsViewModel.Logistics.FatigueModel;
                }
                else
                {
                    _fatigueModel = null;
                }
                _statusModel = _logisticsViewModel.Logistics.StatusModel;
                _jobsModel = _logisticsViewModel.Logistics.JobsModel;
                _phoneModel = _logisticsViewModel.Logistics.PhoneModel;
            }
            else
            {
                // With every source null, getters return their defaults and no events reach this
                // class except from reachability, the logistics view model and the trip view
                // model.
                _currentProfile = null;
                _loginService = null;
                _gps = null;
                _mcc = null;
                _m16 = null;
                _driverPoints = null;
                _fatigueModel = null;
                _statusModel = null;
                _jobsModel = null;
                _phoneModel = null;
            }

            if (_currentProfile != null)
            {
                _currentProfile.OnProfileConfigChanged += _currentProfile_OnProfileConfigChanged;
                Locality = _currentProfile.Locality;

            }
            if (_loginService != null)
            {
                _loginService.OnLoginStatusChanged += LoginChanged;
            }
            if (_gps != null)
            {
                _gps.LocationChanged += GpsLocationUpdated;
                // If no location arrives within five seconds of binding, GpsNotReceived blanks the
                // speed.
                _gpsNotReceivedTimer.Change(5000, -1);
            }
            if (_m16 != null)
            {
                _m16.OnSatellilteStateChange += M16_OnSatellilteStateChange;
            }
            if (_driverPoints != null)
            {
                _driverPoints.OnDriverPointsChanged += DriverPointsChanged;
            }
            if (_statusModel != null)
            {
                _statusModel.OnIgnitionChanged += IgnitionChanged;
                _statusModel.OnDistanceSettingChanged += StatusModel_OnDistanceSettingChanged;
            }
            if (_fatigueModel != null)
            {
                _fatigueModel.OnNextBreakStatusTextChanged += FatigueNextBreakTextChanged;
            }
            if (_jobsModel != null)
            {
                _jobsModel.OnDriverMessagesUpdated += JobsModel_OnDriverMessagesUpdated;
                _jobsModel.OnDriverMessageReadChanged += JobsModel_OnDriverMessageReadChanged;
                _jobsModel.OnJobReadChanged += JobsModel_OnJobReadChanged;
                _jobsModel.OnJobsChanged += JobsModel_OnJobsChanged;
                _jobsModel.OnJobStatusChanged += JobsModel_OnJobStatusChanged;
            }
            if (_phoneModel != null)
            {
                _phoneModel.OnSignalStrengthChanged += PhoneModel_OnSignalStrengthChanged;
                _phoneModel.OnGprsActiveChanged += PhoneModel_OnGprsActiveChanged;
            }
            if (_mcc != null)
            {
                _mcc.SatDataChanged += Mcc_SatDataChanged;
            }

            // The trip view model is resolved and subscribed to once and kept across rebinds,
            // unlike the logistics objects.
            if (_tripViewModel == null)
            {
                _tripViewModel = ServiceContainer.Resolve<TripViewModel>();
                _tripViewModel.PropertyChanged += TripViewModel_PropertyChanged;
            }

            // Raised after every rebind; the name is not one of this class's properties.
            OnPropertyChanged("InitiliseStatusBar");
        }

        /// <summary>
        /// Each handler from here on ignores its arguments and raises a single name for the view to
        /// reread.
        /// </summary>
        private void JobsModel_OnJobStatusChanged(IJobsModel jobsModel, int dispatchId)
        {
            OnPropertyChanged("JobStatus");
        }

        private void JobsModel_OnJobsChanged(IJobsModel jobsModel, int dispatchId)
        {
            OnPropertyChanged("JobsCount");
        }

        /// <summary>
        /// Raises "CurrentCommsState" for any satellite state change; the status data is not
        /// stored.
        /// </summary>
        private void M16_OnSatellilteStateChange(SatelliteStatusData Status)
        {
            OnPropertyChanged("CurrentCommsState");
        }

        private void ReachabilityService_CurrentProfileConnectionChanged(bool isConnected)
        {
            OnPropertyChanged("IsCurrentProfileConnected");
        }

        private void PhoneModel_OnSignalStrengthChanged(IPhoneModel phoneModel)
        {
            OnPropertyChanged("SignalStrength");
        }

        private void PhoneModel_OnGprsActiveChanged(IPhoneModel phoneModel)
        {
            OnPropertyChanged("GprsActive");
        }

        private void JobsModel_OnDriverMessageReadChanged(IJobsModel jobModel)
        {
            OnPropertyChanged("DriverMessages");
        }

        private void JobsModel_OnJobReadChanged(IJobsModel jobsModel, int dispatchId)
        {
            OnPropertyChanged("JobRead");
        }

        private void JobsModel_OnDriverMessagesUpdated(IJobsModel jobModel)
        {
            OnPropertyChanged("DriverMessages");
        }

        private void LoginChanged(string providerName, LoginResult result)
        {
            OnPropertyChanged("DriverName");
        }

        /// <summary>
        /// The watchdog restarts on every location, with or without a fix, so only a total silence
        /// of five seconds blanks the speed.
        /// </summary>
        private void GpsLocationUpdated(GpsLocation location)
        {
            _gpsNotReceivedTimer.Change(5000, -1);

            if(location.Fix)
            {
                    // The cast truncates, so 6.9 km/h becomes 6 and is kept, while 5.9 becomes 5
                    // and is then forced to 0.
                    int speed = (int)location.SpeedAsKmh;
                    // stop it bouncing just above zero
                    if (speed < 6)
                        speed = 0;
                    // Comparing with the nullable field is true when it is null, so the first fix
                    // after a blank always notifies; equal speeds raise nothing.
                    if (speed != _gpsSpeed)
                    {
                        _gpsSpeed = speed;
                        OnPropertyChanged("GpsSpeed");
                    }
                    if (_satCount != location.SatelliteCount)
                    {
                        _satCount = location.SatelliteCount;
                        OnPropertyChanged("SatCount");
                    }
            }
            else
            {
                // Losing the fix blanks the speed and zeroes the satellite count, notifying only
                // for values that actually change.
                if (_gpsSpeed != null)
                {
                    _gpsSpeed = null;
                    OnPropertyChanged("GpsSpeed");
                }
                if (_satCount != 0)
                {
                    _satCount = 0;
                    OnPropertyChanged("SatCount");
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread three seconds after the last restart and clears whatever text is
        /// current at that moment.
        /// </summary>
        private void _statusTextTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _statusText = null;
            OnPropertyChanged("StatusText");
        }

        private void DriverPointsChanged(IDriverPoints driverPoints)
        {
            OnPropertyChanged("DriverPoints");
        }

        /// <summary>
        /// Raises "Fatigue" only while a fatigue model is bound and enabled; the text and flags are
        /// not used.
        /// </summary>
        private void FatigueNextBreakTextChanged(string text, bool overDue, bool outOfCoverage)
        {
            // instead of doing a seperate property for each thing we should send
            // the model and work out which properties it changed
            if (_fatigueModel != null && _fatigueModel.FatigueEnabled)
            {
                OnPropertyChanged("Fatigue");
            }
        }

        private void IgnitionChanged(TriStateStatus igniton)
        {
            OnPropertyChanged("Ignition");
        }

        /// <summary>
        /// A profile config change triggers a full rebind, so enabling or disabling the
        /// DriverPoints or Break apps takes effect and Locality is refreshed.
        /// </summary>
        void _currentProfile_OnProfileConfigChanged()
        {
            InitialiseStatusBar();
        }

        private void Mcc_SatDataChanged()
        {
            OnPropertyChanged("SatData");
        }

        private void StatusModel_OnDistanceSettingChanged(DistanceSpeed setting)
        {
            OnPropertyChanged("DistanceSetting");
        }

        /// <summary>
        /// Any trip property change re-raises DriverName, since the name can come from the trip's
        /// status bar text.
        /// </summary>
        void TripViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("DriverName");
        }

        /// <summary>
        /// Runs on a thread-pool thread once the watchdog expires. It raises GpsSpeed even if the
        /// speed was already null, and GpsSpeed then reads "--".
        /// </summary>
        void GpsNotReceived(object state)
        {
            _gpsSpeed = null;
            OnPropertyChanged("GpsSpeed");
        }
    }
}
