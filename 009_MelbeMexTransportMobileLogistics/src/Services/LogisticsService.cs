/*
 * Loads a transport shell configuration, starts the services it lists on a background task, and
 * then wires comms, power, login and ignition events to a logger that records connectivity
 * snapshots. Services are looked up by string key in ServicesList.Instance on each property
 * access, and models come from its "Models" list. LoadServices must run before InitialiseComms,
 * because InitialiseComms chains onto the task LoadServices creates. Event handlers and the
 * CheckComms polling thread share _commsDown, _commsDownCount and _wifiConnected. UnLoadServices
 * removes the subscriptions it added, disposes and pops the services list, and resets the
 * view-model state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using log4net;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
    /// <summary>
    /// Subclasses supply the shell XML stream and the GPS initialisation step, and LoadServices
    /// calls both.
    /// </summary>
    public abstract class LogisticsService : ILogisticsService
    {
        /// <summary>
        /// Resolved once in the constructor and left null if resolution throws; the
        /// profile-updating handlers read SelectedProfile through it.
        /// </summary>
        private IProfilesViewModel _profileViewModel;
        /// <summary>
        /// Assigned by LoadServices, so it must be set before InitialiseComms is called, or the
        /// ContinueWith call has no task to chain onto.
        /// </summary>
        private Task _onCreateTask;
        private ILog _log = LogManager.GetLogger(typeof(LogisticsService));
        private readonly LogisticsViewModel _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
        private bool _initialised;
        private List<ISummary> _summaryModels;
        private IPowerService _powerService;
        /// <summary>
        /// Loop condition for the CheckComms thread; it is set just before the thread starts and
        /// cleared by UnLoadServices.
        /// </summary>
        private bool _checkCommsRunning;
        private bool _wifiConnected;
        /// <summary>
        /// True while two or more of the four comms links report interrupted, as counted by
        /// CommsInterruptedOrReconnected.
        /// </summary>
        private bool _commsDown;
        /// <summary>
        /// Counts 100 ms polling ticks spent with comms down while Wi-Fi is connected; it is reset
        /// to zero on each transition into the down state.
        /// </summary>
        private int _commsDownCount;

        /// <summary>
        /// Each resolution is wrapped separately, so the object is still constructed when either
        /// registration is missing, with that field left null.
        /// </summary>
        public LogisticsService()
        {
            _initialised = false;

            try
            {
                _profileViewModel = ServiceContainer.Resolve<IProfilesViewModel>();
            }
            catch
            {
            }

            try
            {
                _powerService = ServiceContainer.Resolve<IPowerService>();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Becomes true near the end of the background load, after the Wi-Fi watchdog starts and
        /// before the power, login and ignition hooks are added.
        /// </summary>
        public bool Initialised
        {
            get { return _initialised; }
        }

        /// <summary>
        /// The as cast yields null when the stored entry is of a different type.
        /// </summary>
        public CurrentProfileService CurrentProfile =>
            ServicesList.Instance["CurrentProfile"] as CurrentProfileService;

        public LoginService LoginService =>
            ServicesList.Instance["LoginService"] as LoginService;

        public IPreTripService PreTrip =>
            ServicesList.Instance["PreTrip"] as IPreTripService;

        public IPreTripService PostTrip =>
            ServicesList.Instance["PostTrip"] as IPreTripService;

        public IGpsService Gps =>
            ServicesList.Instance["GPS"] as IGpsService;

        public InterfaceCommsService Mcc =>
            ServicesList.Instance["Mcc"] as InterfaceCommsService;

        /// <summary>
        /// Each model property calls GetModel, so it re-reads the "Models" list on every access.
        /// </summary>
        public IFatigueModel FatigueModel => GetModel("Fatigue") as IFatigueModel;
        public IJobsModel JobsModel => GetModel("Jobs") as IJobsModel;
        public IListModel ListModel => GetModel("Lists") as IListModel;
        public IStatusModel StatusModel => GetModel("Status") as IStatusModel;
        public IPhoneModel PhoneModel => GetModel("Phone") as IPhoneModel;
        public IJobStateModel JobStateModel => GetModel("JobState") as IJobStateModel;
        public SafeJourneyModel SafeJourneyModel => GetModel("SafeJourney") as SafeJourneyModel;
        public DefectReportModel DefectReportModel => GetModel("DefectReport") as DefectReportModel;
        public IncidentReportModel IncidentReportModel => GetModel("IncidentReport") as IncidentReportModel;
        public TrackableAssetsModel TrackableAssetsModel => GetModel("TrackableAssets") as TrackableAssetsModel;

        public event LogisticsInitialised OnInitialised;

        public IMassModel MassModel => GetModel("Mass") as IMassModel;

        public List<ISummary> SummaryModels => _summaryModels;

        public TrackingModel Tracking =>
                GetModel("Tracking") as TrackingModel;

        public DocumentsModel DocumentsModel =>
            GetModel("DocumentsModel") as DocumentsModel;

        public IFuelModel FuelModel => GetModel("Fuel") as IFuelModel;

        public IM16Service M16 => ServicesList.Instance["M16"] as IM16Service;

        public INECComs NEC => ServicesList.Instance["NEC"] as INECComs;
        public IDriverPoints DriverPoints => GetModel("DriverPoints") as IDriverPoints;
        public IIAPModel IAPModel => GetModel("IAP") as IIAPModel;
        public IMapsModel MapsModel => GetModel("Maps") as IMapsModel;
        public IAppLauncherModel AppLauncherModel => GetModel("AppLauncher") as IAppLauncherModel;
        public AlertModel AlertModel => GetModel("Alert") as AlertModel;
        public NotificationModel NotificationModel => GetModel("Notification") as NotificationModel;
        public BusPrintModel BusPrintModel => GetModel("BusPrintModel") as BusPrintModel;

        /// <summary>
        /// Checks M16, NEC, Mcc and Gps in that order and stops at the first that has received
        /// data; services that resolve to null are skipped.
        /// </summary>
        public bool HasCommsReceivedData
        {
            get
            {
                if (M16 != null && M16.HasCommsReceivedData)
                    return true;
                if (NEC != null && NEC.HasCommsReceivedData)
                    return true;
                if (Mcc != null && Mcc.HasCommsReceivedData)
                    return true;
                if (Gps != null && Gps.HasCommsReceivedData)
                    return true;
                return false;
            }
        }

        public Speaker4000 Speaker =>
            ServicesList.Instance["Speaker"] as Speaker4000;

        /// <summary>
        /// Called by every event handler here, so it catches and logs its own exceptions instead of
        /// throwing into the event source.
        /// </summary>
        public void LogCommsData(string message)
        {
            try
            {
                // A missing comms service is recorded as interrupted, a missing power service
                // gives false, null or 0, and a missing StatusModel gives Disconnected ignition.
                LogData data = new LogData
                {
                    CommsDown = _commsDown,
                    GpsCommsInterrupted = Gps == null ? true : Gps.IsCommsInterrupted,
                    Message = message,
                    M16CommsInterrupted = M16 == null ? true : M16.IsCommsInterrupted,
                    NecCommsInterrupted = NEC == null ? true : NEC.IsCommsInterrupted,
                    MccCommsInterrupted = Mcc == null ? true : Mcc.IsCommsInterrupted,
                    Time = DateTime.UtcNow,
                    WiFiConnected = _wifiConnected,
                    IsInteractive = _powerService != null ? _powerService.IsInteractive : false,
                    IsPowerSaveMode = _powerService == null ? (bool?)null : _powerService.IsPowerSaveMode,
                    IsCharging = _powerService == null ? 0 : _powerService.IsCharging,
                    BatteryPercentage = _powerService == null ? 0 : _powerService.BatteryPercentage,
                    Ignition = StatusModel == null ? TriStateStatus.Disconnected : StatusModel.Ignition
                };

                LogData.InsertLogData(data);
            }
            catch (Exception exc)
            {
                _log.Error(exc);
            }
        }

        /// <summary>
        /// The continuation runs only if the load task ran to completion; the load body catches its
        /// own exceptions, so this also happens after a load that failed partway.
        /// </summary>
        public void InitialiseComms(int fleetId, int vehicleId, string mccAddress, int mccPort, string serialNumber)
        {
            _onCreateTask
                .ContinueWith(resultTask =>
                 {
                     _log.Info($"About initialise comms on InterfaceCommsServcie");
                     var comms = ServicesList.Instance["Mcc"] as MelbeMex.Transport.Mobile.Logistics.Services.Comms.InterfaceCommsService;
                     comms.InitialiseFromProfile(fleetId, vehicleId, mccAddress, mccPort, serialNumber);
                 }, TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        /// <summary>
        /// Sets the Initialising state synchronously and returns at once, while the actual loading
        /// runs on a thread-pool task.
        /// </summary>
        public void LoadServices()
        {
            // populate view model to say we are loading service so all other items can act acordingly
            try
            {
                _logisticsViewModel.CurrentLogisticsState = LogisticsViewModel.LogisticsStates.Initialising;
            }
            catch (Exception e)
            {
                _log.Error(e);
            }

            // The order matters: parse the shell, configure ServicesList, let the subclass
            // initialise GPS, start the services, and only then subscribe to the started services
            // and collect models.
            _onCreateTask = Task.Factory.StartNew(() =>
            {
                try
                {
                    _log.Info("LoadServices");
                    System.IO.Stream shellStream = this.LoadTransportShellXml();

                    //get transport shell
                    XmlDocument xmlDoc = new XmlDocument();
                    // The stream comes from the subclass; a parse failure lands in the outer catch
                    // and the state stays Initialising.
                    xmlDoc.Load(shellStream);
                    ConfigSection transportShellSection = new ConfigSection(xmlDoc.DocumentElement);

                    //config services
                    ServicesList.InitialiseFromConfig(transportShellSection.GetConfigSection("Services"));

                    //initialise the gps service
                    InitialiseGpsService();

                    //start services
                    _log.Debug("LoadServices starting");

                    // Starts every configured service; the comms properties used below return live
                    // instances only after this point.
                    ServicesList.Instance.Start();

                    _log.Debug("LoadServices started");

                    // Setup for callbacks when the comms gets the MCC and Unit values
                    var m16 = M16;
                    // Each comms service is hooked only if present, and all four route both
                    // interrupted and reconnected events to one handler that recounts every link's
                    // state from scratch.
                    if (m16 != null)
                    {
                        // The address and unit-ID callbacks copy values reported by the M16 link
                        // into the selected profile.
                        m16.OnMDTServerAddress += MccServerAddressChanged;
                        m16.OnMDTUnitID += UnitIdChanged;

                        m16.OnCommsInterrupted += CommsInterruptedOrReconnected;
                        m16.OnCommsReconnected += CommsInterruptedOrReconnected;
                    }

                    var nec = NEC;
                    if (nec != null)
                    {
                        // NEC packets are inspected for the unit serial number; see
                        // NecCommsPacketReceived.
                        nec.PacketReceived += NecCommsPacketReceived;
                        nec.OnCommsInterrupted += CommsInterruptedOrReconnected;
                        nec.OnCommsReconnected += CommsInterruptedOrReconnected;
                    }

                    var gps = Gps;
                    if (gps != null)
                    {
                        gps.OnCommsInterrupted += CommsInterruptedOrReconnected;
                        gps.OnCommsReconnected += CommsInterruptedOrReconnected;
                    }

                    var mcc = Mcc;
                    if (mcc != null)
                    {
                        mcc.OnCommsInterrupted += CommsInterruptedOrReconnected;
                        mcc.OnCommsReconnected += CommsInterruptedOrReconnected;
                    }

                    //initialise models
                    var modelList = ServicesList.Instance["Models"] as IModelList;

                    // SummaryModels stays null until this list is built from every model that
                    // implements ISummary.
                    _summaryModels = new List<ISummary>();
                    foreach (var model in modelList)
                    {
                        if (model is ISummary summaryModel)
                            _summaryModels.Add(summaryModel);
                    }

                    // Any exception in this block, such as a missing reachability service, skips
                    // Wi-Fi tracking and the watchdog thread entirely without logging.
                    try
                    {
                        var reachability = ServiceContainer.Resolve<IReachabilityService>();

                        reachability.CurrentProfileConnectionChanged +=
                            ReachabilityServiceCurrentProfileConnectionChanged;

                        // Calling the handler directly seeds _wifiConnected with the current state
                        // and logs an initial snapshot before any change event arrives.
                        ReachabilityServiceCurrentProfileConnectionChanged(reachability.IsCurrentProfileConnected);

                        _checkCommsRunning = true;
                        // A new Thread is a foreground thread by default, so it keeps running
                        // until UnLoadServices clears _checkCommsRunning.
                        var thread = new Thread(CheckComms);
                        thread.Start();
                    }
                    catch
                    {

                    }

                    _log.Debug("LoadServices initialized");

                    _initialised = true;

                    // The view model receives this instance and the Running state before the
                    // remaining hooks are added.
                    _logisticsViewModel.Logistics = this;
                    _logisticsViewModel.CurrentLogisticsState = LogisticsViewModel.LogisticsStates.Running;

                    if (_powerService != null)
                    {
                        _powerService.OnBatteryLevelChanged += PowerService_OnBatteryLevelChanged;
                        _powerService.OnChargingChanged += PowerService_OnChargingChanged;
                        _powerService.OnInteractiveChanged += PowerService_OnInteractiveChanged;
                        _powerService.OnPowerSaveModeChanged += PowerService_OnPowerSaveModeChanged;
                    }

                    // LoginService and StatusModel are used without null checks; a null here lands
                    // in the catch below after the state is already Running, and OnInitialised is
                    // then not raised.
                    LoginService.OnLoginStatusChanged += LoginService_OnLoginStatusChanged;
                    StatusModel.OnIgnitionChanged += IgnitionChanged;

                    LogCommsData("Initialised");

                    // Raised on the background task's thread, not the caller's.
                    if (OnInitialised != null)
                        OnInitialised();
                }
                catch (Exception ex)
                {
                    _log.ErrorFormat("Error intiailising logstics service");
                    _log.Error(ex);
                }
            });
        }

        /// <summary>
        /// Clearing the flag lets the watchdog thread leave its loop after its current sleep; the
        /// unsubscribes mirror the ones added at the end of loading.
        /// </summary>
        public void UnLoadServices()
        {
            _log.Debug("About dispose service list");

            _checkCommsRunning = false;

            if (_powerService != null)
            {
                _powerService.OnBatteryLevelChanged -= PowerService_OnBatteryLevelChanged;
                _powerService.OnChargingChanged -= PowerService_OnChargingChanged;
                _powerService.OnInteractiveChanged -= PowerService_OnInteractiveChanged;
                _powerService.OnPowerSaveModeChanged -= PowerService_OnPowerSaveModeChanged;
            }

            LoginService.OnLoginStatusChanged -= LoginService_OnLoginStatusChanged;
            StatusModel.OnIgnitionChanged -= IgnitionChanged;

            try
            {
                var reachability = ServiceContainer.Resolve<IReachabilityService>();

                if (reachability != null)
                {
                    reachability.CurrentProfileConnectionChanged -=
                        ReachabilityServiceCurrentProfileConnectionChanged;

                    // Invoking the handler once more logs a final snapshot with the current Wi-Fi
                    // state.
                    ReachabilityServiceCurrentProfileConnectionChanged(reachability.IsCurrentProfileConnected);
                }
            }
            catch
            {
            }

            try
            {
                // Dispose failures are ignored so that Pop and the view-model reset still run.
                ServicesList.Instance.Dispose();
            }
            catch { }

            ServicesList.Pop();
            _logisticsViewModel.Logistics = null;
            _logisticsViewModel.CurrentLogisticsState = LogisticsViewModel.LogisticsStates.NotStarted;
        }

        public abstract System.IO.Stream LoadTransportShellXml();

        public abstract void InitialiseGpsService();

        /// <summary>
        /// Resolves the "Models" list on every call rather than caching it, so results follow
        /// whatever list is current in ServicesList.Instance.
        /// </summary>
        private IModel GetModel(string name)
        {
            var modelList = ServicesList.Instance["Models"] as IModelList;
            var model = modelList.GetModel(name);
            return model;
        }

        /// <summary>
        /// Method is when the MCC comms address occurs. 
        /// </summary>
        /// <param name="address"></param>
        private void MccServerAddressChanged(System.Net.IPEndPoint address)
        {
            // Updates when the stored address is empty, differs from the reported one, or the port
            // differs. For example, a stored address A with port 4000 and a reported A with port
            // 4001 differ only by port, and this still saves.
            if (string.IsNullOrEmpty(_profileViewModel.SelectedProfile.MccAddress) || !_profileViewModel.SelectedProfile.MccAddress.Equals(address.Address.ToString()) || _profileViewModel.SelectedProfile.MccPort != address.Port)
            {
                _profileViewModel.SelectedProfile.MccAddress = address.Address.ToString();
                _profileViewModel.SelectedProfile.MccPort = address.Port;
                // The save is not awaited, so SelectedProfileUpdated runs while the save may still
                // be in progress.
                _profileViewModel.SaveProfileAsync(_profileViewModel.SelectedProfile);
                _profileViewModel.SelectedProfileUpdated();
            }
        }

        /// <summary>
        /// Function invoked when the comms gets the M16 Unit ID
        /// </summary>
        /// <param name="Id"></param>
        private void UnitIdChanged(int Id)
        {
            // The Id argument is not used; both fleet and unit values are read back from the M16
            // service and saved only if either differs.
            if (_profileViewModel.SelectedProfile.FleetId != M16.FleetID || _profileViewModel.SelectedProfile.UnitId != M16.UnitID)
            {
                _profileViewModel.SelectedProfile.FleetId = M16.FleetID;
                _profileViewModel.SelectedProfile.UnitId = M16.UnitID;
                _profileViewModel.SaveProfileAsync(_profileViewModel.SelectedProfile);
                _profileViewModel.SelectedProfileUpdated();
            }
        }

        /// <summary>
        /// Function invoked when the comms get asynchronous packets from the box.
        /// for e.g. when comms gets the serial number from the NEC Comms.
        /// </summary>
        /// <param name="necPacket">NEC response packet</param>
        /// <param name="handled">bool</param>
        private void NecCommsPacketReceived(NECPacket necPacket, ref bool handled)
        {
            // Only SpecialCommand packets whose first payload byte is VersionSerialNumber are
            // acted on; handled is never set, so other subscribers still see the packet.
            switch (necPacket.MessageType)
            {
                case MessageType.SpecialCommand:
                    {
                        // this is the message id that is sent by NEC to get the unit serial number.
                        // called automatically as soon as device is turned on. 
                        byte cmd = necPacket.Payload[0];
                        switch (cmd)
                        {
                            case (byte)SpecialCommandId.VersionSerialNumber:
                                {
                                    CE_VersionSerialNumber versionNo = new CE_VersionSerialNumber();
                                    ((BasePacket)versionNo).Parse(necPacket.Payload);
                                    // Trimmed, then a leading "TCS" is dropped, so "TCS12345 "
                                    // becomes "12345".
                                    string serialNumber = versionNo.SerialNumber.Trim();
                                    if (serialNumber.StartsWith("TCS"))
                                        serialNumber = serialNumber.Substring(3);
                                    if (StatusModel != null)
                                        StatusModel.SerialNumber = serialNumber;
                                    // The profile is written only when the parsed serial number
                                    // differs from the stored one, so repeated packets do not
                                    // cause repeated saves.
                                    if (!serialNumber.Equals(_profileViewModel.SelectedProfile.UnitSerialNumber))
                                    {
                                        _profileViewModel.SelectedProfile.UnitSerialNumber = serialNumber;
                                        _profileViewModel.SaveProfileAsync(_profileViewModel.SelectedProfile);
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Recomputes state from all four links on every event instead of tracking which one fired.
        /// </summary>
        private void CommsInterruptedOrReconnected()
        {
            int count = 0;

            var m16 = M16;
            if (m16 != null && m16.IsCommsInterrupted)
                count++;

            var nec = NEC;
            if (nec != null && nec.IsCommsInterrupted)
                count++;

            var gps = Gps;
            if (gps != null && gps.IsCommsInterrupted)
                count++;

            var mcc = Mcc;
            if (mcc != null && mcc.IsCommsInterrupted)
                count++;

            // Logs only on transitions. For example, if M16 and GPS are interrupted, count is 2
            // and comms go down once; when one of them reconnects, count drops to 1 and "comms up"
            // is logged once.
            if (count >= 2 && _commsDown == false)
            {
                _commsDownCount = 0;
                _commsDown = true;
                LogCommsData("comms down");
            }
            else if (count < 2 && _commsDown)
            {
                _commsDown = false;
                LogCommsData("comms up");
            }
        }

        /// <summary>
        /// Runs on its own thread and wakes about every 100 ms to check whether Wi-Fi is up while
        /// comms are down.
        /// </summary>
        private void CheckComms()
        {
            while (_checkCommsRunning)
            {
                try
                {
                    if (_wifiConnected)
                    {
                        if (_commsDown)
                        {
                            _commsDownCount += 1;
                            // Exceeding 600 ticks of 100 ms means roughly a minute with Wi-Fi up
                            // but comms down, at which point the Wi-Fi connection is refreshed.
                            if (_commsDownCount > 600)
                            {
                                LogCommsData("WiFi connected, but no comms for 1 minute");
                                _log.InfoFormat("WiFi connected, but no comms for 1 minute");
                                ServiceContainer.Resolve<IReachabilityService>().RefreshWifi();
                                // Clearing _commsDown stops further counting; counting resumes
                                // only after the next transition into the down state, which resets
                                // the counter.
                                _commsDown = false;
                            }
                        }
                    }

                    // Sleep for 100ms since we only need to periodically check
                    Thread.Sleep(100);
                }
                catch (Exception e)
                {
                    _log.ErrorFormat("Error checking comms", e);
                }
            }
        }

        /// <summary>
        /// A connect clears _commsDown without logging "comms up", while a disconnect leaves it
        /// unchanged; every call logs a snapshot.
        /// </summary>
        private void ReachabilityServiceCurrentProfileConnectionChanged(bool isConnected)
        {
            _wifiConnected = isConnected;

            if (isConnected)
                _commsDown = false;

            LogCommsData("WifiConnection Changed");
        }

        /// <summary>
        /// Each power event only logs a snapshot tagged with the kind of change; the snapshot reads
        /// current values from _powerService.
        /// </summary>
        private void PowerService_OnBatteryLevelChanged(IPowerService powerService)
        {
            LogCommsData("Battery Level Changed");
        }

        private void PowerService_OnChargingChanged(IPowerService powerService)
        {
            LogCommsData("Charging Level Changed");
        }

        private void PowerService_OnInteractiveChanged(IPowerService powerService)
        {
            // The tag follows the sender's IsInteractive value at the time the event arrives.
            if (powerService.IsInteractive)
                LogCommsData("Screen On");
            else
                LogCommsData("Screen Off");
        }

        private void PowerService_OnPowerSaveModeChanged(IPowerService powerService)
        {
            LogCommsData("Power Save Mode Changed");
        }

        /// <summary>
        /// Successful changes log a message for each listed status, and any other status logs
        /// nothing. A failed change logs the failure text, and errors are caught so the login
        /// service is not interrupted.
        /// </summary>
        private void LoginService_OnLoginStatusChanged(string providerName, LoginResult result)
        {
            try
            {
                if (result.IsStatusChangeSuccessful)
                {
                    switch (result.Status)
                    {
                        case LoginStatus.AwaitingPostTripAnswers:
                            LogCommsData("Logout Success awaiting Post trip");
                            break;
                        case LoginStatus.AwaitingPreTripAnswers:
                            LogCommsData("Login Success awaiting Pre trip");
                            break;
                        case LoginStatus.CachedLogin:
                            LogCommsData("Cached Login Success");
                            break;
                        case LoginStatus.CachedLoginAwaitingPreTrip:
                            LogCommsData("Cached Login Success awaiting Pre trip");
                            break;
                        case LoginStatus.ForcedLoggedOut:
                            LogCommsData("Forced Logout");
                            break;
                        case LoginStatus.ForcedLoggedOutBase:
                            LogCommsData("Forced Logout Base");
                            break;
                        case LoginStatus.LoggedIn:
                            LogCommsData("Login Success");
                            break;
                        case LoginStatus.LoggedOut:
                            LogCommsData("Logout Success");
                            break;
                    }
                }
                else
                    LogCommsData($"Login Failed - {result.FailedMessage}");
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }

        /// <summary>
        /// The ignition argument is not used, because the snapshot reads StatusModel.Ignition
        /// directly.
        /// </summary>
        private void IgnitionChanged(TriStateStatus ignition)
        {
            LogCommsData("Ignition Changed");
        }
    }
}
