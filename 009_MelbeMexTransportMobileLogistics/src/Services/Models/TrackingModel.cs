/*
 * Sends periodic status reports to the MCC while tracking is on, using a shorter interval when a
 * user is logged in through MccLoginProvider and a longer one when not. Reporting happens in two
 * steps: the STATUS_REPORT timer only sets _sendStatusReport and re-arms itself, and the next GPS
 * fix then builds a tracking segment and a GPS segment and sends them. Run must be called after
 * Initialise. It wires up the profile, GPS, timer, comms and login services, loads the saved flags
 * and settings from the database, and picks the starting rate and tracking state. Login changes,
 * profile overrides and the TrackWhenLoggedOut setter all switch tracking on or off through
 * UpdateCurrentlyTracking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using log4net;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Listener;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    /// <summary>
    /// Tracking Model
    /// </summary>
    public class TrackingModel : BaseModel, IRunnable
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(TrackingModel));
        public delegate void TrackingUpdateRateChanged(int updateRate);
        public delegate void CurrentlyTrackingChanged(bool currentlyTracking);
        /// <summary>
        /// Raised from OnLoginStatusChanged only when the rate actually changes; the value is in
        /// milliseconds.
        /// </summary>
        public event TrackingUpdateRateChanged TrackingRateChanged;
        /// <summary>
        /// Raised on every UpdateCurrentlyTracking call, including calls that leave the state
        /// unchanged.
        /// </summary>
        public event CurrentlyTrackingChanged OnCurrentlyTrackingChanged;

        private static readonly string STATUS_REPORT = "STATUS_REPORT";

        #region Fields

        /// <summary>
        /// Both timers are in milliseconds. Initialise sets defaults of 300000 and 120000, and
        /// ProfileUpdated may replace the login timer and raise the logout one.
        /// </summary>
        private int _logoutStatusReportTimer;
        private int _loginStatusReportTimer;

        private TrackingMccInterface _mccInterface;

        private List<TrackingFlagData> _flags;

        /// <summary>
        /// Set when the STATUS_REPORT timer fires and cleared by SendStatusReport, so at most one
        /// report goes out per timer period however many fixes arrive.
        /// </summary>
        private bool _sendStatusReport;

        private GpsLocation _lastGps;

        /// <summary>
        /// Highest speed in knots seen since the last report. CreateGpsSegment sends it and then
        /// resets it to 0.
        /// </summary>
        private float _maxSpeedKnots;

        /// <summary>
        /// The interval in milliseconds used the next time the STATUS_REPORT timer is armed. It
        /// always holds one of the two timer values above.
        /// </summary>
        private int _updateRate;

        private bool _trackWhenLoggedOut;

        private bool _canUserChangeTrackWhenLoggedOut;

        private bool _currentlyTracking;

        /// <summary>
        /// Persisted per-profile copy of TrackWhenLoggedOut. It stays null until
        /// LoadTrackingModelData runs.
        /// </summary>
        private TrackingModelData _trackingModelData;

        private IGpsService _gps;
        #endregion

        #region Properties
        public int UpdateRate
        {
            get { return _updateRate; }
        }

        public bool TrackWhenLoggedOut
        {
            get { return _trackWhenLoggedOut; }
            // Stores the choice for the current profile, loading that profile's record first if
            // Run did not. Tracking changes at once only when no MCC user is logged in. While
            // someone is logged in, tracking stays on and the new value takes effect at the next
            // logout.
            set
            {
                if (_trackingModelData == null)
                {
                    LoadTrackingModelData(((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId);
                }
                _trackWhenLoggedOut = value;
                _trackingModelData.TrackWhenLoggedOut = value;
                SaveTrackingModelData();
                var loginModel = ServicesList.Instance["LoginService"] as LoginService;

                var users = loginModel.UsersLoggedIn("MccLoginProvider");

                if (users.Length == 0)
                {
                    // UpdateCurrentlyTracking is called only on a real mismatch, so setting the
                    // same value neither re-arms nor clears the timer nor raises the event.
                    if ((_currentlyTracking && !_trackWhenLoggedOut) || ((!_currentlyTracking && _trackWhenLoggedOut)))
                    {
                        UpdateCurrentlyTracking(_trackWhenLoggedOut);
                    }
                }

            }
        }

        public bool CanUserChangeTrackWhenLoggedOut
        {
            get { return _canUserChangeTrackWhenLoggedOut; }
        }

        public bool CurrentlyTracking
        {
            get { return _currentlyTracking; }
        }
        #endregion

        public TrackingModel()
        {
            _flags = new List<TrackingFlagData>();
        }

        public override void Initialise(string name, IConfigSection configSection)
        {
            base.Initialise(name, configSection);

            // These configured values may be overridden by ProfileUpdated, which Run calls, so
            // Initialise must run first.
            _logoutStatusReportTimer = configSection["LogoutStatusReportTimer", 5 * 60 * 1000];

            _loginStatusReportTimer = configSection["LoginStatusReportTimer", 2 * 60 * 1000];
        }

        public void Run()
        {
            CurrentProfileService cps = (CurrentProfileService) ServicesList.Instance["CurrentProfile"];

            cps.OnProfileConfigChanged += ProfileUpdated;

            // Called once directly so the profile overrides are in place before the saved setting
            // and the starting tracking state are read below.
            ProfileUpdated();

            _gps = ServicesList.Instance["GPS"] as IGpsService;

            if (_gps != null)
            {
                // Assigning _gps before the final UpdateCurrentlyTracking lets that call set
                // TrackingRequired. Without a GPS service no report is ever sent, because reports
                // go out only from GPRMCReceived.
                _gps.LocationChanged += GPRMCReceived;
            }

            // Saved per-profile data is loaded only when the user may change the setting;
            // otherwise the profile override set in ProfileUpdated stands. Without this load,
            // _trackingModelData stays null until the TrackWhenLoggedOut setter loads it.
            if (_canUserChangeTrackWhenLoggedOut)
            {
                LoadTrackingModelData(cps.CurrentProfileId);
            }

            LoadTrackingFlags(cps.CurrentProfileId);

            // The handler must be attached before UpdateCurrentlyTracking arms the STATUS_REPORT
            // timer.
            Timer.ResponseTimedOut += Timer_ResponseTimedOut;

            InterfaceCommsService commsInterface = ServicesList.Instance["Mcc"] as InterfaceCommsService;
            _mccInterface = commsInterface.GetInterface("Tracking") as TrackingMccInterface;

            LoginService loginModel = (LoginService)ServicesList.Instance["LoginService"];

            loginModel.OnLoginStatusChanged += OnLoginStatusChanged;

            // Starts at the logged-out rate. If any MCC user is already logged in, it switches to
            // the logged-in rate and forces tracking on, regardless of TrackWhenLoggedOut.
            _updateRate = _logoutStatusReportTimer;

            bool track = false;

            var loggedInUsers = loginModel.UsersLoggedIn("MccLoginProvider");

            if (loggedInUsers.Length > 0)
            {
                _updateRate = _loginStatusReportTimer;
                track = true;
            }
            else
            {
                track = _trackWhenLoggedOut;
            }

            UpdateCurrentlyTracking(track);
        }

        private void Timer_ResponseTimedOut(object cookie, object data)
        {
            // Only the STATUS_REPORT cookie is handled. The timer is re-armed with the current
            // _updateRate, so a rate change while tracking takes effect from the next period.
            if (cookie.Equals(STATUS_REPORT))
            {
                _log.Debug("StatusReport timer, send status report on next Gps");
                _sendStatusReport = true;
                Timer.SetTimer(STATUS_REPORT, null, _updateRate);
            }
        }

        private void GPRMCReceived(GpsLocation position)
        {
            _lastGps = position;

            if (_lastGps.SpeedAsKnots > _maxSpeedKnots)
            {
                _maxSpeedKnots = _lastGps.SpeedAsKnots;
            }

            // The report goes out on the first fix after the timer fires, so the fix just stored
            // is the one it carries.
            if (_sendStatusReport)
            {
                SendStatusReport();
            }
        }

        private void SendStatusReport()
        {
            _sendStatusReport = false;

            List<SegmentLayer> messageSegments = new List<SegmentLayer>();

            // Timed reports always use ReasonCodes.Timer. The tracking segment is built before the
            // GPS segment, and building the GPS segment resets the maximum speed.
            messageSegments.Add(CreateTrackingSegment(ReasonCodes.Timer));

            messageSegments.Add(CreateGpsSegment());

            _log.Info("Send StatusReport to MCC");
            _mccInterface.SendMessageToMcc(messageSegments, MCCPacketType.Status_Report);
        }

        private TrackingSegment CreateTrackingSegment(ReasonCodes reasonCode)
        {
            TrackingSegment trackingSegment = new TrackingSegment();

            trackingSegment.Fleet = _mccInterface.Fleet;
            trackingSegment.ReasonCode = reasonCode;

            IStatusModel statusModel = GetModel("Status") as IStatusModel;

            trackingSegment.SerialNumber = statusModel.SerialNumber;

            // Every stored flag for the profile is copied in, cast from its stored integer to
            // TrackingFlagTypes.
            foreach (TrackingFlagData flag in _flags)
            {
                trackingSegment.TrackingFlags.Add(
                    new GenericProtocol.Listener.TrackingFlag(
                        (TrackingFlagTypes)flag.FlagType,
                        flag.Value));
            }

            trackingSegment.Vehicle = _mccInterface.Vehicle;

            return trackingSegment;
        }

        private GpsSegment CreateGpsSegment()
        {
            GpsSegment gpsSegment = new GpsSegment();

            // With no fix received yet, only the current UTC time is filled in.
            if (_lastGps == null)
            {
                gpsSegment.GpsTime = DateTime.UtcNow;
            }
            else
            {
                // DeviceTimer is the age of the fix in whole seconds, truncated, so a fix 7.8
                // seconds old gives 7. The int casts below also truncate altitude and heading.
                TimeSpan diffTime = DateTime.UtcNow - _lastGps.Time;
                gpsSegment.DeviceTimer = (int)diffTime.TotalSeconds;

                gpsSegment.GpsTime = _lastGps.Time;
                gpsSegment.Altitude = (int)_lastGps.Altitude;
                gpsSegment.Heading = (int)_lastGps.Heading;
                gpsSegment.Latitude = _lastGps.Latitude;
                gpsSegment.Longitude = _lastGps.Longitude;
                gpsSegment.MaxSpeed = _maxSpeedKnots;
                gpsSegment.Speed = _lastGps.SpeedAsKnots;
            }

            // Reset on every call, with or without a fix, so MaxSpeed covers only the period since
            // the previous report.
            _maxSpeedKnots = 0;

            return gpsSegment;
        }

        private void LoadTrackingFlags(int profileId)
        {
            // Blocks until the query finishes, so _flags is complete before Run goes on to attach
            // the login handler that updates it.
            Task<List<TrackingFlagData>> loadTask = Database.GetConnection().Table<TrackingFlagData>().
                Where(i => i.ProfileId == profileId).ToListAsync();

            loadTask.Wait();

            _flags = loadTask.Result;
        }

        /// <summary>
        /// Updates the first matching flag in memory and in the database, or appends a new one for
        /// the current profile. The database calls are not awaited, so reports read the in-memory
        /// list.
        /// </summary>
        private void UpdateTrackingFlag(TrackingFlagTypes flagType, UInt32 value)
        {
            #region Update Existing flag
            foreach (TrackingFlagData flag in _flags)
            {
                if (flag.FlagType == (int)flagType)
                {
                    flag.Value = value;

                    Database.GetConnection().UpdateAsync(flag);

                    return;
                }
            }
            #endregion

            TrackingFlagData newFlag = new TrackingFlagData();

            newFlag.FlagType = (int)flagType;
            newFlag.Value = value;

            newFlag.ProfileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;

            newFlag.Id = -1;

            _flags.Add(newFlag);

            Database.GetConnection().InsertAsync(newFlag);
        }

        /// <summary>
        /// Returns the first matching flag's value, or 0 when the profile has no such flag, which
        /// OnLoginStatusChanged treats as all bits off.
        /// </summary>
        private UInt32 GetTrackingFlag(TrackingFlagTypes flagType)
        {
            foreach (TrackingFlagData flag in _flags)
            {
                if (flag.FlagType == (int)flagType)
                {
                    return flag.Value;
                }
            }

            return 0;
        }

        private void OnLoginStatusChanged(string providerName, LoginResult result)
        {
            // Only successful status changes from MccLoginProvider count; other providers and
            // failed changes are ignored.
            if (providerName.Equals("MccLoginProvider") && result.IsStatusChangeSuccessful)
            {
                int oldUpdateRate = _updateRate;

                UInt32 flags = GetTrackingFlag(TrackingFlagTypes.LoginStatus);

                UInt32 originalFlags = flags;

                // The lowest bit (value 1) of the LoginStatus flag records whether a user is
                // logged in. For example, a stored 0 with a LoggedIn result becomes 1 and is
                // saved; a later CachedLogin leaves it at 1, so nothing is written. Statuses not
                // listed change neither the rate nor tracking.
                switch (result.Status)
                {
                    case LoginStatus.LoggedIn:
                    case LoginStatus.CachedLogin:
                        _updateRate = _loginStatusReportTimer;

                        // If tracking was already on, UpdateCurrentlyTracking does not re-arm the
                        // timer, so the new rate is used from the next timer period.
                        UpdateCurrentlyTracking(true);
                        flags = SetFlagOn(flags, 1u);
                        break;

                    case LoginStatus.LoggedOut:
                    case LoginStatus.ForcedLoggedOut:
                    case LoginStatus.AwaitingPostTripAnswers:
                    case LoginStatus.ForcedLoggedOutBase:
                        _updateRate = _logoutStatusReportTimer;

                        UpdateCurrentlyTracking(_trackWhenLoggedOut);
                        flags = SetFlagOff(flags, 1u);
                        break;
                }

                if (originalFlags != flags)
                {
                    UpdateTrackingFlag(TrackingFlagTypes.LoginStatus, flags);
                }

                if ((oldUpdateRate != _updateRate) && (TrackingRateChanged != null))
                {
                    TrackingRateChanged(_updateRate);
                }
            }


        }

        private UInt32 SetFlagOn(UInt32 value, UInt32 flag)
        {
            value |= flag;

            return value;
        }

        private UInt32 SetFlagOff(UInt32 value, UInt32 flag)
        {
            value &= ~flag;

            return value;
        }

        /// <summary>
        /// Arms the timer only on an off-to-on change and clears it only on an on-to-off change, so
        /// repeated calls with the same value keep the running timer and its period.
        /// </summary>
        private void UpdateCurrentlyTracking(bool track)
        {
            bool currentlyTracking = _currentlyTracking;

            _currentlyTracking = track;

            if (_gps != null)
            {
                _gps.TrackingRequired = _currentlyTracking;
            }

            if (_currentlyTracking && !currentlyTracking)
            {
                Timer.SetTimer(STATUS_REPORT, null, _updateRate);
            }
            else if (!_currentlyTracking & currentlyTracking)
            {
                Timer.ClearTimer(STATUS_REPORT);
            }

            if (OnCurrentlyTrackingChanged != null)
            {
                OnCurrentlyTrackingChanged(_currentlyTracking);
            }
        }

        /// <summary>
        /// Uses the first saved row for the profile and adopts its setting. When there is none, it
        /// builds an unsaved record with Id 0 from the current value, which SaveTrackingModelData
        /// later inserts.
        /// </summary>
        private void LoadTrackingModelData(int profileId)
        {
            Task<List<TrackingModelData>> loadTask = Database.GetConnection().Table<TrackingModelData>()
                .Where(i => i.ProfileId == profileId).ToListAsync();

            loadTask.Wait();

            if (loadTask.Result.Count > 0)
            {
                _trackingModelData = loadTask.Result[0];

                _trackWhenLoggedOut = _trackingModelData.TrackWhenLoggedOut;
            }
            else
            {
                _trackingModelData = new TrackingModelData();

                _trackingModelData.TrackWhenLoggedOut = _trackWhenLoggedOut;

                _trackingModelData.ProfileId = profileId;
            }
        }

        private void SaveTrackingModelData()
        {
            // Id 0 marks a record that has never been inserted; neither database call is awaited.
            if (_trackingModelData.Id == 0)
            {
                Database.GetConnection().InsertAsync(_trackingModelData);
            }
            else
            {
                Database.GetConnection().UpdateAsync(_trackingModelData);
            }
        }

        private void ProfileUpdated()
        {
            CurrentProfileService cps = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];

            // Both settings are reread from the profile on every profile change, which replaces
            // any value loaded from the database.
            _trackWhenLoggedOut = cps.GetOverrideBool("TrackWhenLoggedOut", false);
            _canUserChangeTrackWhenLoggedOut = cps.GetOverrideBool("CanUserChangeTrackWhenLoggedOut", true);

            // StatusReportTime is in seconds, and only a positive value applies. For example, 600
            // sets the login timer to 600000 ms, and the 300000 ms logout default is then raised
            // to 600000, keeping the logged-out interval no shorter than the logged-in one.
            int updateRate = cps.GetOverrideInt("StatusReportTime", -1);

            if (updateRate > 0)
            {
                _loginStatusReportTimer = updateRate * 1000;

                if (_logoutStatusReportTimer < _loginStatusReportTimer)
                {
                    _logoutStatusReportTimer = _loginStatusReportTimer;
                }
            }
        }
    }
}
