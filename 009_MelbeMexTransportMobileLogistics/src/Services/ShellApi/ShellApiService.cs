/*
 * Listens for ShellApi commands as UDP datagrams on a loopback port. It feeds every received byte
 * to a SegmentLayerPacketParser and dispatches each completed segment by its Type to a handler.
 * Each handler either replies to the sender's endpoint or forwards the request to a view model, an
 * event or the M16 service. Two subscriber lists, one for SMS state and one for MDT job state,
 * hold endpoints that later receive pushed updates from the phone model and the M16 job-state
 * event. Handler failures are turned into ErrorMessagePacket replies. Initialise must run before
 * anything else, because it creates the socket, the parser and the event subscriptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using log4net;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Network;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;


namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
    public class ShellApiService : IService
    {
        /// <summary>
        /// These are the providers added through AddProvider and exposed only through
        /// GetEnumerator.
        /// </summary>
        private ProviderCollection _providers = new ProviderCollection();
        private string _name;
        /// <summary>
        /// One UdpClient both receives, through the monitor, and sends every reply and push, so
        /// replies always leave from the configured port.
        /// </summary>
        private UdpClient _updClient;
        private UdpMonitor _udpMonitor;
        private SegmentLayerPacketParser _parser;
        private IPhoneModel _phoneModel;
        private IM16Service _m16Model;
        /// <summary>
        /// The flag and _endPoint below are written only by RegisterBarcodeStateEvent.
        /// </summary>
        private bool _barCodeRegistered;
        private IPEndPoint _endPoint;
        /// <summary>
        /// Endpoints that receive SMS state pushes. Register requests deduplicate them by address
        /// and port, and unregister requests remove them.
        /// </summary>
        private List<IPEndPoint> smsEndPoints = new List<IPEndPoint>();
        /// <summary>
        /// Endpoints that receive M16 job-state pushes. They are added when a client requests the
        /// MDTState state, and nothing in this class removes them.
        /// </summary>
        private List<IPEndPoint> mdtStateEndPoints = new List<IPEndPoint>();

        private static ILog _log = LogManager.GetLogger(typeof(ShellApiService));

        /// <summary>
        /// Guards the one-time lookup and event subscription of the M16 service in InitialiseM16.
        /// </summary>
        private readonly object _syncLock = new object();

        /// <summary>
        /// The view model is resolved from the container on first use rather than at construction,
        /// so the container is not touched until a navigation command arrives.
        /// </summary>
        private Lazy<AppsViewModel> _appsViewModel = new Lazy<AppsViewModel>(() => ServiceContainer.Resolve<AppsViewModel>());
        private AppsViewModel AppsViewModel
        {
            get
            {
                return _appsViewModel.Value;
            }
        }

        /// <summary>
        /// This is resolved lazily in the same way, the first time a brightness command arrives.
        /// </summary>
        private Lazy<AppSettingsViewModel> _appSettingsViewModel = new Lazy<AppSettingsViewModel>(() => ServiceContainer.Resolve<AppSettingsViewModel>());
        private AppSettingsViewModel AppSettingsViewModel
        {
            get
            {
                return _appSettingsViewModel.Value;
            }
        }

        /// <summary>
        /// Only the monitor is disposed. Nulling it makes a second Dispose call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_udpMonitor != null)
            {
                _udpMonitor.Dispose();
                _udpMonitor = null;
            }
        }

        public void AddProvider(IProvider provider)
        {
            _providers.Add(provider);
        }

        public void Initialise(string name, IConfigSection configSection)
        {
            _name = name;
            // The port comes from the "Port" config entry and defaults to 1860 when that entry is
            // absent.
            int port = configSection["Port", 1860];
            _parser = new SegmentLayerPacketParser();

            // Binding to IPAddress.Loopback means only processes on the same device can reach this
            // service.
            _updClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            _udpMonitor = new UdpMonitor(_updClient);
            // The handlers are attached before Start, so no datagram can arrive without a
            // listener.
            _udpMonitor.Error += UdpMonitorError;
            _udpMonitor.Received += UdpMonitorReceived;
            _udpMonitor.Start();

            // The phone model is optional. Without it, SMS pushes are never triggered by phone
            // events and register requests send no immediate snapshot.
            _phoneModel = GetModel("Phone") as IPhoneModel;
            if (_phoneModel != null)
            {
                _phoneModel.OnSmsReadChanged += PhoneModel_OnSmsChanged;
                _phoneModel.OnSmsUpdated += PhoneModel_OnSmsChanged;
            }

            // If the M16 service does not exist yet, later SendState and RequestState calls retry
            // this lookup.
            InitialiseM16();
        }

        /// <summary>
        /// Double-checked locking: the outer check avoids taking the lock on every call once the
        /// model is found, and the inner check keeps two racing threads from both subscribing.
        /// </summary>
        private void InitialiseM16()
        {
            if(_m16Model == null)
                lock (_syncLock)
                {
                    if (_m16Model == null)
                    {
                        _m16Model = ServicesList.Instance["M16"] as IM16Service;
                        if (_m16Model != null)
                        {
                            // This is subscribed once only, because _m16Model is no longer null on
                            // later calls.
                            _m16Model.OnJobStateChanged += M16Model_OnJobStateChanged;
                        }
                    }
                }
        }

        /// <summary>
        /// Pushes the new M16 job state as an MDTState CurrentStatePacket to every endpoint that
        /// has requested MDTState. A send that throws ends the loop, and the exception reaches
        /// whatever raised OnJobStateChanged.
        /// </summary>
        private void M16Model_OnJobStateChanged(int currentState)
        {
            CurrentStatePacket packet = new CurrentStatePacket();
            packet.State = RequestedState.MDTState;
            // The int job state travels as its decimal string, so a state of 3 is sent as "3".
            packet.Value = currentState.ToString();
            var buffer = packet.GetBytes();

            _log.DebugFormat("SendMDT {0} stat {1}", packet.State, packet.Value);
            foreach (var endPoint in mdtStateEndPoints)
            {
                _updClient.Send(buffer, buffer.Length, endPoint);
                _log.DebugFormat("Send {0} stat {1} to {2}:{3}", packet.State, packet.Value, endPoint.Address, endPoint.Port);
            }
        }

        /// <summary>
        /// One handler serves both the read-changed and updated events, so any change in the phone
        /// model rebroadcasts the full unread flag and summary.
        /// </summary>
        private void PhoneModel_OnSmsChanged(IPhoneModel phoneModel)
        {
            // No packet is built when nobody has registered for SMS state.
            if (smsEndPoints.Count > 0)
            {
                var smsPacket = new SMSStatePacket();
                smsPacket.HasUnread = phoneModel.UnreadSmsMessages;

                // A phone model that does not implement ISummary sends an empty summary rather
                // than null.
                var summary = phoneModel as ISummary;
                if(summary != null)
                {
                    smsPacket.SmsSummary = summary.Summary;
                }
                else
                {
                    smsPacket.SmsSummary = string.Empty;
                }

                BroadcastSmsState(smsPacket);
            }
        }

        /// <summary>
        /// Gets the service name.
        /// </summary>
        public string Name { get { return _name; } }

        /// <summary>
        /// Gets the service version number
        /// </summary>
        public string VersionNumber { get { return string.Format("{0}.{1}", MajorNumber, MinorNumber); } }

        /// <summary>
        /// Gets the service version major number
        /// </summary>
        public int MajorNumber { get { return GetType().Assembly.GetName().Version.Major; } }

        /// <summary>
        /// Gets the service version minor number
        /// </summary>
        public int MinorNumber { get { return GetType().Assembly.GetName().Version.Minor; } }

        /// <summary>
        /// Gets the service version date
        /// </summary>
        public DateTime Date
        {
            // This is the file creation time of the assembly's manifest module, not a build stamp
            // stored in the assembly.
            get
            {
                return new FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _providers.GetEnumerator();
        }

        /// <summary>
        /// Monitor errors are only logged, and the ErrorArgs contents are not included in the log
        /// message.
        /// </summary>
        private void UdpMonitorError(object sender, ErrorArgs args)
        {
            _log.Info("error from udpmonitor for ShellAPI");
        }

        /// <summary>
        /// Entry point for every datagram. One datagram may hold several packets, or part of one,
        /// because completion is decided byte by byte by the parser.
        /// </summary>
        private void UdpMonitorReceived(object sender, ReceiveArgs args)
        {
            try
            {
                if (_log.IsDebugEnabled)
                    _log.DebugFormat("Shell API received : {0}", StringHelper.GetBufferHexString(args.Data, true, false));

                for (int i = 0; i < args.Data.Length; i++)
                {
                    SegmentLayerPacketParser.AddByteResult result = _parser.AddByte(args.Data[i]);
                    // When a packet is invalid, the error reply carries command 0 because no
                    // segment type is known yet.
                    if (result == MelbeMex.Transport.GenericProtocol.SegmentLayerPacketParser.AddByteResult.InvalidPacket)
                    {
                        string error = string.Format("Error reading Shell API command: {0}", _parser.LastError);
                        _log.Error(error);
                        SendErrorMessage(error, 0, args.EndPoint);
                    }
                    else if (result == SegmentLayerPacketParser.AddByteResult.PacketComplete)
                    {
                        // The completed segment is taken and the parser reset before dispatch, so
                        // the remaining bytes of the datagram start a new packet.
                        SegmentLayer segment = _parser.LastPacket;
                        _parser.Reset();
                        _log.InfoFormat("Shell API received command {0} ", segment.Type);
                        try
                        {
                            // Each packet constructor checks the segment type again and decodes
                            // the payload. A decode failure is therefore caught below and reported
                            // to the sender with this segment's type.
                            switch (segment.Type)
                            {
                                case (int)ShellApiCommandTypes.RequestDeviceInfo:
                                    {
                                        RequestDeviceInfo(new RequestDeviceInfoPacket(segment), args.EndPoint);
                                    }
                                    break;
                                case (int)ShellApiCommandTypes.StartPhoneCall:
                                    {
                                        StartPhoneCall(new StartPhoneCallPacket(segment), args.EndPoint);
                                    }
                                    break;
                                case (int)ShellApiCommandTypes.StartNavigation:
                                    {
                                        StartNavigation(new StartNavigationPacket(segment), args.EndPoint);
                                    }
                                    break;
                                case (int)ShellApiCommandTypes.RequestState:
                                    {
                                        RequestState(new RequestStatePacket(segment), args.EndPoint);
                                    }
                                    break;
                                case (int)ShellApiCommandTypes.SendMessage:
                                    {
                                        SendMessage(new SendMessagePacket(segment), args.EndPoint);
                                    }
                                    break;
                                case (int)ShellApiCommandTypes.RegisterSmsStateEvent:
                                    {
                                        RegisterSmsStateEvent(new RegisterSmsStateEventPacket(segment), args.EndPoint);
                                    }
                                    break;
                                case (int)ShellApiCommandTypes.SendState:
                                    {
                                        SendState(new SendCurrentStatePacket(segment), args.EndPoint);
                                    }
                                    break;

                                // Driver info requests have no payload to decode, so only the type
                                // is passed on for error replies.
                                case (int)ShellApiCommandTypes.RequestDriverInfo:
                                    {
                                        RequestDriverInfo(segment.Type, args.EndPoint);
                                    }
                                    break;

                                // Brightness changes send no reply on success, which is why no
                                // endpoint is passed.
                                case (int)ShellApiCommandTypes.SetScreenBrightness:
                                    {
                                        SetScreenBrightness(new SetScreenBrightnessPacket(segment));
                                    }
                                    break;
                                case (int)ShellApiCommandTypes.RegisterBarcodeStateEvent:
                                    {
                                        RegisterBarcodeStateEvent(new RegisterBarcodeStateEventPacket(segment), args.EndPoint);
                                    }
                                    break;
                                default:
                                    {
                                        // Unknown types are logged and echoed back with the
                                        // offending type number.
                                        string error = string.Format("Unknown Shell API command {0}", segment.Type);
                                        _log.Error(error);
                                        SendErrorMessage(error, segment.Type, args.EndPoint);
                                    }
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A handler exception is reported to the client with its message and
                            // the segment's type, and the loop continues with the next byte.
                            _log.Error(ex.Message, ex);
                            SendErrorMessage(ex.Message, segment.Type, args.EndPoint);
                        }
                    }
                }
            }
            catch (Exception ex)
            {


                // This outer catch handles failures outside a handler, such as an error reply that
                // cannot be sent. It only logs, and the rest of the datagram is dropped.
                _log.Error("Error reading ShellAPI command", ex);
            }
        }

        /// <summary>
        /// Only RequestedState.MDTState is acted on, and other states are ignored without a reply.
        /// The value must parse as an int, so "3" forwards 3 to the M16 service. A non-numeric
        /// value throws inside the try and is only logged, with no error reply to the client.
        /// </summary>
        private void SendState(SendCurrentStatePacket currentState, IPEndPoint endPoint)
        {
            _log.ErrorFormat("SendingMDT State: {0} Value: {1}", currentState.State, currentState.Value);
            if (currentState.State == RequestedState.MDTState)
            {
                try
                {
                    int state = Convert.ToInt32(currentState.Value);
                    // This retries the M16 lookup in case the service appeared after Initialise.
                    InitialiseM16();
                    if (_m16Model != null)
                    {
                        _m16Model.SendJobStateChanged(state);
                    }
                    else
                    {
                        _log.Debug("Error _m16Model is null");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Error reading SendState command. " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Builds an ErrorMessagePacket naming the failed command, where 0 means the type was
        /// unknown, and sends it to the requester on the shared socket.
        /// </summary>
        private void SendErrorMessage(string error, int command, IPEndPoint endPoint)
        {
            _log.ErrorFormat("Sending Error message to 3rd party App for command {0}: {1}", command, error);
            ErrorMessagePacket messagePacket = new ErrorMessagePacket()
            {
                Command = command,
                Message = error
            };

            byte[] packet = messagePacket.GetBytes();
            _updClient.Send(packet, packet.Length, endPoint);
        }

        /// <summary>
        /// Combines fleet and vehicle ids from the "Mcc" service with the serial number from the
        /// Status model. If either lookup yields null, the exception is caught by the dispatcher
        /// and returned to the client as an error.
        /// </summary>
        private void RequestDeviceInfo(RequestDeviceInfoPacket packet, IPEndPoint endPoint)
        {
            DeviceInfoPacket devicePacket = new DeviceInfoPacket();

            var InterfaceCommsService = MelbeMex.Sys.Services.ServicesList.Instance["Mcc"] as InterfaceCommsService;
            devicePacket.FleetId = InterfaceCommsService.FleetId;
            devicePacket.VehicleId = InterfaceCommsService.VehicleId;

            var statusModel = GetModel("Status") as IStatusModel;

            devicePacket.SerialNumber = statusModel.SerialNumber;

            var buffer = devicePacket.GetBytes();
            _updClient.Send(buffer, buffer.Length, endPoint);
        }

        /// <summary>
        /// The service, the provider and the logged-in driver are checked in that order. Each
        /// missing piece sends its own error reply and stops.
        /// </summary>
        private void RequestDriverInfo(int segmentType, IPEndPoint endPoint)
        {
            LoginService loginService = MelbeMex.Sys.Services.ServicesList.Instance["LoginService"] as LoginService;

            if (loginService == null)
            {
                string error = "Error retrieving LoginService";
                _log.Error(error);
                SendErrorMessage(error, segmentType, endPoint);
                return;
            }

            var mccProvider = loginService["MccLoginProvider"] as IDriverInfoProvider;

            if (mccProvider == null)
            {
                string error = "Error retrieving MccLoginProvider";
                _log.Error(error);
                SendErrorMessage(error, segmentType, endPoint);
                return;
            }

            // A null result is treated as no driver logged in, and it is logged at Info level
            // rather than as an error.
            var driverInfo = mccProvider.GetDriverInfo();

            if (driverInfo == null)
            {
                string error = "User Not Logged In";
                _log.Info(error);
                SendErrorMessage(error, segmentType, endPoint);
                return;
            }
            _log.Debug("Creating DriverInfoPacket");
            _log.Debug(string.Format("Creating DriverInfoPacket - DriverId = {0}, LoginId = {1}, LastLogin = {2}, DriverName = {3}",
                                     driverInfo.DriverId.ToString(), driverInfo.LoginId.ToString(), driverInfo.LastLogin.ToString(), driverInfo.DriverName));

            // The pin number is copied into the packet but left out of the debug log above.
            var packet = new DriverInfoPacket();
            packet.DriverId = driverInfo.DriverId;
            packet.LoginId = driverInfo.LoginId;
            packet.PinNumber = driverInfo.PinNumber;
            packet.LastLogin = driverInfo.LastLogin;
            packet.DriverName = driverInfo.DriverName;


            _log.Debug("Get Bytes");
            var buffer = packet.GetBytes();

            _log.Debug("Packet to send: " + StringHelper.GetBufferHexString(buffer, true, false));

            _updClient.Send(buffer, buffer.Length, endPoint);

            _log.Debug("Packet sent");
        }

        private void SetScreenBrightness(SetScreenBrightnessPacket packet)
        {
            _log.Info("Setting brightness to " + packet.Brightness.ToString());

            // The client's 1 to 10 scale is converted to the 0 to 255 range passed to the view
            // model.
            int brightness = ConvertBrightness(packet.Brightness);

            AppSettingsViewModel.SetBrightness(brightness);
        }

        private int ConvertBrightness(int brightness)
        {
            // Integer arithmetic: 1 gives 0, 10 gives 255, and 5 gives (4*255)/9 = 1020/9 = 113.
            return ((brightness - 1) * 255) / 9;
        }

        /// <summary>
        /// The packet is encoded once and the same buffer is sent to each subscriber. The
        /// per-endpoint catch lets one failing send leave the others unaffected.
        /// </summary>
        private void BroadcastSmsState(SMSStatePacket packet)
        {
            try
            {
                if (smsEndPoints.Count > 0)
                {
                    var buffer = packet.GetBytes();

                    foreach (IPEndPoint endPoint in smsEndPoints)
                    {
                        try
                        {
                            _updClient.Send(buffer, buffer.Length, endPoint);
                        }
                        catch (Exception ex)
                        {
                            _log.Error("Error BroadcastSmsState. EndPoint: " + endPoint.ToString(), ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error BroadcastSmsState", ex);
            }
        }

        private void RegisterSmsStateEvent(RegisterSmsStateEventPacket packetRequest, IPEndPoint EndPoint)
        {
            _log.DebugFormat("RegisterSmsStateEvent Action: {0} EndPoint: {1}", packetRequest.Action, EndPoint.ToString());

            if (packetRequest.Action == RegisterSMSEventAction.Register)
            {
                if (EndPoint != null)
                {
                    // The list is deduplicated by address and port, so a repeated register from
                    // the same client keeps a single entry.
                    bool exists = false;
                    foreach (IPEndPoint endpoint in smsEndPoints)
                    {
                        if (endpoint.Address.Equals(EndPoint.Address) && endpoint.Port == EndPoint.Port)
                        {
                            exists = true;
                            break;
                        }
                    }

                    if (!exists)
                    {
                        smsEndPoints.Add(EndPoint);
                    }
                }

                // The requester always gets the current SMS state at once, even if it was already
                // registered, so it does not have to wait for the next phone event.
                if (_phoneModel != null)
                {
                    var smsPacket = new SMSStatePacket();
                    smsPacket.HasUnread = _phoneModel.UnreadSmsMessages;

                    var summary = _phoneModel as ISummary;
                    if (summary != null)
                    {
                        smsPacket.SmsSummary = summary.Summary;
                    }
                    else
                    {
                        smsPacket.SmsSummary = string.Empty;
                    }

                    var buffer = smsPacket.GetBytes();
                    try
                    {
                        _updClient.Send(buffer, buffer.Length, EndPoint);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Error BroadcastSmsState. EndPoint: " + EndPoint.ToString(), ex);
                    }
                }
            }
            else
            {
                // Removal relies on IPEndPoint.Equals, which compares address and port, and any
                // action other than Register counts as unregister.
                if (smsEndPoints.Contains(EndPoint))
                {
                    smsEndPoints.Remove(EndPoint);
                }
            }
        }

        /// <summary>
        /// Only one barcode client is tracked. Each request overwrites the stored endpoint, and a
        /// null endpoint is ignored.
        /// </summary>
        private void RegisterBarcodeStateEvent(RegisterBarcodeStateEventPacket packetRequest, IPEndPoint endPoint)
        {
            if (endPoint == null)
            {
                _log.Debug("");
                return;
            }

            // The endpoint is recorded before the action is checked, so even an unregister request
            // replaces the stored endpoint.
            this._endPoint = endPoint;

            if (packetRequest.Action == RegisterBarcodeEventAction.Register)
            {
                _barCodeRegistered = true;
                _log.Debug("registered for barcode");
            }
            else if (packetRequest.Action == RegisterBarcodeEventAction.UnRegister) 
            {
                _barCodeRegistered = false;
                _log.Debug("unregistered for barcode");
            }
        }

        /// <summary>
        /// The call is refused, with an error reply, if no driver is logged in, there is no GPRS,
        /// or a call is already active. These are checked in that order, and only then is
        /// OnStartPhoneCall raised.
        /// </summary>
        private void StartPhoneCall(StartPhoneCallPacket phonePacket, IPEndPoint endPoint)
        {
            _log.InfoFormat("start phone call to {0}", phonePacket.PhoneNumber);

            if (!IsUserLoggedIn())
            {
                SendErrorMessage("User Not Logged In", phonePacket.Type, endPoint);
                return;
            }

            // The phone model is fetched again here rather than taken from _phoneModel. A missing
            // model throws and is reported to the client by the dispatcher.
            var phoneModel = GetModel("Phone") as IPhoneModel;
            if (!phoneModel.GprsStatus)
            {
                SendErrorMessage("Can't start phone call as no GPRS", phonePacket.Type, endPoint);
                return;
            }
            if (phoneModel.IsOnCall)
            {
                SendErrorMessage("Can't start phone call as on another call", phonePacket.Type, endPoint);
                return;
            }
            // With no subscriber, a valid request has no effect and sends no reply.
            if (OnStartPhoneCall != null)
            {
                OnStartPhoneCall(phonePacket.PhoneNumber);
            }
        }

        private void StartNavigation(StartNavigationPacket navPacket, IPEndPoint endPoint)
        {
            _log.InfoFormat("start nav to {0} pos {1}, {2}", navPacket.Name, navPacket.Latitude, navPacket.Longitude);


            if (!IsUserLoggedIn())
            {
                SendErrorMessage("User Not Logged In", navPacket.Type, endPoint);
                return;
            }

            // Navigation goes straight to the apps view model rather than through an event.
            AppsViewModel.StartNavigation(navPacket.Latitude, navPacket.Longitude, navPacket.Name);
        }

        /// <summary>
        /// Ignition and IsDriverLoggedIn are answered at once with a CurrentStatePacket. MDTState
        /// instead registers the requester and asks M16 for its job state, and that answer arrives
        /// later through M16Model_OnJobStateChanged.
        /// </summary>
        private void RequestState(RequestStatePacket packet, IPEndPoint endPoint)
        {
            var currentState = new CurrentStatePacket();
            currentState.State = packet.State;
            switch (packet.State)
            {
                case RequestedState.Ignition:
                    {
                        // Only TriStateStatus.Connected_On reports "On", and every other status
                        // reports "Off".
                        if ((GetModel("Status") as IStatusModel).Ignition == TriStateStatus.Connected_On)
                        {
                            currentState.Value = "On";
                        }
                        else
                        {
                            currentState.Value = "Off";
                        }
                        _log.InfoFormat("received ignition request, sending response {0}", currentState.Value);
                    }
                    break;

                case RequestedState.IsDriverLoggedIn:
                    {
                        if (IsUserLoggedIn())
                        {
                            currentState.Value = "true";
                        }
                        else
                        {
                            currentState.Value = "false";
                        }
                    }
                    break;

                case RequestedState.MDTState:
                    {
                        RegisterMDTStateEvent(endPoint);

                        InitialiseM16();
                        if (_m16Model != null)
                        {
                            _m16Model.RequestJobState();
                        }
                        else
                        {
                            _log.Debug("Error _m16Model is null");
                        }
                    }
                    // The return skips the immediate reply at the end, because the state is pushed
                    // asynchronously.
                    return;


                default:
                    // An unknown state is only logged, and the client gets neither a reply nor an
                    // error packet.
                    _log.ErrorFormat("Shell API Request State command, unknown parameter {0}", packet.State);
                    return;
            }

            var buffer = currentState.GetBytes();
            _updClient.Send(buffer, buffer.Length, endPoint);
        }

        /// <summary>
        /// Adds the endpoint to the MDT push list unless an entry with the same address and port
        /// already exists. Failures are logged rather than passed back to RequestState.
        /// </summary>
        private void RegisterMDTStateEvent(IPEndPoint endPoint)
        {
            try
            {
                if (endPoint != null)
                {
                    bool exists = false;
                    foreach (IPEndPoint endpoint in mdtStateEndPoints)
                    {
                        if (endpoint.Address.Equals(endPoint.Address) && endpoint.Port == endPoint.Port)
                        {
                            exists = true;
                            break;
                        }
                    }

                    if (!exists)
                    {
                        mdtStateEndPoints.Add(endPoint);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("RegisterMDTStateEvent " + ex.Message, ex);
            }
        } 

        /// <summary>
        /// When a driver is logged in, the message text is handed to OnSendMessage subscribers. No
        /// reply is sent on success.
        /// </summary>
        private void SendMessage(SendMessagePacket messagePacket, IPEndPoint endPoint)
        {
            _log.InfoFormat("Send Message {0}", messagePacket.Message);

            if (!IsUserLoggedIn())
            {
                SendErrorMessage("User Not Logged In", messagePacket.Type, endPoint);
                return;
            }

            if (OnSendMessage != null)
            {
                OnSendMessage(messagePacket.Message);
            }
        }

        /// <summary>
        /// Model lookup goes through the "Models" service, and a missing service makes this throw.
        /// </summary>
        private IModel GetModel(string name)
        {
            IModelList models = MelbeMex.Sys.Services.ServicesList.Instance["Models"] as IModelList;
            return models.GetModel(name);
        }

        /// <summary>
        /// True only when the LoginService exists and reports at least one user for
        /// "MccLoginProvider".
        /// </summary>
        private bool IsUserLoggedIn()
        {
            try
            {
                if (MelbeMex.Sys.Services.ServicesList.Instance["LoginService"] != null)
                {
                    LoginService loginService = (LoginService)MelbeMex.Sys.Services.ServicesList.Instance["LoginService"];
                    if (loginService.UsersLoggedIn("MccLoginProvider").Length > 0)
                    {
                        return true;
                    }
                }

            }
            catch
            {

            }

            // Any exception during the check, including a failed cast, also results in false.
            return false;

        }

        /// <summary>
        /// These events let other components carry out phone, navigation and message requests
        /// received from clients.
        /// </summary>
        public delegate void StartPhoneCallDelegate(string phoneNumber);
        public event StartPhoneCallDelegate OnStartPhoneCall;

        public delegate void StartNavigationDelegate(string name, float latitude, float longitude);
        public event StartNavigationDelegate OnStartNavigation;

        public delegate void SendMessageDelegate(string message);
        public event SendMessageDelegate OnSendMessage;
    }
}
