using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.Message;
using MelbeMex.Transport.GenericProtocol.Logistics.PreDefinedFunction;
using MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney;
using MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using Association = MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset.Association;
using IMccPacket = MelbeMex.Transport.GenericProtocol.IMccPacket;
using MelbeMex.Services.DownloadUpdates;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    public abstract class BaseMccDataHandler : IMccDataHandler, IRunnable
    {
        public static readonly string NO_MCC_CONNECTION = "Can't connect to the internet, try again later.";
        public static readonly string FAILED_CACHED_LOGIN = "Your cached login is invalid, please login again.";
        protected readonly string WINCE_DOWNLOAD_PROVIDER_NAME = "WinCE";
        protected readonly string NEC_DOWNLOAD_PROVIDER_NAME = "NEC";
        protected readonly string ANDROID_CONFIG_DOWNLOAD_PROVIDER_NAME = "AndroidConfig";
        protected readonly string ANDROID_APK_DOWNLOAD_PROVIDER_NAME = "AndroidApk";

        private IStatusModel _statusModel;
        private ResponseTimer _timer;
        private GpsLocation _gpsPosition;
        private bool _hasGps;
        private LoginStatus _status;
        private MccDataHandlerLoginStatus _awaitingLoginResponse;
        private int _channel;
        private string _name;
        private string _username;
        private int _fleetId;
        private int _vehicleId;
        private UnitKey _unitKey;
        protected readonly string KEEP_ALIVE_COOKIE = "KEEP_ALIVE_COOKIE";
        private readonly string SEND_ASSET_COOKIE = "SEND_ASSET_COOKIE";
        private LoginResponseData _loginData;
        private bool _allowFreeDial;
        private bool _isLoginCacheBeingProcessed;
        private int _keepAliveMilliSeconds;
        private InterfaceCommsService _commsService;
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof (BaseMccDataHandler));

        #region Events


        public event MccLogin OnMccLoginStatus;
        public event MccOwnerDataReceived OnPhoneBook;
        public event MccDataReceived OnPreTrip;
        public event MccDataReceived OnPostTrip;
        public event MccDataReceived OnDivisionList;
        public event MccDataReceived OnDelayReasonList;
        public event MccDataReceived OnRejectReasonList;
        public event MccDataReceived OnPalletTypeList;
        public event MccDataReceived OnTrailerList;
        public event MccDataReceived OnVehicleUsageList;
        public event MccDataReceived OnPredefinedMessagesList;
        public event MccDataReceived OnGenericList;
        public event MccOwnerDataReceived OnJob;
        public event MccDataReceived OnLegs;
        public event MccDataReceived OnNewLegIds;
        public event MccDataReceived OnNewJobActionIds;
        public event MccDataReceived OnNewLegActionIds;
        public event MccDeleteJob OnDeleteJob;
        public event MccDeleteLeg OnDeleteLegs;
        public event MccDriverMessage OnDriverMessage;
        public event MccDataReceived OnTrilerQueryReply;
        public event MccOwnerDataReceived OnAddressBook;
        public event MccDataReceived OnPickupQuestions;
        public event MccDataReceived OnDeliveryQuestions;
        public event MccDataReceived OnFuelStations;
        public event MccOwnerDataReceived OnFleetEmailAddress;
        public event MccOwnerDataReceived OnDriverEmailAddress;
        public event MccPredefinedFunctionDelegate OnPredefinedFunction;
        public event MccPacketDelegate OnPacketReceived;
        public event AllowFreeDialChanged OnAllowFreeDialChanged;
        public event MccDataHandlerInitialised OnMccDataHandlerInitialised;
        public event MccDataReceived OnJobHistory;
        public event MccDataReceived OnJobHistoryDetailed;
        public event MccDataReceived OnJobTemplates;
        public event MccErrorMessage OnErrorMessage;
        public event MccDataReceived OnMassSchemeList;
        public event MccDataReceived OnMultiList;
        public event MccDataReceived OnAssociationError;
        public event MccDataReceived OnAssociationChanged;
        public event MccDocumentManifestReceived OnDocumentManifest;
        public event KeepAliveSecondsChanged OnKeepAliveSecondsChanged;
        public event MccDataReceived<SafeJourneyPlanSegment> OnSafeJourneyPlanReceived;
        public event MccDataReceived<SafeJourneyPlanSimpleEventBaseSegment> OnSafeJourneyPlanStatusChangeReceived;
        public event MccDataReceived<SendMessageToUnitSegment> OnSafeJourneyMessageReceived;
        public event MccDataReceived<SendFleetTrailersSegment> OnFleetTrailersReceived;
        public event MccDataReceived<IList> OnDefectTemplateListReceived;
        public event MccDataReceived<IList> OnIncidentTemplateListReceived;
        public event MccDataReceived OnPreTripTemplate;
        public event MccDataReceived OnPostTripTemplate;
        public event NewTalon3rdPartyAppToDownload OnNewTalon3rdPartyAppToDownload;
        public event MccDataReceived<IList> OnFuelTypesListReceived;
        public event MccDataReceived<DefectsSegment> OnDefectsReceived;
        public event MccDataReceived<UnitCreatedDefectAckSegment> OnUnitCreatedDefectAck;
        public event MccDataReceived<DefectExtraDataSegment> OnDefectExtraDataReceived;
        public event MccDataReceived<IncidentsSegment> OnIncidentsReceived;
        public event MccDataReceived<UnitCreatedIncidentAckSegment> OnUnitCreatedIncidentAck;
        public event MccDataReceived<IncidentExtraDataSegment> OnIncidentExtraDataReceived;
        public event MccDataReceived<EventRefreshSegment> OnEventRefreshReceived;
        public event MccDataReceived<RequestListAckSegment> OnRequestListAckSegmentReceived;
        public event MccDataReceived<DefectsForAssetSegment> OnDefectsForAssetReceived;
        public event MccDataReceived<IncidentsForAssetSegment> OnIncidentsForAssetReceived;
        public event MccDataReceived<AssociationSyncSegment> OnAssociationSyncReceived;
        public event MccDataReceived<AssociationRefreshSegment> OnAssociationRefreshReceived;
        public event MccDataReceived<AssociationWarningSegment> OnAssociationWarningReceived;

        #endregion

        #region IMccDataHandler Members

        /// <summary>
        /// What keep alive time the handler is using
        /// </summary>
        public int KeepAliveSeconds
        {
            // Integer division truncates, so 60000 ms reads as 60.
            get { return _keepAliveMilliSeconds/1000; }
        }

        /// <summary>
        /// Current login status
        /// </summary>
        public LoginStatus Status
        {
            get { return _status; }
            protected set { _status = value; }
        }

        /// <summary>
        /// Get the last login/logoff gpstime from the last reply
        /// </summary>
        public virtual DateTime LastLoginLogoffGpsTime
        {
            get { return DateTime.MinValue; }
            set { }
        }

        /// <summary>
        /// Get the last login/logoff time from the last reply
        /// </summary>
        public virtual int LastLoginLogoffTime
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Get the last driver id sent
        /// </summary>
        public virtual int DriverID
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Send a login packet to the MCC
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="odometer"></param>
        /// <param name="terminalLogin"></param>
        public void Login(string username, string password, int odometer, bool terminalLogin)
        {
            // Only the Gprs state, or Satellite while the satellite link reads Connected_On,
            // builds a login packet. Every other handled state reports NO_MCC_CONNECTION to
            // screens straight away.
            CommsState state = _commsService.CurrentCommsState;
            // A comms state that no case handles falls out of the switch silently: no packet is
            // built and no event fires.
            switch (state)
            {
                // GprsWithQueue is refused here as if there were no connection at all.
                case CommsState.GprsWithQueue:
                case CommsState.None:
                    _log.DebugFormat("Comms state {0}, fire NO_CONNECTION event", state);
                    // skipCheckForLoginPackets is true here, so the failure always reaches screens
                    // even when login packets are still queued.
                    FireLoginStatusChanged(false, NO_MCC_CONNECTION, true);
                    return;

                case CommsState.Gprs:
                    CreateLoginPacket(username, password, odometer, terminalLogin);
                    return;

                case CommsState.Satellite:
                    if (_commsService.SatelliteStatus == TriStateStatus.Connected_On)
                    {
                        CreateLoginPacket(username, password, odometer, terminalLogin);
                        return;
                    }
                    _log.DebugFormat("Comms state {0}, satStatus {1}, fire NO_CONNECTION event", state, _commsService.SatelliteStatus);
                    FireLoginStatusChanged(false, NO_MCC_CONNECTION, true);
                    return;
            }
        }

        private bool _logoutOnReboot;
        private int _logoutOnRebootOdometer;

        /// <summary>
        /// If a login is failing we block packets in the queue. This will allow them to be sent
        /// </summary>
        public void LogoutOnReboot(int odometer)
        {
            if (_unitKey == null)
            {
                _logoutOnReboot = true;
                _logoutOnRebootOdometer = odometer;
                return;
            }
            // With a unit key already known, the logout goes out immediately and fromBase is
            // false.
            Logout(odometer, false);
        }

        /// <summary>
        /// Send a logout packet to the MCC
        /// </summary>
        /// <param name="odometer"></param>
        /// <param name="fromBase"></param>
        public abstract void Logout(int odometer, bool fromBase = false);

        /// <summary>
        /// Access to the current login data
        /// </summary>
        public LoginResponseData LoginData
        {
            get { return _loginData; }
            protected set { _loginData = value; }
        }

        /// <summary>
        /// Flag which tells screens if general free dial is allowed
        /// </summary>
        public bool AllowFreeDial
        {
            get { return _allowFreeDial; }
            protected set
            {
                if (_allowFreeDial != value)
                {
                    _allowFreeDial = value;
                    FireAllowFreeDialChanged();
                }
            }
        }

        /// <summary>
        /// Send user answers to questions for the mcc
        /// </summary>
        /// <param name="answers"></param>
        /// <param name="preTrip"></param>
        public abstract void SendTripAnswers(AnsweredQuestions answers, bool preTrip);

        /// <summary>
        /// Send a request to send user templated trip answers for the mcc to use
        /// </summary>
        /// <param name="answers"></param>
        /// <param name="preTrip"></param>
        public virtual void SendTripTemplateAnswers(List<TripTemplateItemAnswer> answers, bool preTrip)
        {
        }

        /// <summary>
        /// Send a report of a phone call or SMS
        /// </summary>
        /// <param name="callType"></param>
        /// <param name="callTime"></param>
        /// <param name="phoneNumber"></param>
        /// <param name="simCardNumber"></param>
        /// <param name="smsMessage"></param>
        public abstract void SendPhoneCallReport(PhoneCallTypes callType, int callTime, string phoneNumber, string simCardNumber, string smsMessage);

        /// <summary>
        /// Send a break event
        /// </summary>
        /// <param name="breakType"></param>
        public virtual void SendBreakEvent(BreakEventType breakType)
        {
        }

        /// <summary>
        /// Send a fuel purchase report
        /// </summary>
        /// <param name="listId"></param>
        /// <param name="listVersion"></param>
        /// <param name="fuelStationId"></param>
        /// <param name="pricePerLitre"></param>
        /// <param name="numberOfLitres"></param>
        /// <param name="totalCost"></param>
        /// <param name="odometer"></param>
        /// <param name="fuelTypeUniqueKey"></param>
        public abstract void SendFuelReport(int listId, int listVersion, int fuelStationId, float pricePerLitre, float numberOfLitres, float totalCost, int odometer, int fuelTypeUniqueKey);

        /// <summary>
        /// Sends a packet to confirm that a message has been read by the driver
        /// </summary>
        /// <param name="id"></param>
        public abstract void MessageRead(int id);

        /// <summary>
        /// Sends a packet to tell the mcc that the driver has replied to a message
        /// </summary>
        /// <param name="id"></param>
        /// <param name="message"></param>
        public abstract void ReplyToMessage(int id, string message);

        /// <summary>
        /// Sends a packet to tell the mcc that the driver has sent a predefined message
        /// </summary>
        /// <param name="listId"></param>
        /// <param name="version"></param>
        /// <param name="id"></param>
        public abstract void SendPreDefined(int listId, int version, int id);

        /// <summary>
        /// Sends a driver message to the mcc
        /// </summary>
        /// <param name="message"></param>
        public abstract void SendMessage(string message);

        /// <summary>
        /// Sends an e-mail request to the Mcc
        /// </summary>
        /// <param name="emailAddress"></param>
        /// <param name="message"></param>
        public abstract void SendEmail(string emailAddress, string message);

        /// <summary>
        /// Sends a request for the Mcc to send e-mails about the job
        /// </summary>
        /// <param name="emailFlag"></param>
        /// <param name="dispatchId"></param>
        /// <param name="legId"></param>
        public abstract void SendJobAlertMessage(EMailFlag emailFlag, int dispatchId, int legId, LegTypes legType);

        /// <summary>
        /// Sends a packet to tell the mcc about a site arrival
        /// </summary>
        /// <param name="dispatchId"></param>
        /// <param name="legId"></param>
        public abstract void SendArriveSitePacket(int dispatchId, int legId, ArriveTypes arrive, LegTypes legType);

        /// <summary>
        /// Sends a packet to inform MCC about a lunch break
        /// </summary>
        /// <param name="started"></param>
        /// <param name="breakTime"></param>
        public abstract void SendLunchBreak(bool started, DateTime breakTime, BreakType breakType = BreakType.Lunch);

        /// <summary>
        /// Sends a packet to tell the mcc about the driver starting or stopping non driving work time
        /// </summary>
        /// <param name="started"></param>
        /// <param name="eventTime"></param>
        public abstract void SendNonDrivingWork(bool started, DateTime eventTime);

        /// <summary>
        /// Sends a packet to tell the mcc that a leg has been completed
        /// </summary>
        /// <param name="leg"></param>
        public abstract void SendLegCompleted(ILeg leg);

        /// <summary>
        /// Sends a request to other drivers MCC to see if they have a trailer
        /// </summary>
        /// <param name="trailerId"></param>
        /// <param name="esn"></param>
        public abstract void SendTrailerQuery(int trailerId, byte[] esn);

        /// <summary>
        /// A new driver address has been entered on the unit
        /// </summary>
        /// <param name="entry"></param>
        public abstract void NewDriverAddress(AddressItem entry);

        /// <summary>
        /// Delete driver address
        /// </summary>
        /// <param name="id"></param>
        public abstract void DeleteDriverAddress(int id);

        /// <summary>
        /// Send a packet to tell the mcc that asset usage has begun or ended
        /// </summary>
        /// <param name="startUsage"></param>
        /// <param name="listVersion"></param>
        /// <param name="usageId"></param>
        public abstract void SendVehicleUsageReport(bool startUsage, int listVersion, int usageId);

        /// <summary>
        /// Sends a packets to tell the MCC we have read the job details
        /// </summary>
        /// <param name="dispatchId"></param>
        public abstract void SendJobReadByDriver(int dispatchId);

        public abstract void SendPredefinedFunctionResult(PredefinedFunction id, bool complete, byte[] result);

        /// <summary>
        /// Sends a request packet for a list ID
        /// </summary>
        /// <param name="listId"></param>
        /// <param name="currentVersion"></param>
        public abstract void SendListRequest(ListId listId, int currentVersion);

        /// <summary>
        /// Sends a packet to tell the mcc that a job leg action has been completed
        /// </summary>
        /// <param name="completedAction"></param>
        public abstract void SendLegActionCompleted(ICompetedAction completedAction, int dispatchId, int legId);

        /// <summary>
        /// Sends a request to tell the mcc to create a new leg
        /// </summary>
        /// <param name="leg"></param>
        public abstract void SendCreateNewLeg(ILeg leg, int customerId, ListId customerListId);

        /// <summary>
        /// Send a request to create a new leg action
        /// </summary>
        /// <param name="dispatchId"></param>
        /// <param name="legAction"></param>
        /// <param name="completedLegAction"></param>
        public virtual void SendCreateNewLegAction(int dispatchId, ILegAction legAction, ICompetedAction completedLegAction)
        {
        }

        /// <summary>
        /// Send a leg action status change packet
        /// </summary>
        /// <param name="legAction"></param>
        public abstract void SendLegActionStatusChanged(ILegAction legAction, int dispatchId);

        /// <summary>
        /// Send a request to create a new job action
        /// </summary>
        /// <param name="jobAction"></param>
        /// <param name="completedJobAction"></param>
        public virtual void SendCreateNewJobAction(IJobAction jobAction, ICompletedJobAction completedJobAction)
        {
        }

        /// <summary>
        /// Send a request from the unit to create a new job
        /// </summary>
        /// <param name="templateId"></param>
        /// <param name="templateListId"></param>
        /// <param name="job"></param>
        /// <param name="legInfo"></param>
        /// <param name="customerId"></param>
        /// <param name="customerListId"></param>
        public virtual void SendCreateNewJob(int templateId, ListId templateListId, IJob job, List<UnitCreateJobSegment.NewLegInfo> legInfo, int customerId, ListId customerListId)
        {
        }

        /// <summary>
        /// Send a request to start a new job transaction
        /// </summary>
        /// <param name="dispatchId"></param>
        public virtual void SendStartJobTransaction(int dispatchId)
        {
        }


        /// <summary>
        /// Send a request to the stop the job transaction
        /// </summary>
        /// <param name="dispatchId"></param>
        public virtual void SendStopJobTransaction(int dispatchId)
        {
        }

        /// <summary>
        /// Send a job action status changed packet
        /// </summary>
        /// <param name="jobAction"></param>
        public virtual void SendJobActionStatusChanged(IJobAction jobAction, int dispatchId)
        {
        }

        /// <summary>
        /// Send a job action completed 
        /// </summary>
        /// <param name="completedAction"></param>
        public virtual void SendJobActionCompleted(ICompletedJobAction completedAction, int dispatchId)
        {
        }

        /// <summary>
        /// Send a job status changed packet
        /// </summary>
        /// <param name="jobStatus"></param>
        public virtual void SendJobStatusChanged(int dispatchId, JobStatus jobStatus)
        {
        }

        /// <summary>
        /// Send a leg status changed packet
        /// </summary>
        /// <param name="leg"></param>
        public virtual void SendLegStatusChanged(ILeg leg)
        {
        }

        /// <summary>
        /// Send a leg info changed packet
        /// </summary>
        /// <param name="leg"></param>
        public virtual void SendUpdateLegInfo(ILeg leg)
        {
        }

        /// <summary>
        /// Send a leg action info changed packet
        /// </summary>
        /// <param name="legAction"></param>
        /// <param name="completedLegAction"></param>
        public virtual void SendUpdateLegAction(int dispatchId, ILegAction legAction, ICompetedAction completedLegAction)
        {
        }

        /// <summary>
        /// Request history from the MCC
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        public virtual void SendRequestJobHistory(DateTime startTime, DateTime endTime)
        {
        }

        /// <summary>
        /// Request details for a job ID from history
        /// </summary>
        /// <param name="dispatchId"></param>
        public virtual void SendRequestDetailedJobHistory(int dispatchId)
        {
        }

        /// <summary>
        /// Requests the creation of new restricted load(s)
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="customerList"></param>
        /// <param name="containers"></param>
        public virtual void SendCreateContainerJobRequest(int customerId, ListId customerList, List<string> containers)
        {
        }

        /// <summary>
        /// Send a request to start a new association
        /// </summary>
        /// <param name="asset"></param>
        public virtual void StartAssociation(Association asset)
        {
        }

        /// <summary>
        /// Endss an existing association
        /// </summary>
        /// <param name="asset"></param>
        public virtual void EndAssociation(Association asset)
        {
        }

        /// <summary>
        /// Requests the defects that have been reported against the slave asset
        /// </summary>
        public virtual void RequestAssetsDefects(int assetUniqueId, int slavefleetId, int slaveVehicleId)
        {
        }

        /// <summary>
        /// Requests the incidents that have been reported against the slave asset
        /// </summary>
        public virtual void RequestAssetsIncidents(int assetUniqueId, int slavefleetId, int slaveVehicleId)
        {
        }

        /// <summary>
        /// Whether we are resending a cache login
        /// </summary>
        public bool IsLoginCacheBeingProcessed
        {
            get { return _isLoginCacheBeingProcessed; }
            set { _isLoginCacheBeingProcessed = value; }
        }

        /// <summary>
        /// Send a login packet using cached login data
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="odometer"></param>
        /// <param name="cachedLoginData"></param>
        /// <param name="allowFreeDial"></param>
        public virtual void SendCachedLoginPacket(string username, string password, int odometer, LoginResponseData cachedLoginData, bool allowFreeDial, bool terminalLogin)
        {
            // The cached data and free-dial flag are set before the packet is built, so a reply
            // handled during CreateLoginPacket already sees them. _allowFreeDial is written
            // directly, so OnAllowFreeDialChanged does not fire here.
            LoginData = cachedLoginData;
            _isLoginCacheBeingProcessed = true;
            _allowFreeDial = allowFreeDial;
            CreateLoginPacket(username, password, odometer, terminalLogin);
        }

        /// <summary>
        /// Something has gone wrong, clear the cached login flag
        /// </summary>
        public void ClearCachedLogin()
        {
            // This resets both login-tracking fields together. It runs on Initialise and whenever
            // the fleet, vehicle or unit key changes.
            _awaitingLoginResponse = MccDataHandlerLoginStatus.NoLogin;
            _isLoginCacheBeingProcessed = false;
        }

        /// <summary>
        /// if we re-login, we can reuse the mcc login data
        /// </summary>
        /// <param name="loginData"></param>
        /// <param name="allowFreeDial"></param>
        /// <param name="userName"></param>
        public virtual void ReUseLoginProperties(LoginResponseData loginData, bool allowFreeDial, string userName)
        {
            _loginData = loginData;
            // The property is used here instead of the field, so screens get
            // OnAllowFreeDialChanged when the value actually differs.
            AllowFreeDial = allowFreeDial;
            UserName = userName;
            // Status is set to LoggedIn directly, without any exchange with the MCC.
            _status = LoginStatus.LoggedIn;
        }

        /// <summary>
        /// Kill the login attempt
        /// </summary>
        public void CancelLogin()
        {
            // skipCheckForLoginPackets is false, but because NO_MCC_CONNECTION is passed, the
            // queue check is still skipped and the event always fires.
            FireLoginStatusChanged(false, NO_MCC_CONNECTION, false);
        }

        /// <summary>
        /// Access response timer
        /// </summary>
        public void SetResponseTimer(ResponseTimer timer)
        {
            // Each call adds another ResponseTimedOut handler, and earlier handlers are never
            // removed. Calling this twice on the same timer makes every timeout run twice.
            _timer = timer;
            _timer.ResponseTimedOut += TimerResponseTimedOut;
        }


        /// <summary>
        /// The fleet or vehicle has changed, we can now send stuff to the unit
        /// </summary>
        /// <param name="fleetId"></param>
        /// <param name="vehicleId"></param>
        /// <param name="unit"></param>
        ///<param name="unitFirstInitialised"></param>
        public void UpdateFleetAndVehicle(int fleetId, int vehicleId, UnitKey unit, bool unitFirstInitialised)
        {
            bool changed = false;

            // The unit key is compared with !=, which is reference inequality unless UnitKey
            // overloads the operator.
            if (_fleetId != fleetId || _vehicleId != vehicleId || _unitKey != unit)
            {
                changed = true;
            }

            _log.DebugFormat("Changed = {0}, fireEvent = {1}, _mobileId = {2}, mobileId = {3}", changed, unitFirstInitialised,
                _unitKey, unit);
            
            // The new values are stored before any logout is sent below, so that logout goes out
            // under the new fleet, vehicle and unit.
            _fleetId = fleetId;
            _vehicleId = vehicleId;
            _unitKey = unit;

            if (changed)
            {
                // A change of identity invalidates any login still being waited on, so the
                // cached-login state is dropped first.
                ClearCachedLogin();
                // This sends the logout that was deferred by LogoutOnReboot while no unit key
                // existed.
                if (_logoutOnReboot)
                {
                    _logoutOnReboot = false;
                    Logout(_logoutOnRebootOdometer);
                }

                // send any packets we have cached, keep alive etc
                SetTimer(2000, KEEP_ALIVE_COOKIE);
                // The asset report is scheduled 30 s out, and it is re-armed in 30 s steps while
                // the build number is still 0.0.
                SetTimer(30000, SEND_ASSET_COOKIE);
            }
            // This fires whenever the caller marks first initialisation, even when nothing
            // changed.
            if (unitFirstInitialised && OnMccDataHandlerInitialised != null)
            {
                _log.Debug("Fire Mcc Data Handler Event");
                OnMccDataHandlerInitialised();
            }
        }

        /// <summary>
        /// Dispose the interface, normally means it will be recreated
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// The chanel for the MCC
        /// </summary>
        public int Channel
        {
            get { return _channel; }
            set { _channel = value; }
        }

        #endregion

        public abstract InterfaceType InterfaceType { get; }

        #region Generic protocol


        /// <summary>
        /// Raised for a MCC packet that needs to be send
        /// </summary>
        public event SendMessageToMcc OnSendMessageToMcc;

        /// <summary>
        /// Send a keep alive
        /// </summary>
        protected abstract void KeepAlive();

        /// <summary>
        /// Send a version info packet
        /// </summary>
        protected abstract void SendAssetPacket();

        #endregion

        /// <summary>
        /// Creates the generic protocol login Packet
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="odometer"></param>
        /// <param name="terminalLogin"></param>
        protected abstract void CreateLoginPacket(string username, string password, int odometer, bool terminalLogin);

        #region Download Provider

        /// <summary>
        /// Requests the download header for the named download provider
        /// <param name="name">the name of the dowload provider</param>
        /// <param name="packageName">optional package name - in the case for example for Android apk's to download</param>
        /// </summary>
        public abstract void RequestDownloadHeader(string name, string packageName);

        /// <summary>
        /// Retrieves and verifies whether the download for the named provider has completed
        /// </summary>
        public abstract void RetrieveVerify(string name);

        /// <summary>
        /// Retrieves and downloads the next requested segment for the named provider
        /// </summary>
        public abstract void DownloadNextSegment(string name, int segmentNumber);

        #endregion

        /// <summary>
        /// Normally the talon only accepts generic protent data when it is logged in.
        /// Set this to true and the data will be accepted on channel 16 without being logged in
        /// see muliple login states
        /// </summary>
        public abstract bool ReceiveOldProtocolPacketsOnDefaultChannel { get; }

        public abstract bool ParseDataPacket(byte[] payloadData);

        public abstract bool AcknowledgeReceived(IMccPacket packet);

        public abstract bool PayloadRetryFail(IMccPacket packet);

        public abstract bool IsKeepAlive(IMccPacket packet);


        protected GpsLocation GpsPosition
        {
            get { return _gpsPosition; }
        }

        protected bool HasGps
        {
            get { return _hasGps; }
        }

        public MccDataHandlerLoginStatus AwaitingLoginResponse
        {
            get { return _awaitingLoginResponse; }
            protected set { _awaitingLoginResponse = value; }
        }

        protected string UserName
        {
            get { return _username; }
            set { _username = value; }
        }

        protected int FleetId
        {
            get { return _fleetId; }
        }

        protected int VehicleId
        {
            get { return _vehicleId; }
        }

        protected UnitKey Unit
        {
            get { return _unitKey; }
        }

        protected int KeepAliveMilliSeconds
        {
            get { return _keepAliveMilliSeconds; }
        }


        #region IProvider Members

        public virtual void Initialise(string name, IConfigSection configSection)
        {
            _name = name;
            // A missing Channel entry defaults to -1.
            _channel = configSection["Channel", -1];
            _hasGps = false;
            _status = LoginStatus.LoggedOut;
            _allowFreeDial = false;
            // The keep-alive defaults to 60 s until a profile or M16 value replaces it.
            _keepAliveMilliSeconds = 60*1000;
            ClearCachedLogin();
            // The handler subscribes to its own predefined-function event so that it can answer
            // SendAssetDetails requests itself.
            OnPredefinedFunction += PredefinedFunctionStarted;
        }


        public string Name
        {
            get { return _name; }
        }

        public string Description
        {
            get { return string.Format("interface for {0}", _name); }
        }

        #endregion

        #region IVersion Members

        public string VersionNumber
        {
            get { return string.Format("{0}.{1}", MajorNumber, MinorNumber); }
        }

        public int MajorNumber
        {
            get { return GetType().Assembly.GetName().Version.Major; }
        }

        public int MinorNumber
        {
            get { return GetType().Assembly.GetName().Version.Minor; }
        }

        public DateTime Date
        {
            get { return new FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime; }
        }

        #endregion

        /// <summary>
        /// Cookies are matched with Equals against the string constants, so only these two cookie
        /// values do anything. Any other cookie is ignored.
        /// </summary>
        private void TimerResponseTimedOut(object cookie, object data)
        {
            if (cookie.Equals(KEEP_ALIVE_COOKIE))
            {
                KeepAlive();
                return;
            }
            if (cookie.Equals(SEND_ASSET_COOKIE))
            {
                // A build number of 0.0 means the status model is not populated yet, so the asset
                // report is postponed rather than sent with empty version data.
                if (_statusModel.BuildMajor == 0 && _statusModel.BuildMinor == 0)
                {
                    // this takes 14 seconds on a cold load
                    SetTimer(30000, SEND_ASSET_COOKIE);
                    return;
                }
                SendAssetPacket();
            }
        }

        /// <summary>
        /// After the first fix, _hasGps stays true, and GpsPosition holds the most recent location
        /// received.
        /// </summary>
        private void GPRMCReceived(GpsLocation position)
        {
            _hasGps = true;
            _gpsPosition = position;
        }

        /// <summary>
        /// The byte order here is the asset packet layout, so fields must not be reordered, added
        /// or dropped unless the receiver changes too. Build numbers are cast to byte, which keeps
        /// only the low 8 bits.
        /// </summary>
        protected void BuildAssetPacket(ByteStreamWriter writer)
        {
            writer.WriteByte((byte) (_statusModel.BuildMajor));
            writer.WriteByte((byte) (_statusModel.BuildMinor));
            // Strings are written as ASCII followed by the 0x12 delimiter byte.
            writer.WriteASCIIStringDelimited(_statusModel.BuildName, -1, 0x12);
            writer.WriteByte(0);
            writer.WriteByte(0);
            writer.WriteByte(0);
            writer.WriteByte(0);
            // This is an empty delimited string, so the delimiter is written alone. The four zero
            // bytes before it are fixed placeholders that keep the layout.
            writer.WriteASCIIStringDelimited("", -1, 0x12);

			// Each named assembly adds exactly two bytes, major then minor. A file that cannot be
			// loaded writes 0,0, so the packet length stays the same.
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Shell.exe");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.API.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Core.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Core.UI.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Gui.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.IAP.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Jobs.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Map.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.PreTrip.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Resources.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Screen.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Route.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.WebService.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Sys.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Services.Phone.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Services.DownloadUpdates.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.Platform.CE.dll");

            writer.WriteByte((byte) (Environment.OSVersion.Version.Major));
            writer.WriteByte((byte) (Environment.OSVersion.Version.Minor));
            // Only the drive named C:\ is reported. If there is none, both sizes are sent as 0.
            DriveInfo[] drives = DriveInfo.GetDrives();
            int totalSize = 0;
            int availableFreeSpace = 0;
            foreach (DriveInfo drive in drives)
            {
                if (drive.Name.Equals(@"C:\"))
                {
                    // Byte counts are divided by 1048576 to give whole megabytes. For example,
                    // 4294967296 bytes becomes 4096.
                    totalSize = (int) (drive.TotalSize/1048576);
                    availableFreeSpace = (int) (drive.AvailableFreeSpace/1048576);
                }
            }
            writer.Write4ByteInteger(totalSize); // total memory
            writer.Write4ByteInteger(availableFreeSpace); // free RAM
            // These trailing zero fields keep the fixed packet size.
            writer.Write2ByteInteger(0); // not supported
            writer.Write4ByteInteger(0); // not supported
        }

        /// <summary>
        /// Any load failure is swallowed and shows up as version 0.0.
        /// </summary>
        private void WriteAssemblyVersionNumber(ByteStreamWriter writer, string assemblyName)
        {
            try
            {
                Assembly a = Assembly.LoadFrom(SatelliteFile.ResolveFileName(assemblyName));
                writer.WriteByte((byte) (a.GetName().Version.Major));
                writer.WriteByte((byte) (a.GetName().Version.Minor));
                _log.DebugFormat("{0} = {1}.{2}", assemblyName, a.GetName().Version.Major, a.GetName().Version.Minor);
            }
            catch (Exception)
            {
                writer.WriteByte(0);
                writer.WriteByte(0);
            }
        }

        /// <summary>
        /// Login and logout results are passed to screens through this method. The event is held
        /// back when a genuine result arrives while more login or logout packets are still queued,
        /// because those later responses will decide the final state.
        /// </summary>
        protected void FireLoginStatusChanged(bool success, string message, bool skipCheckForLoginPackets)
        {
            bool anotherLoginLogoutPacketQueued = false;
            // When skipCheckForLoginPackets is true, the event always fires, whatever is left in
            // the queue.
            if (!skipCheckForLoginPackets) // skip if we want to cancel the login - it has failed on the mcc, the screen is closed, don't send any more packets to the mcc
            {
                // NO_MCC_CONNECTION is matched by value, so any caller passing this text is
                // treated as a local failure and never holds the event back.
                if (!NO_MCC_CONNECTION.Equals(message)) // no connection is a 'fake' success, only send another login/logout if the success is genuine
                {
                    anotherLoginLogoutPacketQueued = _commsService.IsMoreLoginLogoutPacketsInQueue; // if we receive a success login/logout and there are multiple login/logout packets in queue, don't fire an event, we'll send another login packet and handle those responses
                }
            }
            // With no subscribers, the result is dropped silently. Nothing is retried or stored.
            if (OnMccLoginStatus != null && !anotherLoginLogoutPacketQueued)
			{
				OnMccLoginStatus(success, message);
			}
        }

        protected void FirePhoneBookChanged(object data, int ownerId)
        {
            if (OnPhoneBook != null)
                OnPhoneBook(data, ownerId);
        }

        protected void FirePreTrip(object data)
        {
            if (OnPreTrip != null)
                OnPreTrip(data);
        }

        protected void FirePostTrip(object data)
        {
            if (OnPostTrip != null)
                OnPostTrip(data);
        }

        protected void FireDivisionChanged(object data)
        {
            if (OnDivisionList != null)
                OnDivisionList(data);
        }

        protected void FireDelayReasonChanged(object data)
        {
            if (OnDelayReasonList != null)
                OnDelayReasonList(data);
        }

        protected void FireRejectReasonChanged(object data)
        {
            if (OnRejectReasonList != null)
                OnRejectReasonList(data);
        }

        protected void FirePalletTypeChanged(object data)
        {
            if (OnPalletTypeList != null)
                OnPalletTypeList(data);
        }

        protected void FireTrailerChanged(object data)
        {
            if (OnTrailerList != null)
                OnTrailerList(data);
        }

        protected void FireVehicleUsageChanged(object data)
        {
            if (OnVehicleUsageList != null)
                OnVehicleUsageList(data);
        }

        protected void FirePreDefinedMessagesChanged(object data)
        {
            if (OnPredefinedMessagesList != null)
                OnPredefinedMessagesList(data);
        }

        protected void FireGenericListChanged(object data)
        {
            if (OnGenericList != null)
                OnGenericList(data);
        }

        protected void FireJobTemplateChanged(object data)
        {
            if (OnJobTemplates != null)
                OnJobTemplates(data);
        }

        protected void FireFuelTypesList(IList data)
        {
            if (OnFuelTypesListReceived != null)
                OnFuelTypesListReceived(data);
        }

        protected void FireJob(object data, int ownerId)
        {
            if (OnJob != null)
                OnJob(data, ownerId);
        }

        protected void FireLegs(object data)
        {
            if (OnLegs != null)
                OnLegs(data);
        }

        protected void FireNewLegIds(object data)
        {
            if (OnNewLegIds != null)
                OnNewLegIds(data);
        }

        protected void FireNewJobActionIds(object data)
        {
            if (OnNewJobActionIds != null)
                OnNewJobActionIds(data);
        }

        protected void FireNewLegActionIds(object data)
        {
            if (OnNewLegActionIds != null)
                OnNewLegActionIds(data);
        }

        protected void FireDeleteJob(int dispatchId, string message)
        {
            if (OnDeleteJob != null)
                OnDeleteJob(dispatchId, message);
        }

        protected void FireDeleteLeg(int dispatchId, List<int> legIds, string message)
        {
            if (OnDeleteLegs != null)
                OnDeleteLegs(dispatchId, legIds, message);
        }

        protected void FireDriverMessage(int id, string message, bool reply, string name, string address,
                                         string phoneNumber,
                                         double latitude, double longitude, DateTime expireDate)
        {
            if (OnDriverMessage != null)
                OnDriverMessage(id, message, reply, name, address, phoneNumber, latitude, longitude, expireDate);
        }

        protected void FireTrailerQueryReply(object data)
        {
            if (OnTrilerQueryReply != null)
                OnTrilerQueryReply(data);
        }

        protected void FirePickupQuestions(object data)
        {
            if (OnPickupQuestions != null)
                OnPickupQuestions(data);
        }

        protected void FireDeliveryQuestions(object data)
        {
            if (OnDeliveryQuestions != null)
                OnDeliveryQuestions(data);
        }

        protected void FireAddressBookChanged(object data, int ownerId)
        {
            if (OnAddressBook != null)
                OnAddressBook(data, ownerId);
        }

        protected void FireFuelStations(object data)
        {
            if (OnFuelStations != null)
                OnFuelStations(data);
        }

        protected void FireFleetEmailChanged(object data, int ownerId)
        {
            if (OnFleetEmailAddress != null)
                OnFleetEmailAddress(data, ownerId);
        }

        protected void FireDriverEmailChanged(object data, int ownerId)
        {
            if (OnDriverEmailAddress != null)
                OnDriverEmailAddress(data, ownerId);
        }

        protected void FirePredefinedFunction(PredefinedFunction function, bool start, byte[] parameters)
        {
            if (OnPredefinedFunction != null)
                OnPredefinedFunction(function, start, parameters);
        }

        protected void FirePacketReceivedEvent(DateTime time, MCCPacketType packet)
        {
            if (OnPacketReceived != null)
                OnPacketReceived(time, packet);
        }

        protected void FireAllowFreeDialChanged()
        {
            if (OnAllowFreeDialChanged != null)
                OnAllowFreeDialChanged(_allowFreeDial);
        }

        protected void FireJobHistory(object data)
        {
            if (OnJobHistory != null)
                OnJobHistory(data);
        }

        protected void FireJobHistoryDetailed(object data)
        {
            if (OnJobHistoryDetailed != null)
                OnJobHistoryDetailed(data);
        }

        protected void FireErrorMessage(LogisticsErrorCodes errorCode, string message, byte[] associatedData)
        {
            if (OnErrorMessage != null)
                OnErrorMessage(errorCode, message, associatedData);
        }

        protected void FireMassSchemeList(object data)
        {
            if (OnMassSchemeList != null)
                OnMassSchemeList(data);
        }

        protected void FireIncidentTemplateList(IList list)
        {
            if (OnIncidentTemplateListReceived != null)
                OnIncidentTemplateListReceived(list);
        }

        protected void FirePreTripTemplateList(IList list)
        {
            if (OnPreTripTemplate != null)
                OnPreTripTemplate(list);
        }

        protected void FirePostTripTemplateList(IList list)
        {
            if (OnPostTripTemplate != null)
                OnPostTripTemplate(list);
        }

        protected void FireDefectTemplateList(IList list)
        {
            if (OnDefectTemplateListReceived != null)
                OnDefectTemplateListReceived(list);
        }

        protected void FireMultiList(object data)
        {
            if (OnMultiList != null)
                OnMultiList(data);
        }

        /// <summary>
        /// Only the first element of the array is passed on. An empty array throws
        /// IndexOutOfRangeException when a subscriber exists.
        /// </summary>
        protected void FireAssociationChanged(object[] obj)
        {
            if (OnAssociationChanged != null)
                OnAssociationChanged(obj[0]);
        }

        protected void FireAssociationError(object[] obj)
        {
            if (OnAssociationError != null)
                OnAssociationError(obj[0]);
        }

        protected void FireDocumentManifest(object data, int fleetId, int vehicleId)
        {
            if (OnDocumentManifest != null)
                OnDocumentManifest(data, fleetId, vehicleId);
        }

        protected void FireSafeJourneyPlanReceived(SafeJourneyPlanSegment data)
        {
            if (OnSafeJourneyPlanReceived != null)
                OnSafeJourneyPlanReceived(data);
        }

        protected void FireSafeJourneyPlanStatusChangeReceived(SafeJourneyPlanSimpleEventBaseSegment data)
        {
            if (OnSafeJourneyPlanStatusChangeReceived != null)
                OnSafeJourneyPlanStatusChangeReceived(data);
        }

        protected void FireSafeJourneyMessageReceived(SendMessageToUnitSegment data)
        {
            if (OnSafeJourneyMessageReceived != null)
                OnSafeJourneyMessageReceived(data);
        }

        protected void FireFleetTrailersReceived(SendFleetTrailersSegment data)
        {
            if (OnFleetTrailersReceived != null)
                OnFleetTrailersReceived(data);
        }

        protected void FireDefectsReceived(DefectsSegment data)
        {
            if (OnDefectsReceived != null)
                OnDefectsReceived(data);
        }

        protected void FireEventRefreshReceived(EventRefreshSegment data)
        {
            if (OnEventRefreshReceived != null)
                OnEventRefreshReceived(data);
        }

        protected void FireUnitCreatedDefectAckReceived(UnitCreatedDefectAckSegment data)
        {
            if (OnUnitCreatedDefectAck != null)
                OnUnitCreatedDefectAck(data);
        }

        protected void FireDefectExtraDataReceived(DefectExtraDataSegment data)
        {
            if (OnDefectExtraDataReceived != null)
                OnDefectExtraDataReceived(data);
        }

        protected void FireUnitCreatedIncidentAckReceived(UnitCreatedIncidentAckSegment data)
        {
            if (OnUnitCreatedIncidentAck != null)
                OnUnitCreatedIncidentAck(data);
        }

        protected void FireIncidentsReceived(IncidentsSegment data)
        {
            if (OnIncidentsReceived != null)
                OnIncidentsReceived(data);
        }

        protected void FireIncidentExtraDataReceived(IncidentExtraDataSegment data)
        {
            if (OnIncidentExtraDataReceived != null)
                OnIncidentExtraDataReceived(data);
        }

        protected void FireRequestListAckSegmentReceived(RequestListAckSegment data)
        {
            if (OnRequestListAckSegmentReceived != null)
                OnRequestListAckSegmentReceived(data);
        }

        protected void FireDefectsForAssetReceived(DefectsForAssetSegment data)
        {
            if (OnDefectsForAssetReceived != null)
                OnDefectsForAssetReceived(data);
        }

        protected void FireIncidentsForAssetReceived(IncidentsForAssetSegment data)
        {
            if (OnIncidentsForAssetReceived != null)
                OnIncidentsForAssetReceived(data);
        }

        protected void FireAssociationSyncReceived(AssociationSyncSegment data)
        {
            if (OnAssociationSyncReceived != null)
                OnAssociationSyncReceived(data);
        }

        protected void FireAssociationRefreshReceived(AssociationRefreshSegment data)
        {
            if (OnAssociationRefreshReceived != null)
                OnAssociationRefreshReceived(data);
        }

        protected void FireAssociationWarningReceived(AssociationWarningSegment data)
        {
            if (OnAssociationWarningReceived != null)
                OnAssociationWarningReceived(data);
        }

        protected void FireNewTalon3rdPartyAppToDownload(Talon3rdPartyAppVersionInfo appInfo, string downloadUrl)
        {
            if (OnNewTalon3rdPartyAppToDownload != null)
                OnNewTalon3rdPartyAppToDownload(appInfo, downloadUrl);
        }

        /// <summary>
        /// This requires SetResponseTimer to have been called first, otherwise _timer is null.
        /// </summary>
        protected void SetTimer(int time, object cookie)
        {
            _timer.SetTimer(cookie, null, time);
        }


        #region Unit Types Conversions

        /// <summary>
        /// Decodes a packed coordinate: bit 0x10000000 is the sign flag and the rest counts units
        /// of 1/600000 degree. Example: 0x10000000 + 30000000 gives -50.0.
        /// </summary>
        protected double ConvLatLon(uint uiLatLon)
        {
            uint tmpConv = 0;
            double result = 0;
            bool isNegative = false;

            // The sign is a single flag bit, not two's complement, so it must be removed before
            // scaling or the magnitude would come out 268435456 units too large.
            if ((uiLatLon & 0x10000000) == 0x10000000)
            {
                tmpConv = uiLatLon - 0x10000000;
                isNegative = true;
            }
            else
            {
                tmpConv = uiLatLon;
            }

            // Dividing by 600000 turns the unit count back into degrees, because one degree is
            // 600000 units. For example, 90000000 becomes 150.0.
            result = (Convert.ToDouble((tmpConv))/600000);

            if (isNegative)
            {
                result = result*-1;
            }

            return result;
        }

        /// <summary>
        /// Encodes degrees into the packed form that the decoder above reads back. A negative value
        /// stores its magnitude and then adds 0x10000000 as the sign flag.
        /// </summary>
        protected uint ConvLatLon(double dLatLon)
        {
            uint convertedLatlong = 0;

            // Zero takes the positive branch, so it is never encoded with the sign flag set.
            if (dLatLon < 0)
            {
                // Negates before converting, since Convert.ToUInt32 throws on a negative value.
                // Convert.ToUInt32 also rounds to the nearest unit. For example, -50.0 becomes
                // 30000000 units.
                convertedLatlong = Convert.ToUInt32(dLatLon*-1*600000);
                // The magnitude has to stay below 0x10000000 units, about 447 degrees, or it
                // collides with the sign flag. Latitude and longitude ranges stay well inside this
                // limit.
                convertedLatlong = convertedLatlong + 0x10000000;
            }
            else
            {
                convertedLatlong = Convert.ToUInt32(dLatLon*600000);
            }
            return convertedLatlong;
        }

        #endregion


        /// <summary>
        /// Every outgoing packet goes through this method. OnSendMessageToMcc is invoked without a
        /// null check, so a subscriber has to be attached before the first send.
        /// </summary>
        protected void SendMessageToMcc(byte[] data, MCCPacketType packetType, bool oldProtocol)
        {
            OnSendMessageToMcc(data, _channel, packetType, oldProtocol);
            // A logout counts as done as soon as it is handed to the comms layer, without waiting
            // for the MCC to reply. Status flips to LoggedOut and success is reported right away.
            if (packetType == MCCPacketType.Logout)
            {
                Status = LoginStatus.LoggedOut;
                FireLoginStatusChanged(true, null, true);
            }
        }

        protected void LoginPacketAcked()
        {
            _commsService.PackedAcked();
        }

        protected void Resend()
        {
            _commsService.ResendLaskPacket();
        }

        protected bool IsDownloadingSplitPacket
        {
            get { return _commsService.IsDownloadingSplitPacket; }
        }

        protected IModel GetModel(string name)
        {
            return (ServicesList.Instance["Models"] as IModelList).GetModel(name);
        }


        public T GetModel<T>(string modelName) where T : IModel
        {
            return (ServicesList.Instance["Models"] as IModelList).GetModel<T>(modelName);
        }

        /// <summary>
        /// A header is requested only when the named provider exists and is in the READY state.
        /// Every other case is just logged.
        /// </summary>
        protected void CheckDownloadRequest(string name)
        {
            IDownloadUpdateService ds = ServicesList.Instance["DownloadUpdates"] as IDownloadUpdateService;

            if (ds != null)
            {
                IDownloadUpdateProvider provider = ds[name];

                if (provider != null)
                {
                    if (provider.State == DownloadUpdateState.READY)
                    {
                        // An empty package name is sent, since a configuration download needs
                        // none.
                        RequestDownloadHeader(name, string.Empty);
                    }
                    else
                    {
                        _log.DebugFormat("{0} download update provider state is {1}, don't request header",
                            provider.Name, provider.State);
                    }
                }
                else
                {
                    _log.DebugFormat("{0} provider does not exist", name);
                }
            }
            else
            {
                _log.Debug("downloadService does not exist");
            }
        }

        /// <summary>
        /// Only SendAssetDetails is handled. The asset packet is sent, then the function is
        /// reported complete with the single-byte result 1.
        /// </summary>
        void PredefinedFunctionStarted(PredefinedFunction function, bool start, byte[] parameters)
        {
            if (function == PredefinedFunction.SendAssetDetails)
            {
                SendAssetPacket();
                SendPredefinedFunctionResult(function, true, new byte[] {1});
            }
        }

        /// <summary>
        /// Values below 30 s are raised to 30. The stored value and event change only when the
        /// value differs from the current one. For example, 45 becomes 45000 ms.
        /// </summary>
        void KeepAliveSecondsChanged(int seconds)
        {
            if (seconds < 30)
            {
                _log.ErrorFormat("received keep alive time off {0} default to 30", seconds);
                seconds = 30;
            }
            // KeepAliveSeconds uses integer division, so a current value of 90500 ms reads as 90.
            if (KeepAliveSeconds != seconds)
            {
                _keepAliveMilliSeconds = seconds*1000;
                if (OnKeepAliveSecondsChanged != null)
                    OnKeepAliveSecondsChanged(seconds);
            }
        }

        protected virtual void ProfileUpdated()
        {
             CurrentProfileService profileService = (CurrentProfileService) ServicesList.Instance["CurrentProfile"];
             // The profile override KeepAliveTime is used, defaulting to 120 s when it is absent.
             KeepAliveSecondsChanged(profileService.GetOverrideInt("KeepAliveTime", 120));
        }


        /// <summary>
        /// Run wires up the services, so it must come after Initialise and before any login or
        /// timer activity. _commsService stays null until this point.
        /// </summary>
        public void Run()
        {
            _commsService = ServicesList.Instance["Mcc"] as InterfaceCommsService;

            CurrentProfileService profileService = (CurrentProfileService) ServicesList.Instance["CurrentProfile"];
            profileService.OnAndroidConfigUpdated += ProfileService_OnAndroidConfigUpdated;

            IM16Service m16ProfileService = ServicesList.Instance["M16"] as IM16Service;
            // Keep-alive comes from M16 when that service exists. Otherwise it comes from the
            // profile, read once now and again on each profile change.
            if (m16ProfileService != null)
            {
                m16ProfileService.OnKeepAliveChanged += KeepAliveSecondsChanged;
            }
            else
            {
                profileService.OnProfileConfigChanged += ProfileUpdated;
                ProfileUpdated();
            }

            IGpsService gps = ServicesList.Instance["GPS"] as IGpsService;
            if (gps != null)
            {
                gps.LocationChanged += GPRMCReceived;
            }

            var downloadService = ServicesList.Instance["DownloadUpdates"] as IDownloadUpdateService;
            if (downloadService != null)
            {
                // A missing AndroidConfig provider, which can surface as an exception or a null,
                // is logged and does not stop Run.
                try
                {
                    var provider = downloadService[ANDROID_CONFIG_DOWNLOAD_PROVIDER_NAME];

                    provider.OnDownloadSegment += DownloadNextSegment;
                    provider.OnRetrieveVerify += RetrieveVerify;
                }
                catch
                {
                    _log.Error("No Talon download update provider on the download service");
                }
            }

            // _statusModel is set last. A SEND_ASSET_COOKIE timeout before this point would find
            // it null.
            _statusModel = GetModel("Status") as IStatusModel;
        }

        /// <summary>
        /// A changed Android configuration is reported right away with a fresh asset packet.
        /// </summary>
        private void ProfileService_OnAndroidConfigUpdated()
        {
            SendAssetPacket();
        }
    }
}
