/*
 * Routes outgoing packets from the registered MCC interface providers to the server over GPRS or,
 * when GPRS is down and the profile allows it, through the M16 satellite modem, and hands incoming
 * data back to every provider whose channel matches the packet's channel (or channel -1 for
 * providers accepting old-protocol packets). Queued GPRS packets go one at a time: the head is
 * sent, and only an acknowledgement, a give-up after retries or a predefined-function command
 * removes it and sends the next. Satellite packets are cut into Iridium-sized pieces that go to
 * the M16 one at a time and leave when the modem reports a matching sequence number. Both queues
 * are stored per profile in the SQLite Packet table, and one ResponseTimer drives resends through
 * three cookie strings. Initialise must run before Run, which wires the reachability, profile,
 * phone, M16 and NEC services and loads the stored queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Config;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics;
using PreDefinedFunction = MelbeMex.Transport.GenericProtocol.Logistics.PreDefinedFunction;
using MelbeMex.Sys;
using MelbeMex.Sys.IO;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;
using System.Net;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Sys.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Data;
using System.Threading.Tasks;
using System.Threading;
using static MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16.MCC_Iridium_Protocols;
using System.IO;
using System.IO.Compression;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    /// <summary>
    /// Run walks _providers with foreach typed as IMccInterface, which casts each element, so every
    /// provider added through AddProvider must implement IMccInterface or Run throws
    /// InvalidCastException.
    /// </summary>
    public class InterfaceCommsService : IService, ICommsService, IRunnable
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(InterfaceCommsService));

        MccCommunicator _mccGprs;

        /// <summary>
        /// Timer cookies matched with Equals in TimerResponseTimedOut; each value must stay
        /// distinct or one timeout would be handled as another, and setting a cookie again replaces
        /// nothing else.
        /// </summary>
        private readonly string RESEND_COOKIE = "RESEND_COOKIE";
        private readonly string RESEND_SATELLITE_COOKIE = "RESEND_SATELLITE_COOKIE";
        private readonly string CLEAR_MCC_AND_RESEND_COOKIE = "CLEAR_MCC_AND_RESEND_COOKIE";

        string _name = "InterfaceCommsService";
        ResponseTimer _timer;
        ProviderCollection _providers = new ProviderCollection();
        int _fleetId = 0;
        int _vehicleId = 0;
        string _serialNumber = null;
        UnitKey _unitKey;
        string _mccAddress = null;
        bool _satelliteModemUsed = false;
        /// <summary>
        /// GPRS queue whose head is the packet currently being sent or awaited; most access locks
        /// on the queue object itself.
        /// </summary>
        Queue<Packet> _queuedPackets;
        Queue<Packet> _queuedSatellitePackets;
        /// <summary>
        /// Holds the pieces of only the head of _queuedSatellitePackets; the send and result code
        /// guards it with the lock on _queuedSatellitePackets rather than its own.
        /// </summary>
        Queue<Iridium_MCC_Packet> _queuedSatelliteIridiumPackets;
        List<MCCPacketType> _packetTypesSatellite;
        /// <summary>
        /// Largest satellite piece in bytes, read from the profile with a default of 330;
        /// CreateNextIriduimPacket also splits by twice this value.
        /// </summary>
        int _packetSatelliteMaxSize;
        int _profileId;
        bool _gprsActiveStatus = false;
        /// <summary>
        /// Sequence id of the satellite piece awaiting a result, or -1 when none is outstanding;
        /// results with any other id are ignored.
        /// </summary>
        int _satelliteMccSequenceID = -1;
        /// <summary>
        /// Consecutive GPRS retry failures; an ack resets it, and passing ten triggers a reconnect.
        /// </summary>
        int _mccPacketFailCount = 0;
        DateTime _lastPacketSent = DateTime.MinValue;
        DateTime _lastPacketAck = DateTime.MinValue;
        DateTime _lastPacketReceived = DateTime.MinValue;
        IReachabilityService _reachabilityService;
        IM16Service _m16;
        /// <summary>
        /// Buffer for a multi-piece satellite message being joined; null between messages.
        /// </summary>
        private MemoryStream _receivedSatelliteData;
        TriStateStatus _satelliteStatus = TriStateStatus.Disconnected;
        /// <summary>
        /// Whether "Satellite Active" has been sent without a matching "Satellite De-Active";
        /// loaded from and saved to the profile service.
        /// </summary>
        bool _satelliteActiveMessageSent = false;
        bool _ethernetSolution = false;

        public event InterfaceCommsService.AckReveivedDelegate OnAckReceived;
        public event MccPacketDelegate OnPacketSent;
        public event MccPacketDelegate OnPacketReceived;
        public event InterfaceCommsService.MccQueueSizeDelegate OnQueueSizeChanged;
        public event InterfaceCommsService.MccQueueSizeDelegate OnQueueSatelliteSizeChanged;
        public event InterfaceCommsService.MccQueueSizeDelegate OnQueueSatelliteIridiumSizeChanged;
        public event InterfaceCommsService.MccInitData InitDataChanged;
        public event InterfaceCommsService.MccInitData SatDataChanged;

        /// <summary>
        /// Looks up the provider registered as "MccDataHandler"; the as-cast gives null if that
        /// provider is missing or of another type, and Run and several handlers call through it
        /// directly, so that provider must be added before Run.
        /// </summary>
        public IMccDataHandler DataHandler
        {
            get
            {
                return _providers["MccDataHandler"] as IMccDataHandler;
            }
        }

        public int FleetId
        {
            get { return _fleetId; }
        }

        public int VehicleId
        {
            get { return _vehicleId; }
        }

        public string MccAddress
        {
            get { return _mccAddress; }
        }

        public UnitKey Unit
        {
            get { return _unitKey; }
        }

        public bool IsSatelliteModemUsed
        {
            get { return _satelliteModemUsed; }
        }

        /// <summary>
        /// Chooses the state from connectivity first, then the GPRS or ethernet flag, then the
        /// satellite setting, returning None when no case applies.
        /// </summary>
        public CommsState CurrentCommsState
        {
            get
            {
                CommsState state = CommsState.None;

                if (_reachabilityService != null && !_reachabilityService.IsCurrentProfileConnected)
                {
                    //We should not be picking the commsstate as Gprs, when the Network is off.
                    return state;
                }
                
                // Ethernet counts as GPRS here; the queue length then picks the state, e.g. 0
                // queued gives Gprs and 3 queued gives GprsWithQueue.
                if ((_gprsActiveStatus) || _ethernetSolution)
                {
                    lock (_queuedPackets)
                    {
                        if (_queuedPackets.Count == 0)
                        {
                            state = CommsState.Gprs;
                        }
                        else
                        {
                            state = CommsState.GprsWithQueue;
                        }
                    }
                }
                else if (_satelliteModemUsed)
                {
                    state = CommsState.Satellite;
                }

                return state;
            }
        }

        /// <summary>
        /// True when any queued GPRS packet is a Login or Logout; the loop keeps scanning after a
        /// match, which does not change the result.
        /// </summary>
        public bool IsMoreLoginLogoutPacketsInQueue
        {
            get
            {
                bool rc = false;

                lock (_queuedPackets)
                {
                    foreach (Packet packet in _queuedPackets)
                    {
                        if (packet.PacketType == (int)MCCPacketType.Login || packet.PacketType == (int)MCCPacketType.Logout)
                        {
                            rc = true;
                        }
                    }
                }

                return rc;
            }
        }

        /// <summary>
        /// Read from the communicator, so it needs Initialise to have created _mccGprs.
        /// </summary>
        public bool IsDownloadingSplitPacket
        {
            get { return _mccGprs.IsDownloadingSplitPacket; }
        }

        public int PacketCount
        {
            get
            {
                lock (_queuedPackets)
                {
                    return _queuedPackets.Count;
                }
            }
        }

        public DateTime LastPacketAck
        {
            get
            {
                return _lastPacketAck;
            }
        }

        public int SatPacketCount
        {
            get
            {
                lock (_queuedSatellitePackets)
                {
                    return _queuedSatellitePackets.Count;
                }
            }
        }

        public int IridiumCount
        {
            get
            {
                lock (_queuedSatelliteIridiumPackets)
                {
                    return _queuedSatelliteIridiumPackets.Count;
                }
            }
        }

        public TriStateStatus SatelliteStatus
        {
            get { return _satelliteStatus; }
        }

        public int SatSignalStrength { get; set; }

        #region IService Members

        /// <summary>
        /// Unhooks the reachability handler, then disposes every non-null provider, the
        /// communicator and the timer; _timer is set to null so a second call does not dispose it
        /// again.
        /// </summary>
        public void Dispose()
        {
            if(_reachabilityService != null)
            {
                _reachabilityService.CurrentProfileConnectionChanged -= new CurrentProfileConnectionChangedEventHandler(ReachabilityServiceCurrentProfileConnectionChanged);
            }
            foreach (IProvider provider in _providers)
            {
                if (provider != null)
                {
                    provider.Dispose();
                }
            }

            if (_mccGprs != null)
            {
                _mccGprs.Dispose();
            }

            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// Providers are wired to this service only in Run, so they must be added before Run is
        /// called.
        /// </summary>
        public void AddProvider(IProvider provider)
        {
            _providers.Add(provider);
        }

        /// <summary>
        /// Creates the timer, the GPRS communicator and all empty queues and hooks the
        /// communicator's data, ack and retry-fail events; every other member assumes these exist.
        /// </summary>
        public void Initialise(string name, IConfigSection configSection)
        {
            _name = name;

            IEventFactory factory = configSection.CreateInstance("EventFactoryType") as IEventFactory;
            _timer = new ResponseTimer(factory);
            _timer.ResponseTimedOut += new ResponseTimer.ResponseTimerEvent(TimerResponseTimedOut);
            _mccGprs = new MccCommunicator(_timer);
            _mccGprs.OnDataReceived += new MccCommunicator.ReceivedDataDelegate(MccGprs_OnDataReceived);
            _mccGprs.OnAckReceived += new MccCommunicator.MccPacketDelegate(MccGprs_OnAckReceived);
            _mccGprs.OnRetryFail += new MccCommunicator.MccPacketDelegate(MccGprs_OnRetryFail);

            _queuedPackets = new Queue<Packet>();

            _lastPacketSent = DateTime.MinValue;
            _lastPacketAck = DateTime.MinValue;
            _lastPacketReceived = DateTime.MinValue;

            _queuedSatellitePackets = new Queue<Packet>();
            _queuedSatelliteIridiumPackets = new Queue<Iridium_MCC_Packet>();

            _satelliteModemUsed = false;
            _satelliteStatus = TriStateStatus.Disconnected;
            SatSignalStrength = 0;
            _packetTypesSatellite = new List<MCCPacketType>();
        }

        public string Name
        {
            get { return _name; }
        }

        public string VersionNumber
        {
            get
            {
                return string.Format("{0}.{1}", MajorNumber, MinorNumber);
            }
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
            // Returns the creation time of the assembly file on disk.
            get { return new FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime; }
        }

        #endregion

        #region IEnumerable Members

        public System.Collections.IEnumerator GetEnumerator()
        {
            return _providers.GetEnumerator();
        }
        #endregion

        #region IRunnable Members

        /// <summary>
        /// Setup order matters: profile settings before the stored queue, providers before the data
        /// handler hook, and the phone GPRS state only after the profile's satellite settings are
        /// known.
        /// </summary>
        public void Run()
        {
            try
            {
                // A resolution failure leaves the reachability service null; every connectivity
                // check in this class then treats the link as connected.
                _reachabilityService = ServiceContainer.Resolve<IReachabilityService>();
                _reachabilityService.CurrentProfileConnectionChanged += new CurrentProfileConnectionChangedEventHandler(ReachabilityServiceCurrentProfileConnectionChanged);
            }
            catch
            {
                _reachabilityService = null;
            }

            // A null service or a connected profile starts the communicator now; otherwise the
            // connection-changed handler starts it later.
            if (_reachabilityService == null || _reachabilityService.IsCurrentProfileConnected)
            {
                //if we are not connected we should stay stopped, the connectionstatuschanged event will start us when we are connected.
                _mccGprs.Start();
            }
            
            CurrentProfileService profileService = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
            profileService.OnProfileConfigChanged += new CurrentProfileService.ProfileChangedDelegate(ProfileUpdated);
            // Called once directly so _profileId, the satellite settings and _packetTypesSatellite
            // are set before LoadGprsQueue filters by profile id and before
            // OnPhoneGPRSActiveChange reads the satellite type list.
            ProfileUpdated();
            // Load any previously stored MCC packets from disk
            LoadGprsQueue();

            _log.DebugFormat("FleetId {0}, VehicleId {1}, _unitKey {2}", _fleetId, _vehicleId, _unitKey);
            _log.DebugFormat("Profile FleetId {0}, VehicleId {1}, _unitKey {2}", profileService.CurrentFleetId, profileService.CurrentUnitId, profileService.CreateUnitKey());

            foreach (IMccInterface provider in _providers)
            {
                provider.SetResponseTimer(_timer);
                provider.OnSendMessageToMcc += new SendMessageToMcc(InterfaceOnSendMessageToMcc);
                provider.OnPacketReceived += new MccPacketDelegate(InterfaceOnPacketReceived);
                // Providers get the profile's identity here; UpdateFleetAndVehicle later pushes
                // the unit key this class builds itself.
                provider.UpdateFleetAndVehicle(profileService.CurrentFleetId, profileService.CurrentUnitId, profileService.CreateUnitKey(),false);
            }

            DataHandler.OnPredefinedFunction += new MccPredefinedFunctionDelegate(OnPredefinedFunction);


            MelbeMex.Services.Phone.IPhoneService phoneService = ServicesList.Instance["Phone"] as MelbeMex.Services.Phone.IPhoneService;
            // Without a phone service GPRS is taken as always active, so the satellite route in
            // InterfaceOnSendMessageToMcc and the queue move in OnPhoneGPRSActiveChange never
            // apply.
            if (phoneService != null)
            {
                var phoneProvider = phoneService.Provider;
                phoneProvider.GprsActiveChanged += new MelbeMex.Services.Phone.PhoneEvent(OnPhoneGPRSActiveChange);
                // Applied once at once so the current GPRS state takes effect, which may move
                // packets to the satellite queue before any change event arrives.
                OnPhoneGPRSActiveChange(phoneProvider);
            }
            else
            {
                _gprsActiveStatus = true;
            }

            _m16 = ServicesList.Instance["M16"] as IM16Service;

            // The M16 service is optional here; without it none of the satellite, address, unit-id
            // or channel events arrive.
            if (_m16 != null)
            {
                _m16.OnSatelliteMCCPacketTxdResult += new SatelliteMccDataTxdResult(SatelliteIridiumMCCTxdResult);
                _m16.OnSatelliteMCCPacketRxd += new SatelliteMccDataRxd(SatelliteIridiumMCCPacketRxd);
                _m16.OnInterfaceChannelsChanged += new InterfaceChannelsChanged(UpdateInterfaceChannels);
                _m16.OnMDTServerAddress += new MDTServerAddress(MccServerAddressChanged);
                _m16.OnMDTUnitID += new MDTUnitID(UnitIdChanged);
                _m16.OnSatellilteStateChange += new SatelliteStatusUpdate(SatellilteStatusStateChange);
            }

            Sys.IO.Nec.INECComs necComms = ServicesList.Instance["NEC"] as Sys.IO.Nec.INECComs;
            if (necComms != null)
            {
                necComms.PacketReceived += new Sys.IO.Nec.PacketHandler(NecCommsPacketReceived);
            }

            // Arms the two-minute watchdog at start; unless an ack clears it or a queued send
            // re-arms it, its timeout clears the communicator's queues and resends the head.
            _timer.SetTimer( CLEAR_MCC_AND_RESEND_COOKIE, null, 120 * 1000);
        }


        #endregion

        /// <summary>
        /// Returns null when no provider has that name or when it is not an IMccInterface.
        /// </summary>
        public IMccInterface GetInterface(string name)
        {
            if (_providers.ContainsProvider(name))
            {
                return _providers[name] as IMccInterface;
            }

            return null;
        }

        #region events
        /// <summary>
        /// Ends the current head packet: the watchdog is cleared, received data is noted, the head
        /// is removed and the next one sent. Monitor locks are re-entrant, so holding
        /// _queuedPackets here while RemovePacket and SendNextPacket take it again does not block.
        /// </summary>
        public void PackedAcked()
        {
            _log.Debug("packet acked, Clear MCCResend timer");
            _timer.ClearTimer(CLEAR_MCC_AND_RESEND_COOKIE);
            HasCommsReceivedData = true;
            lock (_queuedPackets) // a packet added between the two must not be sent twice
            {
                RemovePacket();
                SendNextPacket();
            }
        }

        /// <summary>
        /// Schedules a resend of the current head after 30 seconds through RESEND_COOKIE rather
        /// than sending at once; the queue itself is left untouched.
        /// </summary>
        public void ResendLaskPacket()
        {
            _timer.SetTimer(RESEND_COOKIE, null, 30 * 1000);
        }

        #endregion

        #region mccgprs events

        private void MccGprs_OnRetryFail(IMccPacket packet)
        {
            // Each ack resets the count, so the reconnect happens on the eleventh consecutive
            // failure, after which counting starts again from zero.
            _mccPacketFailCount++;
            if (_mccPacketFailCount > 10) //without for 10 retries.
            {
                _mccPacketFailCount = 0;
                _mccGprs.ReConnect();
            }

            bool retry = false;
            bool isKeepAlive = false;
            // Only providers whose channel matches decide what happens to the failed packet; with
            // none matching, neither flag is set and the head is dropped.
            foreach (IMccInterface provider in _providers)
            {
                if (provider.Channel == packet.Channel || (packet.Channel == -1 && provider.ReceiveOldProtocolPacketsOnDefaultChannel))
                {
                    if (provider.PayloadRetryFail(packet))
                    {
                        retry = true;
                    }
                    else if (provider.IsKeepAlive(packet))
                    {
                        isKeepAlive = true;
                    }
                }
            }

            // A provider asking for a retry wins over the keepalive case; the watchdog is cleared
            // because the resend in 30 seconds re-arms it.
            if (retry)
            {
                _log.Debug("RetryFail, Clear MCCResend timer");
                _timer.ClearTimer(CLEAR_MCC_AND_RESEND_COOKIE); //new one is set when packet is resent
                ResendLaskPacket();
            }
            else if (!isKeepAlive) //If we are no longer able to send keepalives then this just adds the delay from the last packet failing to when we get our data cleared off the queue
            {
                // Neither retry nor keepalive: the head is dropped as if acknowledged so the queue
                // moves on. This also sets HasCommsReceivedData, so the interruption check below
                // then fires.
                PackedAcked();
            }

            // Raised once per interruption: IsCommsInterrupted stays true until CommsReEstablished
            // or a reconnection resets it.
            if (HasCommsReceivedData && !IsCommsInterrupted)
            {
                IsCommsInterrupted = true;

                if (OnCommsInterrupted != null)
                {
                    OnCommsInterrupted();
                }
            }
        }

        /// <summary>
        /// An ack ends the failure run, may release the head, records the ack time and ends any
        /// interruption.
        /// </summary>
        private void MccGprs_OnAckReceived(IMccPacket packet)
        {
            _mccPacketFailCount = 0;

            bool response = false;
            foreach (IMccInterface provider in _providers)
            {
                if (provider.Channel == packet.Channel || (packet.Channel == -1 && provider.ReceiveOldProtocolPacketsOnDefaultChannel))
                {
                    if (provider.AcknowledgeReceived(packet))
                    {
                        response = true;
                    }
                }
            }

            // The head is removed only when a matching provider claims the ack; other acks still
            // update the time and raise OnAckReceived.
            if (response)
            {
                PackedAcked();
            }

            _lastPacketAck = DateTime.Now;
            if (OnAckReceived != null)
            {
                OnAckReceived(_lastPacketAck);
            }

            CommsReEstablished();
        }

        /// <summary>
        /// Incoming GPRS data goes to every provider on the matching channel, so more than one
        /// provider can parse the same bytes.
        /// </summary>
        private void MccGprs_OnDataReceived(byte[] data, int channel)
        {
            foreach (IMccInterface provider in _providers)
            {
                if (provider.Channel == channel || (channel == -1 && provider.ReceiveOldProtocolPacketsOnDefaultChannel))
                {
                    provider.ParseDataPacket(data);
                }
            }

            CommsReEstablished();
        }
        private void MccServerAddressChanged(IPEndPoint address)
        {
            string ipAddress = address.ToString();
            // Compared as the endpoint's string form, address and port, so the same endpoint again
            // changes nothing and raises no event.
            if (_mccAddress == null || !_mccAddress.Equals(ipAddress))
            {
                _log.ErrorFormat("MCC address changed to {0}", ipAddress);

                _mccAddress = ipAddress;
                // The communicator is given the endpoint together with the fixed value 4449.
                _mccGprs.SetMccAddress(address, 4449);

                if (InitDataChanged != null)
                {
                    InitDataChanged();
                }
            }
        }

        /// <summary>
        /// Combines the M16's current fleet id with the new unit id and the last known serial
        /// number.
        /// </summary>
        void UnitIdChanged(int Id)
        {
            UpdateFleetAndVehicle(_m16.FleetID, Id, _serialNumber);
        }

        /// <summary>
        /// Providers whose interface type has no entry keep their channel; InitDataChanged is
        /// raised even when nothing changed.
        /// </summary>
        private void UpdateInterfaceChannels(Dictionary<InterfaceType, int> channels)
        {
            foreach (IMccInterface provider in _providers)
            {
                if (channels.ContainsKey(provider.InterfaceType))
                {
                    provider.Channel = channels[provider.InterfaceType];
                }
            }

            if (InitDataChanged != null)
            {
                InitDataChanged();
            }
        }

        #endregion

        #region Satellite Modem events

        /// <summary>
        /// Handles the modem's result for a satellite piece; failures and results for other
        /// sequence ids are ignored, so the piece stays at the head and goes again when
        /// RESEND_SATELLITE_COOKIE fires.
        /// </summary>
        private void SatelliteIridiumMCCTxdResult(bool result, int SatelliteMCCSequenceID)
        {
            try
            {
                _log.InfoFormat("received satellite result: {0}, seq:{1}, last sent seq id {2}", result, SatelliteMCCSequenceID, _satelliteMccSequenceID);

                if (result && SatelliteMCCSequenceID == _satelliteMccSequenceID)
                {
                    _satelliteMccSequenceID = -1;

                    // This lock guards both satellite queues, matching SendNextPacketSatellite.
                    lock (_queuedSatellitePackets)
                    {
                        //get this one off, so the next one can be sent.
                        if (_queuedSatelliteIridiumPackets.Count > 0) //this should never be 0, because result is true
                        {
                            _log.Info("removing packet form Iridium queue");
                            _queuedSatelliteIridiumPackets.Dequeue();

                            if (OnQueueSatelliteIridiumSizeChanged != null)
                            {
                                OnQueueSatelliteIridiumSizeChanged(_queuedSatelliteIridiumPackets.Count);
                            }
                        }
                        
                        // The original packet leaves the satellite queue only after its last piece
                        // is confirmed; a packet cut into three pieces needs three matching
                        // results.
                        if (_queuedSatelliteIridiumPackets.Count == 0 && _queuedSatellitePackets.Count > 0)
                        {
                            _log.Info("removing packet form satellite queue");
                            RemoveSatPacket();
                        }
                    }

                    // Called outside the lock; it takes the lock itself, builds pieces for the
                    // next packet if none are pending, and sends one.
                    SendNextPacketSatellite();
                }
            }
            catch (Exception e)
            {
                _log.Error("Error in processing the satellite modem send mcc packet response",e);
            }
        }

        /// <summary>
        /// Joins multi-piece satellite messages and passes the complete payload to the providers on
        /// the matching channel.
        /// </summary>
        private void SatelliteIridiumMCCPacketRxd(Iridium_MCC_Packet iridiMccPacket)
        {
            try
            {

                byte[] payload = null;
                // A single-piece message is parsed directly without touching the join buffer.
                if (iridiMccPacket.IridiPacketTotal == 1)
                {
                    payload = iridiMccPacket.Payload;
                }
                else
                {

                    //join all of the packets into one here
                    if (iridiMccPacket.IridiPacketNo == 1) //new beam event
                    {
                        // Piece 1 starts a fresh buffer, discarding any unfinished earlier
                        // message; later pieces are appended in the order they arrive.
                        _receivedSatelliteData = new MemoryStream();
                    }

                    // A later piece arriving with no buffer started throws here, and the catch
                    // below logs it without parsing anything.
                    _receivedSatelliteData.Write(iridiMccPacket.Payload, 0, iridiMccPacket.Payload.Length);

                    if (iridiMccPacket.IridiPacketNo == iridiMccPacket.IridiPacketTotal) //new beam event
                    {
                        // With IridiPacketTotal 3, pieces 1 and 2 only fill the buffer and piece 3
                        // yields the joined payload and resets the buffer to null.
                        payload = _receivedSatelliteData.ToArray();
                        _receivedSatelliteData = null;
                    }
                }

                int logLength = -1;
                // Nothing is parsed until the last piece; logLength stays -1 for the earlier ones.
                if (payload != null)
                {
                    logLength = payload.Length;
                    foreach (IMccInterface provider in _providers)
                    {
                        if (provider.Channel == iridiMccPacket.Channel || (iridiMccPacket.Channel == -1 && provider.ReceiveOldProtocolPacketsOnDefaultChannel))
                        {
                            provider.ParseDataPacket(payload);
                        }
                    }
                }
                
                _log.InfoFormat("Satellite IridiMCC Packet decoding.  Packet No:{0} of Packet Total:{1}, length:{2}",
                    iridiMccPacket.IridiPacketNo, iridiMccPacket.IridiPacketTotal, logLength);
            }
            catch (Exception e)
            {
                _log.Error("Error in processing the incoming IridiMCC packet from the satellite modem",e);
            }
        }

        /// <summary>
        /// Maps modem reports to _satelliteStatus and signal strength, but only when the profile
        /// enables the satellite.
        /// </summary>
        void SatellilteStatusStateChange(SatelliteStatusData status)
        {
            if (_satelliteModemUsed) //Check this is a modem that we'll actually use, if satellite is set in the profile.
            {
                TriStateStatus originalState = _satelliteStatus;
                _log.InfoFormat("MCC satellite state changed event {0}, buffer {1}", status.modemState.ToString(), status.mccDataTxdInSatelliteBuffer);
                if (status.modemPresent)
                {
                    switch (status.modemState)
                    {
                        case SatelliteStatusData.BeamModemState_Enum._On:
                        case SatelliteStatusData.BeamModemState_Enum._Initilising:
                        case SatelliteStatusData.BeamModemState_Enum._Status_Checking:
                        case SatelliteStatusData.BeamModemState_Enum._ClearingRxdBuffer:
                        case SatelliteStatusData.BeamModemState_Enum._MailBoxCheck:
                        case SatelliteStatusData.BeamModemState_Enum._Active:
                        case SatelliteStatusData.BeamModemState_Enum._Sending:
                        case SatelliteStatusData.BeamModemState_Enum._Receiving:
                            SatSignalStrength = status.signalStrength;
                            // For the working states a positive signal gives Connected and zero
                            // gives Connecting, e.g. signal 3 gives Connected and signal 0 gives
                            // Connecting.
                            _satelliteStatus = status.signalStrength > 0 ? TriStateStatus.Connected : TriStateStatus.Connecting;
                            break;
                        case SatelliteStatusData.BeamModemState_Enum._Off:
                            SatSignalStrength = 0;
                            _satelliteStatus = TriStateStatus.Disconnected;
                            break;
                        // Any other modem state leaves status and signal strength as they were.
                        default:
                            break;
                    }
                }
                else
                {
                    SatSignalStrength = 0;
                    _satelliteStatus = TriStateStatus.Disconnected;
                }

                _log.InfoFormat("old status {0}, current status {1}, signal {2}", originalState, _satelliteStatus, SatSignalStrength);

                if (SatDataChanged != null)
                {
                    SatDataChanged();
                }

                // Only a change out of Disconnected sends the message, and
                // _satelliteActiveMessageSent stops a repeat until OnPhoneGPRSActiveChange sends
                // "Satellite De-Active" and resets it.
                if (originalState == TriStateStatus.Disconnected && _satelliteStatus != TriStateStatus.Disconnected)
                {
                    //we are using the satellite, probably for the first time after the application is closed.  Send a message to the client.
                    if (!_satelliteActiveMessageSent)
                    {
                        DataHandler.SendMessage("Satellite Active");
                        SetSatActiveSent(true);
                    }
                }
            }
        }

        private void NecCommsPacketReceived(Sys.IO.Nec.NECPacket necPacket, ref bool handled)
        {
            // Only peripheral responses whose first payload byte is 96 are parsed as version and
            // serial data; handled is not set, so the packet is not marked as consumed.
            if (necPacket.MessageType == Sys.IO.Nec.MessageType.PeripheralResponse && necPacket.Payload[0] == 96)
            {
                Services.Comms.NecProtocol.CE_VersionSerialNumber resp = new NecProtocol.CE_VersionSerialNumber();
                resp.Parse(necPacket.Payload);

                string serialNumber = resp.SerialNumber.Trim();
                // E.g. "TCS123456" becomes "123456"; CreateUnitKey later needs the result to parse
                // as a long to use it.
                if (serialNumber.StartsWith("TCS"))
                {
                    serialNumber = serialNumber.Substring(3);
                }
                // The same serial does nothing; a new one keeps the current fleet and vehicle and
                // rebuilds the unit key.
                if (!serialNumber.Equals(_serialNumber))
                {
                    UpdateFleetAndVehicle(_fleetId, _vehicleId, serialNumber);
                }
            }
        }
        #endregion

        /// <summary>
        /// IPAddress.Parse accepts only a literal IP and throws FormatException otherwise; the
        /// address is applied before the identity.
        /// </summary>
        public void InitialiseFromProfile(int fleetId, int vehicleId, string mccAddress, int mccPort, string serialNumber)
        {
            _log.DebugFormat("InitialiseFromProfile FleetId {0}, VehicleId {1}, mccAddress {2}, mccPort {3}, serialNumber = {4}", _fleetId, _vehicleId, mccAddress, mccPort, _serialNumber);
            IPEndPoint address = new IPEndPoint(IPAddress.Parse(mccAddress), mccPort);
            MccServerAddressChanged(address);
            UpdateFleetAndVehicle(fleetId, vehicleId, serialNumber);
        }

        private void UpdateFleetAndVehicle(int fleetId, int vehicleId, string serialNumber)
        {
            // Built from the fields before they change so it can be compared with the new key;
            // CreateUnitKey always returns an object, falling back to fleet and vehicle.
            UnitKey originalUnitKey = CreateUnitKey();
            bool vehicleSerialChanged = _fleetId != fleetId || _vehicleId != vehicleId || _serialNumber != serialNumber;
            _fleetId = fleetId;
            _vehicleId = vehicleId;
            // The fields are stored even when the checks below reject them, so a later call that
            // completes the data, such as the serial from the NEC, combines with these values.
            _serialNumber = serialNumber;

            // A non-positive fleet or vehicle, or an empty serial, returns here and leaves
            // _unitKey, the communicator and the providers unchanged.
            if (fleetId <= 0 || vehicleId <= 0)
            {
                return;
            }
            
            if (string.IsNullOrEmpty(serialNumber))
            {
                return;
            }

            bool firstInitialised = false;

            // A null key means no earlier call got past the checks, which is what marks first
            // initialisation.
            if (_unitKey == null)
            {
                firstInitialised = true;
            }
            _unitKey = CreateUnitKey();

            if (vehicleSerialChanged)
            {
                _log.ErrorFormat("UpdateFleetAndVehicle FleetId {0}, VehicleId {1}, _unitKey {2}, old unitKey {3}, firstInitialised {4}", _fleetId, _vehicleId, _unitKey, originalUnitKey, firstInitialised);
            }
            else
            {
                _log.DebugFormat("UpdateFleetAndVehicle FleetId {0}, VehicleId {1}, _unitKey {2}, old unitKey {3}, firstInitialised {4}", _fleetId, _vehicleId, _unitKey, originalUnitKey, firstInitialised);
            }

            _mccGprs.Unit = _unitKey;

            foreach (IMccInterface provider in _providers)
            {
                provider.UpdateFleetAndVehicle(_fleetId, _vehicleId, _unitKey,firstInitialised);
            }

            // On first initialisation the current GPRS head is sent and, if satellite packets are
            // waiting, satellite sending is scheduled ten seconds later through
            // RESEND_SATELLITE_COOKIE.
            if(firstInitialised)
            {
                SendNextPacket();
                //now resend the satellite stuff if we have any
                if(_queuedSatellitePackets.Count > 0)
                {
                    _timer.SetTimer(RESEND_SATELLITE_COOKIE, null, 10 * 1000);
                }

                if (InitDataChanged != null)
                {
                    InitDataChanged();
                }
            }
            else if(originalUnitKey != _unitKey)
            {
                lock (_queuedPackets)
                {
                    ClearPackets();
                }

                if (InitDataChanged != null)
                {
                    InitDataChanged();
                }
            }
        }

        private void ProfileUpdated()
        {
            CurrentProfileService profileService = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
            _profileId = profileService.CurrentProfileId;
            // The satellite flag is read only on ThreeSixT hardware; elsewhere it keeps its value,
            // which Initialise sets to false.
            if (ServiceContainer.Hardware == HardwareType.ThreeSixT)
            {
                _satelliteModemUsed = profileService.GetOverrideBool("SatelliteEnabled", false);
            }
            _packetSatelliteMaxSize = profileService.GetOverrideInt("SatelliteMaxPacketSize", 330);
            _ethernetSolution = profileService.GetOverrideBool("EthernetSolution", false);

            _packetTypesSatellite.Clear();
            // Blocks on the SQLite query; the satellite packet types are rebuilt from this
            // profile's SatelliteData rows, and no rows leaves the list empty, which closes the
            // satellite route in InterfaceOnSendMessageToMcc.
            Task<List<SatelliteData>> task = Database.GetConnection(CancellationToken.None).Table<SatelliteData>()
                .Where(c => c.ProfileId == profileService.CurrentProfileId)
                .ToListAsync();
            task.Wait();
            if (task.Result.Count > 0)
            {
                foreach (SatelliteData data in task.Result)
                {
                    _packetTypesSatellite.Add(data.PacketType);
                }
            }

            // Loaded last so a restart keeps whether "Satellite Active" was already sent.
            _satelliteActiveMessageSent = profileService.SatelliteActiveMessageSent;
        }

        /// <summary>
        /// Serves server commands that inspect or change the GPRS queue or return logs; every
        /// branch answers through SendPredefinedFunctionResult with the success flag true, the
        /// payload carrying the outcome.
        /// </summary>
        void OnPredefinedFunction(PreDefinedFunction.PredefinedFunction function, bool start, byte[] parameters)
        {
            // Clears both queues, this profile's stored packets and the cached login; the payload
            // is one byte, 1 on success and 0 from new byte[1] on an exception.
            if (function == PreDefinedFunction.PredefinedFunction.MccQueueClear) //dropmcc queue
            {
                try
                {
                    ClearPackets();
                    DataHandler.ClearCachedLogin();
                    DataHandler.SendPredefinedFunctionResult(function, true, new byte[]{1} );
                }
                catch (System.Exception e)
                {
                    _log.ErrorFormat("Exception thrown trying to execute PredefinedFunction.DropMccQueue. {0}", e.Message);
                    DataHandler.SendPredefinedFunctionResult(function, true, new byte[1]);
                }
            }
            else if (function == PreDefinedFunction.PredefinedFunction.MccQueueCount)
            {
                // The count goes back as BitConverter's four bytes in machine byte order, e.g. 5
                // queued gives 05 00 00 00 on a little-endian device; -1, all bytes FF, reports an
                // exception.
                int queueCount = 0;
                try
                {
                    lock (_queuedPackets)
                    {
                        queueCount = _queuedPackets.Count;
                    }
                }
                catch (System.Exception e)
                {
                    _log.ErrorFormat("Exception thrown trying to execute PredefinedFunction.MccQueueCount. {0}", e.Message);
                    queueCount = -1;
                }

                DataHandler.SendPredefinedFunctionResult(function, true, BitConverter.GetBytes(queueCount));
            }
            else if (function == PreDefinedFunction.PredefinedFunction.GetFirstMccPacket)
            {
                // Returns the head's data without removing it, or an empty payload when the queue
                // is empty.
                byte[] payload = new byte[0];
                try
                {
                    lock (_queuedPackets)
                    {
                        if (_queuedPackets.Count > 0)
                        {
                            Packet packet = _queuedPackets.Peek();
                            payload = packet.Data;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    _log.ErrorFormat("Exception thrown trying to execute PredefinedFunction.GetFirstMccPacket. {0}", e.Message);
                    payload = new byte[0];
                }
                DataHandler.SendPredefinedFunctionResult(function, true, payload);
            }
            else if (function == PreDefinedFunction.PredefinedFunction.MccPendingSend)
            {
                // Sends the head again without removing it; the reply does not wait for an ack.
                SendNextPacket();
                DataHandler.SendPredefinedFunctionResult(function, true, new byte[] { 1 });
            }
            else if (function == PreDefinedFunction.PredefinedFunction.MccPendingDelete)
            {
                // The head packet, if there is one, is removed from the queue and from the
                // database.
                RemovePacket();
                SendNextPacket();
                DataHandler.SendPredefinedFunctionResult(function, true, new byte[] { 1 });
            }
            else if (function == PreDefinedFunction.PredefinedFunction.MccPendingEnd)
            {
                //get the istate log file
                FileInfo originalLogFile = new FileInfo(Logger.FileName);
                // Works on a copy of the log file; any old copy is deleted first because File.Copy
                // without overwrite throws when the target exists.
                if (originalLogFile.Exists)
                {
                    FileInfo logFile = new FileInfo(Logger.FileNameCopy);
                    if (logFile.Exists)
                    {
                        _log.Info("copy log file alread exists, delete it");
                        logFile.Delete();
                    }
                    File.Copy(originalLogFile.FullName, logFile.FullName);
                    logFile.Refresh();
                    if (logFile.Exists)
                    {
                        ByteStreamReader bsr = new ByteStreamReader(parameters);
                        // The first four bytes of parameters give how many bytes of the log to
                        // return; 0, or a value not below the file length, returns the whole file,
                        // otherwise only its tail.
                        int requiredLength = bsr.Read4ByteInteger();
                        _log.InfoFormat("required length {0} - copy log file length {1}", requiredLength, logFile.Length);
                        byte[] file = new byte[logFile.Length];
                        if (requiredLength != 0 && requiredLength < logFile.Length)
                        {
                            file = new byte[requiredLength];
                        }
                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (FileStream fs = File.OpenRead(logFile.FullName))
                            {
                                // leaveOpen is true so ms outlives the archive; the archive must
                                // be disposed before ms.ToArray because disposing writes the zip's
                                // central directory.
                                using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                                {
                                    // E.g. a 10000-byte copy with 2000 requested: the buffer is
                                    // 2000 bytes and reading starts at offset 8000, so the last
                                    // 2000 bytes go into the entry.
                                    if (logFile.Length > file.Length)
                                    {
                                        _log.InfoFormat("skiping to the required section {0}", logFile.Length - file.Length);
                                        fs.Seek(logFile.Length - file.Length, SeekOrigin.Begin);
                                    }
                                    using (Stream str = archive.CreateEntry("Log.txt").Open())
                                    {
                                        fs.Read(file, 0, file.Length);
                                        str.Write(file, 0, file.Length);
                                    }
                                }
                            }
                            file = ms.ToArray();

                            _log.InfoFormat("sending bytes {0}", file.Length);
                            DataHandler.SendPredefinedFunctionResult(function, true, file);
                        }
                        // The copy is deleted after sending; when the copy is missing or the log
                        // does not exist, an empty payload is returned instead.
                        logFile.Delete();
                    }
                    else
                    {
                        _log.Info("Copied log file does not exist, send failed result to server");
                        DataHandler.SendPredefinedFunctionResult(function, true, new byte[0]);
                    }
                }
                else
                {
                    DataHandler.SendPredefinedFunctionResult(function, true, new byte[0]);
                }
            }
            else if (function == PreDefinedFunction.PredefinedFunction.DatabaseWriterComms)
            {
                //if the times are null we just take the last 3 hours
                DateTime endTime = DateTime.UtcNow;
                // The default window is the three hours before now, in UTC.
                DateTime startTime = endTime.AddHours(-3);
                // With at least 12 bytes, bytes 0 to 5 give the start and 6 to 11 the end, each as
                // year minus 2000, month, day, hour, minute and second, so a year byte n means
                // 2000 + n.
                if (parameters.Length >= 12)
                {
                    try
                    {
                        startTime = new DateTime(parameters[0] + 2000, parameters[1], parameters[2], parameters[3], parameters[4], parameters[5]);
                        endTime = new DateTime(parameters[6] + 2000, parameters[7], parameters[8], parameters[9], parameters[10], parameters[11]);
                    }
                    catch (Exception e)
                    {
                        _log.InfoFormat("requesting comms data times not able to be read " +
                            "start {0}/{1}/{2} {3}:{4}:{5}, end {6}/{7}/{8} {9}:{10}:{11} - exp {12}", 
                            parameters[2], parameters[1], parameters[0] + 2000, parameters[3], parameters[4], parameters[5],
                            parameters[8], parameters[7], parameters[6] + 2000, parameters[9], parameters[10], parameters[11], e.Message);
                    }
                }

                _log.InfoFormat("requesting comms data (local) for {0} to {1}", startTime.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"), endTime.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"));
                // Blocks on the query for LogData rows whose time lies between the two values,
                // both ends included.
                var task = Database.GetConnection(CancellationToken.None).Table<LogData>().Where(c => c.Time >= startTime && c.Time <= endTime).ToListAsync();
                task.Wait();

                List<LogData> comms = task.Result;
                _log.InfoFormat("found {0} results", comms.Count);
                if (comms.Count > 0)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Writes a CSV with a header row into one Log.txt zip entry; the writer
                        // and archive are closed before the bytes are taken so the zip is
                        // complete.
                        using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                        {
                            using (Stream str = archive.CreateEntry("Log.txt").Open())
                            {
                                using (StreamWriter writer = new StreamWriter(str))
                                {
                                    writer.WriteLine("Time,WiFi,Message,CommsDown,Gps,M16,Mcc,Nec,ScreenOn,PowerSaveMode,IsCharging,Battery,Ignition");
                                    foreach (var comm in comms)
                                    {
                                        writer.WriteLine("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12}", comm.Time, comm.WiFiConnected, comm.Message, comm.CommsDown, comm.GpsCommsInterrupted, comm.M16CommsInterrupted, comm.MccCommsInterrupted, comm.NecCommsInterrupted, comm.IsInteractive, comm.IsPowerSaveMode, comm.IsCharging, comm.BatteryPercentage, comm.Ignition);
                                    }
                                }
                            }
                        }
                        byte[] file = ms.ToArray();

                        _log.InfoFormat("sending bytes {0}", file.Length);
                        DataHandler.SendPredefinedFunctionResult(function, true, file);
                    }
                }
                else
                {
                    _log.Info("returning no data");
                    DataHandler.SendPredefinedFunctionResult(function, true, new byte[0]);
                }
            }
        }

        /// <summary>
        /// Picks one of three routes for a provider's outgoing packet: the satellite queue, an
        /// immediate unqueued send, or the stored GPRS queue.
        /// </summary>
        void InterfaceOnSendMessageToMcc(byte[] data, int channel, MCCPacketType packetType, bool oldProtocol)
        {
            // Each packet is stamped with the current profile id, which ties its stored row to
            // this profile for LoadGprsQueue and ClearPackets.
            Packet packet = new Packet(data, channel, (int)packetType, _profileId);

            // The satellite route needs GPRS inactive, the type listed for satellite, satellite
            // enabled in the profile and a modem not Disconnected; the ethernet setting is not
            // checked here.
            if (!_gprsActiveStatus && _packetTypesSatellite.Contains(packetType) && _satelliteModemUsed && _satelliteStatus != TriStateStatus.Disconnected)
            {
                lock (_queuedSatellitePackets)
                {
                    _log.InfoFormat("add packet {0} to Satellite queue", packetType);
                    AddSatPacket(packet);

                    // Only the first packet in the satellite queue starts sending; later ones wait
                    // for SatelliteIridiumMCCTxdResult to move the queue on.
                    if (_queuedSatellitePackets.Count == 1)
                    {
                        SendNextPacketSatellite();
                    }
                }
            }
            else if (packetType == MCCPacketType.KeepAlive || packetType == MCCPacketType.Asset || packetType == MCCPacketType.PredefinedFunctionResult)
            {
                SendPacketToMCC(packet, false);
            }
            else
            {
                lock (_queuedPackets)
                {
                    // Everything else is stored and queued; it is sent now only when it became the
                    // head, count 1, otherwise the ack chain in PackedAcked reaches it.
                    if (AddPacket(packet) == 1)
                    {
                        SendPacketToMCC(packet, true);
                    }
                }
            }
        }

        void InterfaceOnPacketReceived(DateTime time, MCCPacketType packetType)
        {
            FirePacketReceived(time, packetType);
        }

        /// <summary>
        /// Dispatches timer expiries by cookie; unknown cookies are ignored.
        /// </summary>
        void TimerResponseTimedOut(object cookie, object data)
        {
            if (cookie.Equals(RESEND_COOKIE))
            {
                _log.Debug("Resend cookie timeout");
                SendNextPacket();
            }
            else if (cookie.Equals(RESEND_SATELLITE_COOKIE))
            {
                SendNextPacketSatellite();
            }
            else if (cookie.Equals(CLEAR_MCC_AND_RESEND_COOKIE))
            {
                _log.Error("No data sent for 2 minutes, clear MCC and retry with last packet");
                _mccGprs.ClearMccQueues();
                SendNextPacket();
            }
        }

        #region packet queue

        /// <summary>
        /// Returns the queue length after adding, which InterfaceOnSendMessageToMcc uses to tell
        /// whether the packet is the head; the database insert is started but not awaited.
        /// </summary>
        private int AddPacket(Packet packet)
        {
            int count = 0;

            lock (_queuedPackets)
            {
                _queuedPackets.Enqueue(packet);
                count = _queuedPackets.Count;
            }

            Database.GetConnection(CancellationToken.None).InsertAsync(packet);

            FireQueueSizeChanged(count);
            return count;
        }

        /// <summary>
        /// Satellite packets are stored in the same Packet table as GPRS ones, which is why
        /// LoadGprsQueue in OnPhoneGPRSActiveChange brings them back into the GPRS queue.
        /// </summary>
        private int AddSatPacket(Packet packet)
        {
            int count = 0;

            lock (_queuedSatellitePackets)
            {
                _queuedSatellitePackets.Enqueue(packet);
                count = _queuedSatellitePackets.Count;
            }

            Database.GetConnection(CancellationToken.None).InsertAsync(packet);

            FireSatQueueSizeChanged(count);
            return count;
        }

        /// <summary>
        /// Removes the head, if any, and waits for its row to be deleted; an empty queue does
        /// nothing and raises no event.
        /// </summary>
        private void RemovePacket()
        {
            Packet packet = null;
            int count = 0;
            lock (_queuedPackets)
            {
                if (_queuedPackets.Count > 0)
                {
                    packet = _queuedPackets.Dequeue();
                    count = _queuedPackets.Count;

                    _log.DebugFormat("removed packet {0} from queue", (MCCPacketType)packet.PacketType);
                }
            }

            if (packet != null)
            {
                Task task = Database.GetConnection(CancellationToken.None).DeleteAsync(packet);
                task.Wait();

                FireQueueSizeChanged(count);
            }
        }

        /// <summary>
        /// Same as RemovePacket for the satellite queue; the caller removes the matching pieces
        /// first.
        /// </summary>
        private void RemoveSatPacket()
        {
            Packet packet = null;
            int count = 0;
            lock (_queuedSatellitePackets)
            {
                if (_queuedSatellitePackets.Count > 0)
                {
                    packet = _queuedSatellitePackets.Dequeue();
                    count = _queuedSatellitePackets.Count;

                    _log.InfoFormat("removed packet {0} from sat queue", (MCCPacketType)packet.PacketType);
                }
            }

            if (packet != null)
            {
                Task task = Database.GetConnection(CancellationToken.None).DeleteAsync(packet);
                task.Wait();

                FireSatQueueSizeChanged(count);
            }
        }

        /// <summary>
        /// Empties the GPRS, satellite and piece queues and deletes all stored rows of the current
        /// profile; only the GPRS size event is raised, with 0.
        /// </summary>
        private void ClearPackets()
        {
            _log.Debug("clear all packets from queue");
            lock (_queuedPackets)
            {
                _queuedPackets.Clear();
            }

            lock (_queuedSatellitePackets)
            {
                _queuedSatellitePackets.Clear();
                _queuedSatelliteIridiumPackets.Clear();
            }

            Task task = Database.GetConnection(CancellationToken.None).ExecuteAsync("DELETE from Packet where ProfileId = ?", _profileId);
            task.Wait();

            FireQueueSizeChanged(0);
        }

        /// <summary>
        /// Replaces the in-memory GPRS queue with this profile's stored rows in the order the query
        /// returns them; it depends on _profileId being set by ProfileUpdated.
        /// </summary>
        private void LoadGprsQueue()
        {
            var task = Database.GetConnection(CancellationToken.None).Table<Packet>().Where(c => c.ProfileId == _profileId).ToListAsync();
            task.Wait();

            int count = 0;

            List<Packet> packets = task.Result;
            lock (_queuedPackets)
            {
                _queuedPackets.Clear();
                foreach (Packet packet in packets)
                {
                    _queuedPackets.Enqueue(packet);
                    _log.DebugFormat("Loading Packet {0}", (MCCPacketType)packet.PacketType);
                }

                count = _queuedPackets.Count;
            }


            FireQueueSizeChanged(count);
        }

        /// <summary>
        /// Cuts the head of the satellite queue into pieces without removing it; the caller holds
        /// the satellite lock and calls this only when no pieces are pending.
        /// </summary>
        private void CreateNextIriduimPacket()
        {
            if (_queuedSatellitePackets.Count > 0)
            {
                Packet packet = _queuedSatellitePackets.Peek();
                Iridium_MCC_Packet satPacket = null;

                // Two-level split: first into sections sized by twice the satellite size, then
                // each section into pieces sized by the satellite size; with the default 330 these
                // are 660 and 330.
                List<byte[]> packetsSection = _mccGprs.GetPayloadIntoMCCSegments(packet.Data, _packetSatelliteMaxSize * 2);

                _log.InfoFormat("{0} packets for mcc satellite message of length {1}", packetsSection.Count, packet.Data.Length);

                int satPacketsCount = 1;
                foreach (byte[] data in packetsSection)
                {
                    List<byte[]> iridiPacketsSection = _mccGprs.GetPayloadIntoMCCSegments(data, _packetSatelliteMaxSize);

                    byte iriPacketNo = 1;
                    foreach (var item in iridiPacketsSection)
                    {
                        satPacket = new Iridium_MCC_Packet();
                        satPacket.cMessageType = (MCCPacketType)packet.PacketType;
                        satPacket.Channel = packet.Channel;
                        satPacket.Payload = item;
                        // Unit must already be set, which UpdateFleetAndVehicle does once the
                        // identity is valid.
                        satPacket.iUnitId = (uint)Unit.UnitId;
                        satPacket.SerialNumber = Unit.SerialNumber;
                        satPacket.Hardware = Unit.Hardware;
                        //iridium_mcc_segmentation
                        satPacket.IridiPacketNo = iriPacketNo;
                        // IridiPacketNo and IridiPacketTotal count pieces within a section,
                        // iPacketNumber and iPacketTotal count sections; two sections split into 2
                        // and 1 pieces give section 1 of 2 piece 1 of 2, section 1 of 2 piece 2 of
                        // 2, section 2 of 2 piece 1 of 1. Convert.ToByte throws OverflowException
                        // above 255.
                        satPacket.IridiPacketTotal = System.Convert.ToByte(iridiPacketsSection.Count);
                        satPacket.iPacketNumber = System.Convert.ToByte(satPacketsCount);
                        satPacket.iPacketTotal = System.Convert.ToByte(packetsSection.Count);
                        // Left at 0 here; the real sequence number is set when the piece is
                        // actually sent.
                        satPacket.SequenceNumber = 0;

                        _queuedSatelliteIridiumPackets.Enqueue(satPacket);

                        iriPacketNo++;
                    }

                    satPacketsCount++;
                }

                if (OnQueueSatelliteIridiumSizeChanged != null)
                {
                    OnQueueSatelliteIridiumSizeChanged(_queuedSatelliteIridiumPackets.Count);
                }
            }
        }

        /// <summary>
        /// Sends the head again without removing it; the same packet is resent until an ack, a
        /// give-up or a delete command moves the queue on.
        /// </summary>
        private void SendNextPacket()
        {
            lock (_queuedPackets)
            {
                if (_queuedPackets.Count > 0)
                {
                    Packet packet = _queuedPackets.Peek();

                    bool channelfound = false;
                    foreach (IMccInterface provider in _providers)
                    {
                        if (provider.Channel == packet.Channel || (packet.Channel == -1 && provider.ReceiveOldProtocolPacketsOnDefaultChannel))
                        {
                            channelfound = true;
                        }
                    }

                    // A head with no provider on its channel is dropped from the in-memory queue
                    // and the next head tried, recursively, until one matches or the queue is
                    // empty.
                    if (channelfound)
                    {
                        if (packet.PacketType == (int)MCCPacketType.Login)
                        {
                            //don't send new authentication until we have recevied the cached packet.
                            DataHandler.IsLoginCacheBeingProcessed = true;
                        }
                        SendPacketToMCC(packet, true);
                    }
                    else
                    {
                        _queuedPackets.Dequeue();
                        SendNextPacket(); //try again here.  We can't send this one because it is for a Modem that we are not allowed to use
                    }
                }
            }
        }

        private void SendPacketToMCC(Packet packet, bool clearTimer)
        {
            // When not connected nothing is sent and no event fires; a queued packet stays at the
            // head until reconnection or a timer resends it.
            if (_reachabilityService == null || (_reachabilityService != null && _reachabilityService.IsCurrentProfileConnected))
            {
                // For queued packets a pending 30-second resend is cancelled before sending and
                // the two-minute watchdog re-armed after it.
                if (clearTimer)
                {
                    _timer.ClearTimer(RESEND_COOKIE);
                }
                _log.DebugFormat("sending next packet {0} to MCC", (MCCPacketType)packet.PacketType);
                _mccGprs.SendMessageToMcc(packet.Data, packet.Channel, false);

                if (clearTimer)
                {
                    _log.Debug("Clear MCCResend timer");
                    _timer.SetTimer(CLEAR_MCC_AND_RESEND_COOKIE, null, 2 * 60 * 1000);
                }

                FirePacketSent(DateTime.Now, (MCCPacketType)packet.PacketType);
            }
        }

        /// <summary>
        /// Sends at most one satellite piece per call, building pieces for the next packet when
        /// none are pending; exceptions, including those from piece building, are logged and
        /// swallowed.
        /// </summary>
        private void SendNextPacketSatellite()
        {
            try
            {
                //we want to be fairly frequent at sending packets to satellite, but don't want to mess things up by sending lotsa commands to the m16
                //we don't send packet if there is already one being sent.  The m16 service responds with a result when it is done (but oly if something was there)
                if (_reachabilityService == null || (_reachabilityService != null && _reachabilityService.IsCurrentProfileConnected))
                {
                    lock (_queuedSatellitePackets)
                    {
                        // Pieces are built only when none are pending, so only one source packet
                        // is in pieces at a time.
                        if (_queuedSatelliteIridiumPackets.Count == 0)
                        {
                            CreateNextIriduimPacket();
                        }

                        if (_queuedSatelliteIridiumPackets.Count > 0)
                        {
                            // Re-armed on every pass with a pending piece, so the piece is tried
                            // again every ten seconds until a matching result removes it.
                            _timer.SetTimer(RESEND_SATELLITE_COOKIE, null, 10 * 1000);
                            Iridium_MCC_Packet satPacket = _queuedSatelliteIridiumPackets.Peek();

                            // A piece is handed over only when the modem reports no MCC data in
                            // its buffer and no status request is outstanding; the modem state
                            // must also be 3 or higher in its enum order.
                            if (!_m16.GetSatelliteStatusData.mccDataTxdInSatelliteBuffer && !_m16.WaitingForSatelliteStatusData)
                            {
                                if ((int)_m16.GetSatelliteStatusData.modemState >= 3) // _Active
                                {
                                    // The id comes from the GPRS communicator's sequence and is
                                    // cut to one byte; SatelliteIridiumMCCTxdResult matches the
                                    // modem's result against the stored copy.
                                    satPacket.SequenceNumber = (byte)(_mccGprs.NextSequenceId());

                                    _log.InfoFormat("sending next satellite mcc packet type:{0}, length:{1}, Queue size:{2}, SequenceId:{3}",
                                        satPacket.cMessageType, satPacket.Payload.Length, _queuedSatelliteIridiumPackets.Count, satPacket.SequenceNumber);
                                    _m16.SendSatelliteTxdDataPacket(satPacket);

                                    if (OnPacketSent != null)
                                    {
                                        OnPacketSent(DateTime.Now, satPacket.cMessageType);
                                    }

                                    _satelliteMccSequenceID = satPacket.SequenceNumber;
                                }
                            }
                            else
                            {
                                _log.InfoFormat("Satellite mcc packet already on the m16 queue type:{0}.  Queue size:{1}, bufferInUse:{2}, waitingStatusData:{3}, ",
                                    satPacket.cMessageType, _queuedSatelliteIridiumPackets.Count, _m16.GetSatelliteStatusData.mccDataTxdInSatelliteBuffer, 
                                    _m16.WaitingForSatelliteStatusData);
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                _log.Error(e.Message, e);
            }
        }


        #endregion

        #region Private Methods

        UnitKey CreateUnitKey()
        {
            try
            {
                if (string.IsNullOrEmpty(_serialNumber))
                {
                    return new UnitKey((_fleetId * 256) + _vehicleId); // legacy for server in version 0.17 - HACK for main
                }

                // A numeric serial gives a key of serial and hardware type, e.g. "123456" gives
                // UnitKey(123456, hardware). With no serial, or if parsing throws, the key is
                // fleet × 256 + vehicle, e.g. fleet 3 and vehicle 10 give 778.
                return new UnitKey(long.Parse(_serialNumber), ServiceContainer.Hardware);
            }
            catch 
            {
                return new UnitKey((_fleetId * 256) + _vehicleId);
            }
        }

        /// <summary>
        /// A connection resets the received and interrupted flags and restarts the communicator; a
        /// loss stops it.
        /// </summary>
        private void ReachabilityServiceCurrentProfileConnectionChanged(bool isConnected)
        {
            if (isConnected)
            {
                HasCommsReceivedData = false;
                IsCommsInterrupted = false;
                _mccGprs.Start();
                //Send or resend the last packet in the packet queue
                if (_queuedPackets.Count > 0)
                {
                    // Without GPRS and ethernet the satellite path is tried instead; it sends only
                    // what is already in the satellite queue.
                    if (!_gprsActiveStatus && !_ethernetSolution)
                    {
                        SendNextPacketSatellite();
                    }
                    else
                    {
                        SendNextPacket();
                    }
                }
            }
            else
            {
                // On loss the interrupted flag is left as it is; only a reconnection or received
                // traffic clears it.
                HasCommsReceivedData = false;
                _mccGprs.Stop();
            }
        }

        /// <summary>
        /// Moves packets between the GPRS and satellite queues to follow the phone's GPRS state,
        /// then reports all queue sizes.
        /// </summary>
        private void OnPhoneGPRSActiveChange(MelbeMex.Services.Phone.IPhoneProvider phone)
        {
            _gprsActiveStatus = phone.GprsActive;
            _log.InfoFormat("received gprs from phone provider : {0}", _gprsActiveStatus);

            //what if we already have a packets that was just sent to satellite, should we move it to the mcc queue.
            if (_gprsActiveStatus || _ethernetSolution)
            {
                _log.Info("moving packets from satellite to MCC queue");
                lock (_queuedSatellitePackets)
                {
                    // Pending pieces are discarded; if satellite packets were waiting, the GPRS
                    // queue is reloaded from the database, which also holds the satellite packets,
                    // so they rejoin it in stored order.
                    _queuedSatelliteIridiumPackets.Clear();
                    if (_queuedSatellitePackets.Count > 0)
                    {
                        _queuedSatellitePackets.Clear();
                        LoadGprsQueue();
                    }
                }

                SendNextPacket();

                if (_satelliteActiveMessageSent)
                {
                    DataHandler.SendMessage("Satellite De-Active");
                    SetSatActiveSent(false);
                }
            }
            else
            {
                //if gprs is not active, it should cached login packet should have been removed, so we need to cancel the login here?.
                _log.InfoFormat("gprs inactive login state {0} and is Cached {1}", DataHandler.AwaitingLoginResponse, DataHandler.IsLoginCacheBeingProcessed);
                // A login that was started but is not the cached one is cancelled and the head
                // packet removed.
                if (!DataHandler.IsLoginCacheBeingProcessed && DataHandler.AwaitingLoginResponse == MccDataHandlerLoginStatus.LoginStarted)
                {
                    DataHandler.CancelLogin();

                    RemovePacket();
                }

                //if gprs is not active then we might have to move the queue for satellite service (only login and logout for now)
                if (!_gprsActiveStatus && _packetTypesSatellite.Count > 0 && _queuedPackets.Count > 0)
                {
                    // Packets are split by type: types listed for satellite move to the satellite
                    // queue, the rest go back to the GPRS queue in their original order; stored
                    // rows are kept for both.
                    Packet[] packets = null;
                    lock (_queuedPackets)
                    {
                        if (_queuedPackets.Count > 0)
                        {
                            packets = _queuedPackets.ToArray();
                            _queuedPackets.Clear();
                        }
                    }

                    if (packets != null)
                    {
                        foreach (Packet packet in packets)
                        {
                            if (_packetTypesSatellite.Contains((MCCPacketType)packet.PacketType))
                            {
                                lock (_queuedSatellitePackets)
                                {
                                    _queuedSatellitePackets.Enqueue(packet);
                                }
                            }
                            else
                            {
                                lock (_queuedPackets)
                                {
                                    _queuedPackets.Enqueue(packet);
                                }
                            }
                        }

                        //send integrator, this is not the first time.
                        if (Unit != null)
                        {
                            // Sending needs the unit key for the pieces, so it waits until
                            // UpdateFleetAndVehicle has set one.
                            SendNextPacketSatellite();
                        }
                    }
                }
            }

            // All three sizes are reported because any of them may have changed above.
            FireQueueCountEvents();
        }

        /// <summary>
        /// Keeps the flag and the profile service's copy in step, so ProfileUpdated reads back the
        /// same value after a restart.
        /// </summary>
        private void SetSatActiveSent(bool sent)
        {
            _satelliteActiveMessageSent = sent;
            CurrentProfileService profileService = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
            profileService.SatelliteActiveMessageSent = sent;
        }

        /// <summary>
        /// Set by PackedAcked and cleared on each connection change; MccGprs_OnRetryFail raises
        /// OnCommsInterrupted only while it is true.
        /// </summary>
        public bool HasCommsReceivedData { get; private set; }

        #region events
        /// <summary>
        /// Records the send time before raising the event; satellite sends raise OnPacketSent
        /// directly and leave this time unchanged.
        /// </summary>
        void FirePacketSent(DateTime time, MCCPacketType packet)
        {
            _lastPacketSent = time;

            if (OnPacketSent != null)
            {
                OnPacketSent(time, packet);
            }
        }

        void FirePacketReceived(DateTime time, MCCPacketType packet)
        {
            _lastPacketReceived = time;

            if (OnPacketReceived != null)
            {
                OnPacketReceived(time, packet);
            }
        }

        void FireQueueSizeChanged(int queueSize)
        {
            if (OnQueueSizeChanged != null)
            {
                OnQueueSizeChanged(queueSize);
            }
        }

        void FireSatQueueSizeChanged(int queueSize)
        {
            if (OnQueueSatelliteSizeChanged != null)
            {
                OnQueueSatelliteSizeChanged(queueSize);
            }
        }

        /// <summary>
        /// Reports the current size of each queue, unlike the other helpers which are passed a
        /// count.
        /// </summary>
        void FireQueueCountEvents()
        {
            if (OnQueueSizeChanged != null)
            {
                OnQueueSizeChanged(_queuedPackets.Count);
            }

            if (OnQueueSatelliteIridiumSizeChanged != null)
            {
                OnQueueSatelliteIridiumSizeChanged(_queuedSatelliteIridiumPackets.Count);
            }

            if (OnQueueSatelliteSizeChanged != null)
            {
                OnQueueSatelliteSizeChanged(_queuedSatellitePackets.Count);
            }
        }
        #endregion

        #region logins
        public bool IsCommsInterrupted { get; private set; }
        
        public DateTime LastPacketSent
        {
            get { return DateTime.MinValue; }
        }

        public DateTime LastPacketReceived
        {
            get { return _lastPacketReceived; }
        }

        public event CommsPacketSentOrReceived OnPacketSentOrRecieved;

        public event CommsDelegate OnCommsInterrupted;

        public event CommsDelegate OnCommsReconnected;

        /// <summary>
        /// Called on every ack and received data; raises OnCommsReconnected only on the first one
        /// after an interruption.
        /// </summary>
        private void CommsReEstablished()
        {
            if(IsCommsInterrupted)
            {
                IsCommsInterrupted = false;

                if (OnCommsReconnected != null)
                {
                    OnCommsReconnected();
                }
            }
        }
        #endregion
        #endregion

        public delegate void AckReveivedDelegate(DateTime time);
        /// <summary>
        /// Receives the queue length after the change that raised it.
        /// </summary>
        public delegate void MccQueueSizeDelegate(int size);
        public delegate void MccInitData();
    }
}
