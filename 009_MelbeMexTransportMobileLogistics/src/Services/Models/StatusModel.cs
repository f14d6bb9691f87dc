/*
 * Tracks the vehicle unit's status and the per-profile display settings, and reports changes
 * through events. Initialise loads the saved settings row for the current profile from the local
 * database, or builds one from profile overrides. It must run before Run or any setting property
 * is touched, since those read _data. Run subscribes to the GPS, NEC comms, M16, login and profile
 * services, sends operating-status and version requests at once, and re-sends them every 10
 * seconds through Timer. Incoming packets and M16 events update ignition, version, odometer, input
 * and overspeed state. Each event is raised only when the stored value actually changes.
 */
using log4net;
using MelbeMex.Sys.IO.Nec;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.OverSpeed;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public class StatusModel : BaseModel, IStatusModel, IRunnable
    {
        public delegate void StatusModelEvent(StatusModel model);

        /// <summary>
        /// Stays Disconnected until the first operational-status packet is converted by
        /// ConvertToTriState.
        /// </summary>
        private TriStateStatus _ignition = TriStateStatus.Disconnected;
        public event IgnitionStatusChanged OnIgnitionChanged;

        private bool _gpsAntennaConnected = false;
        public event StatusModelEvent OnGpsAntennaStatusChanged;

        private TriStateStatus _simCard = TriStateStatus.Disconnected;
        public event StatusModelEvent OnSimCardStatusChanged;

        public event StatusModelEvent OnVersionNumbersUpdated;

        public event StatusModelEvent OnGpsActiveChanged;


        public event DistanceSettingChanged OnDistanceSettingChanged;

        public event CurrencySettingChanged OnCurrencySettingChanged;

        public event MuteChanged OnMuteChanged;

        public event OdometerChanged OnOdometerChanged;

        public event OverSpeedAlertCountsChanged OnOverSpeedCountsChanged;

        public TriStateStatus Ignition
        {
            get
            {
                return _ignition;
            }
        }

        public bool GpsAntennaConnected
        {
            get
            {
                return _gpsAntennaConnected;
            }
        }

        public TriStateStatus SimCard
        {
            get
            {
                return _simCard;
            }
        }

        public bool GpsActive
        {
            get
            {
                return true;
            }
        }

        private DateTime _gpsDateTime = DateTime.MinValue;
        public DateTime GpsTime
        {
            get
            {
                return _gpsDateTime;
            }
        }

        public CE_VersionSerialNumber VersionSerialNumber
        {
            get;
            private set;
        }
        public CE_IMS_VERSION ImsVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Four-element array indexed by (int)OverSpeedZone. LoadOverSpeedCounts replaces it with a
        /// new instance on each reload, so listeners holding the old reference stop seeing
        /// increments.
        /// </summary>
        public int[] OverSpeedCounts
        {
            get;
            private set;
        }

        /// <summary>
        /// Both minimums come from profile overrides in ProfileUpdated and default to 0, which
        /// disables the volume floor.
        /// </summary>
        public int MinimumAlertVolumn
        {
            get;
            private set;
        }

        public int MinimumBrightness
        {
            get;
            private set;
        }

        /// <summary>
        /// Persisted per-profile settings row behind DistanceSetting, CurrencySetting and Mute.
        /// Every setter writes it back through SaveSettings.
        /// </summary>
        private Data.StatusModelData _data;

        private string _serialNumber;

        private string _buildName;

        public override void Initialise(string name, MelbeMex.Sys.Config.IConfigSection configSection)
        {
            base.Initialise(name, configSection);
            _gpsAntennaConnected = false;
            _simCard = TriStateStatus.Disconnected;
            _buildName = configSection["BuildName", "Android Platform"];
            LoadSettings();
        }

        private void NEC_PacketReceived(MelbeMex.Sys.IO.Nec.NECPacket necPacket, ref bool handled)
        {
            // Only packets whose message type has this numeric value are examined. All others are
            // ignored here.
            MelbeMex.Sys.IO.Nec.MessageType messageType = (MelbeMex.Sys.IO.Nec.MessageType)11;
            if (necPacket.MessageType == messageType)
            {
                // The first payload byte selects the record type. Indices not listed fall through
                // the switch and do nothing.
                CommsIndex index = (CommsIndex)necPacket.Payload[0];
                switch (index)
                {
                    case CommsIndex.CE_OpertionalStatus:
                        ProcessOperationalStatus(necPacket, ref handled);
                        break;

                    case CommsIndex.CE_VersionSerialNumber:
                        ProcessVersionSerialNumber(necPacket, ref handled);
                        break;

                    case CommsIndex.CE_IMS_VERSION:
                        ProcessIMSVersion(necPacket, ref handled);
                        break;
                }
            }
        }

        private void ProcessOperationalStatus(MelbeMex.Sys.IO.Nec.NECPacket necPacket, ref bool handled)
        {
            CE_OpertionalStatus status = new CE_OpertionalStatus();
            status.Parse(necPacket.Payload);
            _log.DebugFormat("received OperationStatus {0}", status);
            // An event fires only on a transition, so the 10-second polling of the same state
            // stays silent.
            TriStateStatus ignitionStatus = ConvertToTriState(status.IgnitionState);
            if (_ignition != ignitionStatus)
            {
                _ignition = ignitionStatus;
                // In IgnitionOff mute mode, ignition turning on clears a saved mute. The Mute
                // setter then saves and raises OnMuteChanged before the ignition event below.
                if (_muteMode == MuteModes.IgnitionOff && _data.IsMuteOn && _ignition == TriStateStatus.Connected_On)
                {
                    Mute = false;
                }
                SafeIgnitionStatusChanged();
            }
        }

        private void ProcessVersionSerialNumber(MelbeMex.Sys.IO.Nec.NECPacket necPacket, ref bool handled)
        {
            CE_VersionSerialNumber v = new CE_VersionSerialNumber();
            v.Parse(necPacket.Payload);
            _log.DebugFormat("received VersionSerialNumber {0}", v);
            // The first packet is always stored because the property starts null. After that, a
            // packet replaces it and updates the GUI only when IsSame reports a difference, so
            // polling does not refresh the GUI every 10 seconds.
            if (VersionSerialNumber == null || (v.IsSame(VersionSerialNumber)) == false)
            {
                this.VersionSerialNumber = v;
                _log.Info("VersionSerialNumber different update GUI");
                SafeVersionNumbersUpdated();
            }
        }

        private void ProcessIMSVersion(MelbeMex.Sys.IO.Nec.NECPacket necPacket, ref bool handled)
        {
            CE_IMS_VERSION v = new CE_IMS_VERSION();
            v.Parse(necPacket.Payload);
            _log.DebugFormat("received CE_IMS_VERSION {0}", v);
            // The comparison goes through the version type's own Equals. The GUI is notified only
            // when that reports a change.
            if (v.Equals(ImsVersion) == false)
            {
                this.ImsVersion = v;
                _log.Info("CE_IMS_VERSION different update GUI");
                SafeVersionNumbersUpdated();
            }
        }

        /// <summary>
        /// The unit's ignition state: 1 is off, 3 is on; no info (0) and unknown (2) are Disconnected.
        /// </summary>
        private TriStateStatus ConvertToTriState(int status)
        {
            if (status == 1)
            {
                return TriStateStatus.Connected_Off;
            }
            else if (status == 3)
            {
                return TriStateStatus.Connected_On;
            }
            return TriStateStatus.Disconnected;
        }

        /// <summary>
        /// Each Safe* helper raises its event only when a handler is attached, avoiding a null
        /// delegate call. The ignition one passes the new state; the others pass this model.
        /// </summary>
        private void SafeIgnitionStatusChanged()
        {
            if (OnIgnitionChanged != null)
            {
                OnIgnitionChanged(_ignition);
            }
        }

        private void SafeGpsAntennaStatusChanged()
        {
            if (OnGpsAntennaStatusChanged != null)
            {
                OnGpsAntennaStatusChanged(this);
            }
        }

        private void SafeSimCardStatusChanged()
        {
            if (OnSimCardStatusChanged != null)
            {
                OnSimCardStatusChanged(this);
            }
        }

        private void SafeVersionNumbersUpdated()
        {
            if (OnVersionNumbersUpdated != null)
            {
                OnVersionNumbersUpdated(this);
            }
        }

        private void SafeGpsActiveChanged()
        {
            if (OnGpsActiveChanged != null)
            {
                OnGpsActiveChanged(this);
            }
        }

        public string SerialNumber
        {
            get
            {
                return _serialNumber;
            }
            set
            {
                _serialNumber = value;
            }
        }

        /// <summary>
        /// Assigning the current value is a no-op. A different value is saved to the database
        /// first, then announced.
        /// </summary>
        public DistanceSpeed DistanceSetting
        {
            get
            {
                return _data.DistanceSetting;
            }
            set
            {
                if (_data.DistanceSetting != value)
                {
                    _data.DistanceSetting = value;
                    SaveSettings();

                    if (OnDistanceSettingChanged != null)
                    {
                        OnDistanceSettingChanged(_data.DistanceSetting);
                    }
                }
            }
        }


        public Currency CurrencySetting
        {
            get
            {
                return _data.Currency;
            }
            set
            {
                if (_data.Currency != value)
                {
                    _data.Currency = value;
                    SaveSettings();

                    if (OnCurrencySettingChanged != null)
                    {
                        OnCurrencySettingChanged(_data.Currency);
                    }
                }
            }
        }

        public int BuildMajor
        {
            get;
            set;
        }

        public int BuildMinor
        {
            get;
            set;
        }

        public string BuildName
        {
            get
            {
                return _buildName;
            }
        }

        /// <summary>
        /// These engine readings report 0 until the first M16 engine-data event arrives.
        /// </summary>
        public int TotalFuel
        {
            get
            {
                return _engineData != null ? _engineData.TotalFuel : 0;
            }
        }

        public int Odometer
        {
            get
            {
                return _engineData != null ? _engineData.Odometer : 0;
            }
        }

        public decimal GPSOdometer
        {
            get
            {
                return _engineData != null ? _engineData.GpsOdometer : decimal.Zero;
            }
        }

        /// <summary>
        /// Sound is suppressed by an explicit mute, or by input 1 or 2 being active while
        /// DisableSoundOnInput is set. Inputs 3 and 4 never affect it.
        /// </summary>
        public bool IsSoundDisabled
        {
            get
            {
                if (_data.IsMuteOn)
                {
                    return true;
                }
                if (_disableSoundOnInput)
                {
                    if (_input2 || _input1)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Unlike IsSoundDisabled, mute has no effect here. Only the DisableSoundOnInput option
        /// with input 1 or 2 active dims the screen.
        /// </summary>
        public bool IsScreenDisabled
        {
            get
            {
                if (_disableSoundOnInput)
                {
                    if (_input2 || _input1)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool Mute
        {
            get
            {
                return _data.IsMuteOn;
            }
            set
            {
                if (_data.IsMuteOn != value)
                {
                    _data.IsMuteOn = value;

                    // The phone dial-tone level is parked while muted. For example, volume 5 is
                    // stored and set to 0 on mute, then restored to 5 and the stored value cleared
                    // on unmute. A stored 0 means nothing is restored.
                    IPhoneModel phoneModel = GetModel("Phone") as IPhoneModel;
                    if (_data.IsMuteOn)
                    {
                        _dialToneVolume = phoneModel.DialToneVolumeLevel;
                        phoneModel.DialToneVolumeLevel = 0;
                    }
                    else
                    {
                        if (_dialToneVolume > 0)
                        {
                            phoneModel.DialToneVolumeLevel = _dialToneVolume;
                            _dialToneVolume = 0;
                        }
                    }

                    SaveSettings();

                    if (OnMuteChanged != null)
                    {
                        OnMuteChanged(_data.IsMuteOn);
                    }
                }
            }
        }

        public MuteModes MuteMode
        {
            get { return _muteMode; }
        }

        private void OnGPRMCReceived(Data.GpsLocation position)
        {
            try
            {
                // A conversion failure is logged, and GpsTime keeps its previous value.
                _gpsDateTime = position.Time.ToLocalTime();
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Update GPS status - {0}", ex.Message);
            }
        }

        /// <summary>
        /// Timer cookie that identifies this model's polling timeout.
        /// </summary>
        private readonly string REQUEST_DATA = "RequestData";
        private ILog _log = LogManager.GetLogger(typeof(StatusModel));

        /// <summary>
        /// Fires after the 10-second timeout, re-requests operating status and version numbers, and
        /// re-arms itself, so polling continues as long as the timer keeps firing. Timeouts with
        /// any other cookie are ignored.
        /// </summary>
        private void Timer_ResponseTimedOut(object cookie, object data)
        {
            if (cookie.Equals(REQUEST_DATA))
            {
                NECPacket necPacket = new NECPacket(MessageType.Comms, new NEC_OperatingStatusRequest().ToByte());
                SendPacket(necPacket, 10);
                necPacket = new NECPacket(MessageType.Comms, new NEC_VersionSerialNumberRequest().ToByte());
                SendPacket(necPacket, 10);
                Timer.SetTimer(REQUEST_DATA, null, 10 * 1000);
            }
        }

        public void Run()
        {
            // The GPS, NEC and M16 subscriptions are optional and skipped when a service is
            // absent. The login and current-profile services are used without a null check.
            var gps = ServicesList.Instance["GPS"] as IGpsService;
            if (gps != null)
            {
                gps.LocationChanged += OnGPRMCReceived;
            }

            MelbeMex.Sys.IO.Nec.INECComs comms = ServicesList.Instance["NEC"] as MelbeMex.Sys.IO.Nec.INECComs;
            if (comms != null)
            {
                comms.PacketReceived += NEC_PacketReceived;
                // Requests go out immediately so status is filled before the first 10-second timer
                // tick.
                NECPacket necPacket = new NECPacket(MelbeMex.Sys.IO.Nec.MessageType.Comms, new NEC_OperatingStatusRequest().ToByte());
                SendPacket(necPacket, 10);
                _log.Info("send request version numbers");
                necPacket = new NECPacket(MelbeMex.Sys.IO.Nec.MessageType.Comms, new NEC_VersionSerialNumberRequest().ToByte());
                SendPacket(necPacket, 10);
                Timer.ResponseTimedOut += Timer_ResponseTimedOut;
                Timer.SetTimer(REQUEST_DATA, null, 10 * 1000);
            }

            IM16Service m16 = ServicesList.Instance["M16"] as IM16Service;
            if (m16 != null)
            {
                m16.OnEngineData += OnEngineData;
                m16.OnInputStatusChanged += m16InputStatusChanged;
                m16.OnOverSpeedAlert += M16_OnOverSpeedAlert;
            }


            LoginService loginService = ServicesList.Instance["LoginService"] as LoginService;
            loginService.OnLoginStatusChanged += LoginServiceLoginStatusChanged;
            // Counts are loaded for whichever driver is logged in at start.
            // LoginServiceLoginStatusChanged reloads them later.
            LoadOverSpeedCounts();

            var profile = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
            profile.OnProfileConfigChanged += ProfileUpdated;
            // Called once directly so the current profile's minimum volume and brightness apply
            // without waiting for a change event.
            ProfileUpdated();
        }

        private int _lastEcmOdo = 0;
        private decimal _lastGpsOdo = 0;
        /// <summary>
        /// _engineData must be assigned before the comparison because Odometer and GPSOdometer read
        /// it. For example, the first data with ECM 1200 and GPS 1199.5 differs from the initial
        /// 0/0 and raises (1200, 1199.5). Identical later data raises nothing.
        /// </summary>
        private void OnEngineData(EngineData engineData)
        {
            _engineData = engineData;

            if (_lastEcmOdo != Odometer || _lastGpsOdo != GPSOdometer)
            {
                _lastEcmOdo = Odometer;
                _lastGpsOdo = GPSOdometer;
                if (OnOdometerChanged != null)
                {
                    OnOdometerChanged(_lastEcmOdo, _lastGpsOdo);
                }
            }
        }

        private EngineData _engineData;

        private bool _input1;
        private bool _input2;
        private bool _input3;
        private bool _input4;
        private bool _disableSoundOnInput;
        private MuteModes _muteMode;
        private int _dialToneVolume;
        private bool _m7ScreenDimedForInput;
        /// <summary>
        /// All four inputs are cached. Only inputs 1 and 2 feed IsSoundDisabled and
        /// IsScreenDisabled.
        /// </summary>
        private void m16InputStatusChanged(bool input1, bool input2, bool input3, bool input4)
        {
            _input1 = input1;
            _input2 = input2;
            _input3 = input3;
            _input4 = input4;

            // While DisableSoundOnInput is set, the flag follows whether input 1 or 2 is active.
            // When the option is off, the flag is left as it was.
            if (_disableSoundOnInput)
            {
                if (_input1 || _input2)
                {
                    if (!_m7ScreenDimedForInput)
                    {
                        _m7ScreenDimedForInput = true;
                    }
                }
                else if (_m7ScreenDimedForInput)
                {
                    _m7ScreenDimedForInput = false;
                }
            }
        }

        private void M16_OnOverSpeedAlert(OverSpeedAlertData alert)
        {
            // GetCurrentDriver returns -1 without an MCC login. Such alerts are dropped entirely:
            // not stored, not shown and not counted.
            alert.DriverId = GetCurrentDriver();

            if (alert.DriverId != -1)
            {
                var currentProfile = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
                alert.ProfileId = currentProfile.CurrentProfileId;

                // The alert is stored with driver and profile ids, so LoadOverSpeedCounts can
                // rebuild the counts for this driver later.
                OverSpeedAlertData.InsertOverSpeedData(alert);

                var viewModel = ServiceContainer.Resolve<LogisticsViewModel>();
                if (viewModel.Logistics != null)
                {
                    viewModel.Logistics.LogCommsData(string.Format("Overspeed event received - {0}", alert.BreachType));
                }


                // The first configuration with a matching breach type wins. With no match, no
                // message is shown, but the zone count below still increases.
                OverSpeedAlertConfig config = _overspeedAlerts.FirstOrDefault(a => a.BreachType == alert.BreachType);

                if (config != null)
                {
                    AlertModel model = GetModel("Alert") as AlertModel;
                    if (model != null)
                    {
                        Alert newAlert = new Alert
                        {
                            AlertType = Alert.AlertTypes.Overspeed,
                            NotificationContent = config.AlertMessage,
                            NotificationTitle = "Overspeed Alert",
                            MessageMain = config.AlertMessage,
                            Buttons = { new Alert.Button(Alert.ButtonTypes.Ok) },
                        };

                        if (config.SpeakAlert)
                        {
                            newAlert.ActionFlags = Alert.AlertActionFlags.PlaySpeech | Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.LoginRequired;
                            // An empty SpeakMessage falls back to speaking the displayed
                            // AlertMessage.
                            newAlert.Speech = string.IsNullOrEmpty(config.SpeakMessage) ? config.AlertMessage : config.SpeakMessage;
                        }
                        else
                        {
                            newAlert.ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.LoginRequired;
                        }
                        // A positive auto-dismiss time makes the message screen close itself. Zero
                        // or less leaves it until the Ok button is pressed.
                        if (config.AutoDismissTimeSeconds > 0)
                        {
                            newAlert.MessageScreenTimeoutSeconds = config.AutoDismissTimeSeconds;
                            newAlert.MessageScreenTimedout = true;
                        }
                        model.AddAlert(newAlert, true);
                    }
                }

                // Only zone-start breaches count. ECM and GPS starts of the same zone share one
                // counter.
                OverSpeedZone zone = GetBreachTypeCountZone(alert.BreachType);
                if (zone != OverSpeedZone.NotUsed)
                {
                    // The zone value indexes the four-element array from LoadOverSpeedCounts, so
                    // the four zone values must stay within indices 0 to 3.
                    OverSpeedCounts[(int)zone]++;
                    if (viewModel.Logistics != null)
                    {
                        viewModel.Logistics.LogCommsData(string.Format("Overspeed {0} count increase - {1} ", zone, OverSpeedCounts[(int)zone]));
                    }

                    if (OnOverSpeedCountsChanged != null)
                    {
                        OnOverSpeedCountsChanged(OverSpeedCounts);
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the profile's Android config changes. Distance and currency are assigned
        /// through their properties, so only real changes are saved and raised. Mute mode and the
        /// input option are re-read silently, and the overspeed alert configurations are reloaded.
        /// </summary>
        private void Profile_OnAndroidConfigUpdated()
        {
            CurrentProfileService currentProfile = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
            // Enum.Parse ignores case. A name that matches no member throws, and nothing in this
            // method catches it.
            DistanceSetting = (DistanceSpeed)Enum.Parse(typeof(DistanceSpeed), currentProfile.GetOverrideString("DistanceSpeed", "Km"), true);
            CurrencySetting = (Currency)Enum.Parse(typeof(Currency), currentProfile.GetOverrideString("Currency", "Dollar"), true);
            _muteMode = (MuteModes)Enum.Parse(typeof(MuteModes), currentProfile.GetOverrideString("MuteMode", "Off"), true);
            _disableSoundOnInput = currentProfile.GetOverrideBool("DisableSoundOnInput", false);
            LoadOverspeedAlerts(currentProfile.CurrentProfileId);
        }

        /// <summary>
        /// Returns the MCC driver id only when an MCC user is logged in and login data is present,
        /// otherwise -1. The overspeed handler and the count loader both use -1 as "no driver".
        /// </summary>
        private int GetCurrentDriver()
        {
            var loginService = ServicesList.Instance["LoginService"] as LoginService;
            if (loginService.AnyUserLoggedIn("MccLoginProvider"))
            {
                var comms = ServicesList.Instance["Mcc"] as InterfaceCommsService;
                if (comms.DataHandler.LoginData != null)
                {
                    return comms.DataHandler.LoginData.DriverId;
                }
            }
            return -1;
        }

        /// <summary>
        /// Maps the ECM and GPS start of each of the four zones to that zone. Every other breach
        /// type is NotUsed and is neither counted nor indexed.
        /// </summary>
        private OverSpeedZone GetBreachTypeCountZone(OverspeedAlertTypes breach)
        {
            switch (breach)
            {
                case OverspeedAlertTypes.Zone1Start_ECM:
                case OverspeedAlertTypes.Zone1Start_GPS:
                    {
                        return OverSpeedZone.Zone1;
                    }

                case OverspeedAlertTypes.Zone2Start_ECM:
                case OverspeedAlertTypes.Zone2Start_GPS:
                    {
                        return OverSpeedZone.Zone2;
                    }

                case OverspeedAlertTypes.Zone3Start_ECM:
                case OverspeedAlertTypes.Zone3Start_GPS:
                    {
                        return OverSpeedZone.Zone3;
                    }

                case OverspeedAlertTypes.Zone4Start_ECM:
                case OverspeedAlertTypes.Zone4Start_GPS:
                    {
                        return OverSpeedZone.Zone4;
                    }
            }

            return OverSpeedZone.NotUsed;
        }
        private void LoginServiceLoginStatusChanged(string providerName, LoginResult result)
        {
            // Any successful MCC login status change, login or logout, reloads counts for the
            // now-current driver. After logout the query uses driver -1, which rows stored by this
            // class never carry.
            if (providerName.Equals("MccLoginProvider"))
            {
                if (result.IsStatusChangeSuccessful)
                {
                    LoadOverSpeedCounts();
                }
            }
        }

        /// <summary>
        /// Raises the alert volume to the profile minimum when it is below it and the minimum is
        /// reachable. For example, a minimum of 6 with volume 3 and max 10 sets 6. A minimum of 12
        /// with max 10 leaves the volume alone, and a minimum of 0 never changes it.
        /// </summary>
        private void ProfileUpdated()
        {
            CurrentProfileService currentProfile = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
            MinimumAlertVolumn = currentProfile.GetOverrideInt("MinimumAlertVolumn", 0);
            MinimumBrightness = currentProfile.GetOverrideInt("MinimumBrightness", 0);

            var alertVm = ServiceContainer.Resolve<AlertViewModel>();
            if (alertVm != null)
            {
                if (alertVm.AlertVolume < MinimumAlertVolumn && MinimumAlertVolumn > 0)
                {
                    if (MinimumAlertVolumn <= alertVm.AlertVolumeMax)
                    {
                        alertVm.AlertVolume = MinimumAlertVolumn;
                    }
                }
            }
        }

        private void LoadSettings()
        {
            int profileId = 0;
            try
            {
                CurrentProfileService currentProfile = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
                // The subscription is made here, during Initialise, so later profile config
                // changes update these settings through Profile_OnAndroidConfigUpdated.
                currentProfile.OnAndroidConfigUpdated += new CurrentProfileService.ProfileChangedDelegate(this.Profile_OnAndroidConfigUpdated);

                profileId = currentProfile.CurrentProfileId;
                Task<List<Data.StatusModelData>> loadTask = Database.GetConnection().Table<Data.StatusModelData>().Where(c => c.ProfileId == profileId).ToListAsync();
                // Blocks until the asynchronous query finishes. A query failure surfaces as an
                // exception and is handled by the catch below.
                Task.WaitAll(loadTask);
                // Only the first row for the profile is used; if the query fails, the catch below
                // falls back to default settings.
                if (loadTask.Result.Count > 0)
                {
                    _data = loadTask.Result[0];
                }
                else
                {
                    // With no saved row, a new one is built from profile overrides with Id 0. It
                    // is only written once a setting changes and SaveSettings inserts it.
                    _data = new Data.StatusModelData
                    {
                        ProfileId = profileId,
                        DistanceSetting = (DistanceSpeed)Enum.Parse(typeof(DistanceSpeed), currentProfile.GetOverrideString("DistanceSpeed", "Km"), true),
                        Currency = (Currency)Enum.Parse(typeof(Currency), currentProfile.GetOverrideString("Currency", "Dollar"), true),

                        IsMuteOn = false,
                    };
                }

                // An unparseable MuteMode override throws here, after _data is set, so the catch
                // keeps the loaded row rather than defaults.
                _muteMode = (MuteModes)Enum.Parse(typeof(MuteModes), currentProfile.GetOverrideString("MuteMode", "Off"), true);
                _disableSoundOnInput = currentProfile.GetOverrideBool("DisableSoundOnInput", false);
                LoadOverspeedAlerts(profileId);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                // Defaults apply only when the failure happened before _data was assigned, for
                // example when the profile service or query failed.
                if (_data == null)
                {
                    _data = new Data.StatusModelData
                    {
                        ProfileId = profileId,
                        DistanceSetting = DistanceSpeed.Km,
                        Currency = Currency.Dollar,
                        IsMuteOn = false,
                    };
                }
            }
        }

        /// <summary>
        /// A positive Id means the row already exists and is updated. Otherwise it is inserted. The
        /// write is started without waiting for it to finish.
        /// </summary>
        private void SaveSettings()
        {
            if (_data.Id > 0)
            {
                Database.GetConnection().UpdateAsync(_data);
            }
            else
            {
                Database.GetConnection().InsertAsync(_data);
            }
        }

        private List<OverSpeedAlertConfig> _overspeedAlerts;

        /// <summary>
        /// Replaces the whole configuration list for the given profile, blocking until the query
        /// completes.
        /// </summary>
        private void LoadOverspeedAlerts(int profileId)
        {
            Task<List<OverSpeedAlertConfig>> loadTask = Database.GetConnection().Table<OverSpeedAlertConfig>().Where(c => c.ProfileId == profileId).ToListAsync();
            Task.WaitAll(loadTask);
            _overspeedAlerts = loadTask.Result;

        }


        private void LoadOverSpeedCounts()
        {
            CurrentProfileService currentProfile = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
            int profileId = currentProfile.CurrentProfileId;
            // Retention defaults to 7 days. With 7 days, any stored alert timed before UTC now
            // minus 7 days is deleted rather than counted. With 0, everything before now is
            // deleted.
            int days = currentProfile.GetOverrideInt("KeepOverspeedAlertDays", 7);
            var expireTime = DateTime.UtcNow.AddDays(days * -1);

            // A fresh zeroed array is created before the query. If loading fails, counts read zero
            // and no change event is raised.
            OverSpeedCounts = new int[4];

            try
            {
                int driverId = GetCurrentDriver();
                Task<List<OverSpeedAlertData>> loadTask = Database.GetConnection().Table<OverSpeedAlertData>().Where(c => c.ProfileId == profileId && c.DriverId == driverId).ToListAsync();
                Task.WaitAll(loadTask);
                foreach (OverSpeedAlertData alert in loadTask.Result)
                {
                    if (alert.Time < expireTime)
                    {
                        // Expired rows are deleted without waiting. They are skipped from the
                        // counts either way.
                        Database.GetConnection().DeleteAsync(alert);
                    }
                    else
                    {
                        OverSpeedZone zone = GetBreachTypeCountZone(alert.BreachType);
                        if (zone != OverSpeedZone.NotUsed)
                        {
                            OverSpeedCounts[(int)zone]++;
                        }
                    }
                }
                // Raised after every successful reload, even when all counts are zero, so
                // listeners can reset their display.
                if (OnOverSpeedCountsChanged != null)
                {
                    OnOverSpeedCountsChanged(OverSpeedCounts);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }
    }
}
