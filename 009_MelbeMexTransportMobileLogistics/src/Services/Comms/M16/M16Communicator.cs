/*
 * Links the terminal to an M16 unit over UDP. Commands are encoded as IDP packets, queued and
 * sent. Received datagrams are fed byte by byte through IDPPacketParser and dispatched by packet
 * type to handlers that decode payloads and raise events. Once the M16 acknowledges packets,
 * sending becomes stop-and-wait: the queue head is resent every 5 seconds until an ack removes it,
 * and queued packets are mirrored in the local database for LoadQueue. Run must follow Initialise
 * or Configure; it creates the timers and opens the socket while the current profile is connected.
 * A background thread flags comms interrupted after 5 silent seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Xml;

using log4net;
using MelbeMex.Sys;
using MelbeMex.Sys.Comms;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO;
using MelbeMex.Sys.IO.Network;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints;
using MelbeMex.Transport.Mobile.Logistics.Data.OverSpeed;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16
{
    public class M16Communicator : IService, IDisposable, IVersion, IEnumerable, IM16Service, ICommsService, IConfigurable, IRunnable
    {
        #region private properties
        /// <summary>
        /// Upper bound, in bytes, on an encoded packet. Send throws before queueing anything
        /// longer, so a 1301-byte encoding never reaches the queue or the database.
        /// </summary>
        private  const int MAX_PACKET_SIZE = 1300;
        /// <summary>
        /// Packet type byte used by SendStatusReport. IsReportSentToBase also lists it, so status
        /// reports with a reason get the one-second spacing in SendNextMessage.
        /// </summary>
        private const byte StatusReportWithReasonType = 78;
        private static ILog _log = LogManager.GetLogger(typeof(M16Communicator));

        private string _name = "M16";

        //add the provider
        private ProviderCollection _providers = new ProviderCollection();

        /// <summary>
        /// Guards _toSendIDP and _awaitingAck. Both are touched from the caller's thread in Send,
        /// from the UDP receive callback when acks arrive, and from the ack timeout timer.
        /// </summary>
        private Object _syncRoot = new Object();
        private int _unitID = -1;
        private int _fleetID = -1;
        private int _major = 0;
        private int _minor = 0;

        /// <summary>
        /// Keeps parser state across datagrams, so a packet split over two receive callbacks is
        /// still assembled. It is fed one byte at a time in UdpMonitorReceived.
        /// </summary>
        private IDPPacketParser packetParser = new IDPPacketParser();
        /// <summary>
        /// Outgoing packets in send order. In ack mode the head stays here until the M16
        /// acknowledges it; otherwise SendNextMessage dequeues it as it is sent.
        /// </summary>
        private Queue<IDPPacket> _toSendIDP = new Queue<IDPPacket>();
        /// <summary>
        /// Reused for every acknowledgement sent back to the M16 for a received non-ack packet.
        /// </summary>
        private IDPACKPacket _ackPacket = new IDPACKPacket();
        /// <summary>
        /// Unique id of the last autonomous rule-broken event, used to drop an immediate repeat of
        /// the same event; -1 before any has arrived.
        /// </summary>
        private int _lastRuleBrokenId = -1;
        /// <summary>
        /// Unique id of the last server-side rule-broken event, tracked separately from
        /// _lastRuleBrokenId so the two kinds of event never suppress each other.
        /// </summary>
        private int _lastServerRuleBrokenId = -1;
        /// <summary>
        /// Message sequence number of the last satellite data packet passed on. A packet carrying
        /// the same number is cleared from the M16 buffer but not raised again.
        /// </summary>
        private int _lastRxdMTMSN;
        private SatelliteStatusData _satelliteStatusData;
        private List<MCC_Iridium_Protocols.Iridium_MCC_Packet> SatelliteMCCMultiList;
        private int _rxPort;
        /// <summary>
        /// Set from configuration; when false, SendShutDownAfterLogout queues nothing.
        /// </summary>
        private bool _shutDownAfterLogout;
        /// <summary>
        /// True while a packet has been sent in ack mode and its ack is outstanding. Send only
        /// starts an immediate transmission while this is false.
        /// </summary>
        private bool _awaitingAck;
        /// <summary>
        /// Switches the queue into ack mode. It is set when the first ack arrives or when LoadQueue
        /// restores persisted packets, and nothing in this class sets it back to false.
        /// </summary>
        private bool _acksBeingRecieved;
        private UdpClient _udpClient;
        private UdpMonitor _udpMonitor;
        /// <summary>
        /// Destination for every outgoing packet, set by Initialise or Configure.
        /// </summary>
        private IPEndPoint _targetM16;
        /// <summary>
        /// Count of complete packets received, used only in debug logging.
        /// </summary>
        private int _packetCounter;
        /// <summary>
        /// Starts as Unknown and becomes Yes or No on the first watch list reply.
        /// </summary>
        private WatchListStatus _isOnWatchList;
        private Timer _watchlistTimer;
        private Timer _refreshDataTimer;
        private Timer _ackTimeOutTimer;
        /// <summary>
        /// Resolved in Run. RequestMdtRules, RequestDriverPointsGroupId and Dispose read it, so Run
        /// must have been called before them.
        /// </summary>
        private IReachabilityService _reachabilityService;
        /// <summary>
        /// Polled by DataReceivedThread; Dispose sets it to end that loop.
        /// </summary>
        private bool _stopThread;
        /// <summary>
        /// Last overspeed alert raised, compared with each new alert to suppress repeats.
        /// </summary>
        private OverSpeedAlertData _lastOverspeedAlert;
        /// <summary>
        /// Previous engine reading, used to fill zero readings in the next EngineData.
        /// </summary>
        private EngineData _lastEngineData;
        /// <summary>
        /// Time of the last report-to-base packet sent, used to keep such packets at least one
        /// second apart.
        /// </summary>
        private DateTime _lastReportSentToBaseUtc;
        #endregion

        #region public properties
        public int UnitID => _unitID;
        public int FleetID => _fleetID;
        public int Major => _major;
        public int Minor => _minor;
        public SatelliteStatusData GetSatelliteStatusData => _satelliteStatusData;
        public WatchListStatus IsOnWatchList => _isOnWatchList;
        public bool WaitingForSatelliteStatusData { get; private set; }
        /// <summary>
        /// Read under _syncRoot because the queue is changed from the receive callback and the
        /// timers as well as from callers.
        /// </summary>
        public int CurrentQueueSize
        {
            get
            {
                var size = 0;
                lock (_syncRoot)
                {
                    size = _toSendIDP.Count;
                }
                return size;
            }
        }

        /// <summary>
        /// Null until an engine data packet has arrived after the M16 version number is known.
        /// </summary>
        public EngineData CurrentEngineData => _lastEngineData;
        #endregion

        #region IService

        /// <summary>
        /// Starts the interruption watchdog thread straight away and creates the ack timeout timer
        /// disabled. The other timers and the reachability subscription wait for Run, and the
        /// socket settings wait for Initialise or Configure.
        /// </summary>
        public M16Communicator()
        {
            SatelliteMCCMultiList = new List<MCC_Iridium_Protocols.Iridium_MCC_Packet>();
            // -1 marks that no satellite data packet has been passed on yet.
            _lastRxdMTMSN = -1;
            _isOnWatchList = WatchListStatus.Unknown;
            // Stays true until the first satellite status packet is decoded, and is set again
            // whenever a satellite data packet is sent.
            WaitingForSatelliteStatusData = true;
            LastPacketReceived = DateTime.MinValue;
            LastPacketSent = DateTime.MinValue;
            _stopThread = false;
            // The thread is a foreground thread by default and ends only after Dispose sets
            // _stopThread.
            Thread dataThread = new Thread(DataReceivedThread);
            dataThread.Name = "Check M16 Data being received";
            dataThread.Start();
            _ackTimeOutTimer = new Timer(AckTimeOut, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Stops the watchdog thread, unsubscribes from reachability, closes the socket, and
        /// disposes the timers and providers. It uses _reachabilityService, which only Run sets.
        /// </summary>
        public void Dispose()
        {
            // The watchdog sees this within about 100 ms, its sleep interval.
            _stopThread = true;
            _reachabilityService.CurrentProfileConnectionChanged -= ReachabilityServiceCurrentProfileConnectionChanged;
            CloseComms();
            if (_watchlistTimer != null)
            {
                _watchlistTimer.Dispose();
                _watchlistTimer = null;
            }
            if (_refreshDataTimer != null)
            {
                _refreshDataTimer.Dispose();
                _refreshDataTimer = null;
            }
            //dispose all providers
            if (_providers != null)
            {
                foreach (IProvider provider in _providers)
                {
                    //We need to check for some weird behaviour as it seems to be diposing when null
                    if (provider != null)
                    {
                        provider.Dispose();
                    }
                }
            }
            // After this, GetEnumerator and AddProvider work on a null collection and throw.
            _providers = null;
        }

        /// <summary>
        /// The UdpMonitor is reporting an uncaught exception
        /// </summary>

        private void UdpMonitorError(object sender, ErrorArgs args)
        {
            //We will just log this, so that we don't get caught in an endless loop
            _log.Info("error from udpmonitor");
        }

        /// <summary>
        /// When a message comes back from the server
        /// </summary>
        private void UdpMonitorReceived(object sender, ReceiveArgs args)
        {
            // Declared outside the try so the catch can log which packet type was being handled
            // when a handler threw.
            byte packetType = 0;
            try
            {
                // Arms the watchdog. DataReceivedThread only reports an interruption once some
                // data has arrived since the last reachability change.
                if (!HasCommsReceivedData)
                {
                    HasCommsReceivedData = true;
                }
                _log.DebugFormat("received {0} bytes", args.Data.Length);
                // Bytes are pushed into the parser one at a time, so a datagram may complete
                // several packets or none. An exception from a handler ends this loop, so later
                // bytes of the same datagram are not parsed.
                for (int i = 0; i < args.Data.Length; i++)
                {
                    IDPPacketParser.AddByteResult result = packetParser.AddByte(args.Data[i]);
                    switch (result)
                    {
                        case IDPPacketParser.AddByteResult.UnexpectedByte:
                            {
                                break;
                            }
                        case IDPPacketParser.AddByteResult.PacketReady:
                            {
                                // Only a complete packet clears the interruption flag set by
                                // DataReceivedThread, so OnCommsReconnected fires once per
                                // interruption.
                                if (IsCommsInterrupted)
                                {
                                    IsCommsInterrupted = false;
                                    if (OnCommsReconnected != null)
                                    {
                                        OnCommsReconnected();
                                    }
                                }
                                IDPGeneralPacket packet = packetParser.LastPacket;
                                _log.DebugFormat("Packet Number - {0}, type {1}", _packetCounter, packet.PacketType);
                                _packetCounter++;
                                packetType = packet.PacketType;
                                LastPacketReceived = DateTime.UtcNow;
                                // The false argument marks a receive; SendBytes raises the same
                                // event with true.
                                if (OnPacketSentOrRecieved != null)
                                {
                                    OnPacketSentOrRecieved(false);
                                }

                                // An ack is taken as confirming the queue head. The timeout is
                                // cancelled, the head is removed from memory and from the
                                // database, the new size is reported and the next packet is sent.
                                if (packet.PacketType == IDPMessageTypes.CmdM16AckType)
                                {
                                    // The first ack switches the queue into ack mode for the rest
                                    // of this object's life.
                                    _acksBeingRecieved = true;
                                    int size = 0;
                                    lock (_syncRoot)
                                    {
                                        // Cancelling the timeout before removing the head stops it
                                        // from resending a packet that has just been confirmed.
                                        _ackTimeOutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                        if (_toSendIDP.Count > 0)
                                        {
                                            var toRemove = _toSendIDP.Dequeue();
                                            var db = Database.GetConnection();
                                            // Blocks until the row is deleted, while still holding
                                            // _syncRoot.
                                            db.DeleteAsync(toRemove).Wait();
                                            size = _toSendIDP.Count;
                                            _log.DebugFormat("dequeued - {0}, id {1}", size, toRemove.Id);
                                        }
                                    }
                                    if (OnQueueSizeChanged != null)
                                    {
                                        OnQueueSizeChanged(size);
                                    }
                                    // Called outside the lock. With an empty queue it clears
                                    // _awaitingAck, so the next Send transmits immediately.
                                    SendNextMessage();
                                }
                                else
                                {
                                    // Every non-ack packet is acknowledged before its handler
                                    // runs, so a packet whose handler throws, or whose type is
                                    // unknown, is still acknowledged.
                                    SendAcknowledge();
                                    switch (packet.PacketType)
                                    {
                                        case IDPMessageTypes.CmdM16EngineData:
                                            {
                                                ReceivedEngineData(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16MdtServerAddressType:
                                            {
                                                ReceivedMccAddress(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16MdtServerAddrsChannels:
                                            {
                                                ReceivedMccAddressChannels(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16ListenerAddressType:
                                            {
                                                ReceivedListenerAddress(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16FleetUnitIdType:
                                            {
                                                ReceivedFleetUnitId(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16M16VersionNumberType:
                                            {
                                                ReceivedM16VersionNumber(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16TrackingPacketType:
                                            {
                                                ReceivedTrackingUpdate(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16TrailerList:
                                            {
                                                ReceivedTrailerList(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16TrailerChanged:
                                            {
                                                ReceivedTrailerChanged(packet.Payload, true);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16TrailerDetached:
                                            {
                                                ReceivedTrailerChanged(packet.Payload, false);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16KeepAliveTime:
                                            {
                                                ReceivedKeepAliveTimeUpdate(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16MassDec:
                                            {
                                                ReceivedMassDec(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16SatelliteStatus:
                                            {
                                                ReceivedSatelliteStatusPacket(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16SatelliteDataResponse:
                                            {
                                                ReceivedSatelliteDataResponse(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16SatelliteRxdData:
                                            {
                                                ReceivedSatelliteDataPacket(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16MdtRules:
                                            {
                                                ReceivedDriverPointsMdtRules(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16MdtRulesVersion:
                                            {
                                                ReceivedDriverPointsRuleVersion(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16MdtDriverPointsEvent:
                                            {
                                                ReceivedDriverPointsRuleBroken(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16MdtRequestSpeedLimit:
                                            {
                                                ReceivedDriverPointsRequestSpeedLimit(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16ArrivedDepart:
                                            {
                                                ReceivedArrivedDepart(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16MdtServerDriverPointsEvent:
                                            {
                                                ReceivedDriverPointsServerRuleBroken(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16GeneralAppSetting:
                                            {
                                                ReceivedWatchList(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16Fatigue:
                                            {
                                                ReceivedFatiguePacket(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16MdtState:
                                            {
                                                ReceivedMdtState(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16LoginLogout:
                                            {
                                                ReceivedM16Login(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16StatusReport:
                                            {
                                                ReceivedStatus(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16RetroBreak:
                                            {
                                                ReceivedRetroBreak(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16TrackingFlags:
                                            {
                                                ReceivedTrackingFlags(packet.Payload);
                                                break;
                                            }
                                        case IDPMessageTypes.CmdM16SpeedZoneAlert:
                                            {
                                                ReceivedSpeedZoneAlert(packet.Payload);
                                                break;
                                            }
                                        default:
                                            // Unknown types are only logged; they were already
                                            // acknowledged above.
                                            _log.DebugFormat("Received unknown m16 packet {0}", packet.PacketType);
                                            break;
                                    }
                                }

                                break;
                            }
                        case IDPPacketParser.AddByteResult.Error:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(string.Format("Error in receiving packet {0} from M16", packetType), ex);
                if (args != null && args.Data != null)
                {
                    _log.Error("Packet Data: " + BitConverter.ToString(args.Data));
                }
                if (OnError != null)
                {
                    OnError(ex.Message);
                }
            }
        }


        private void ReceivedEngineData(byte[] payload)
        {
            // Engine data is dropped until ReceivedM16VersionNumber has stored a non-zero major
            // and minor, because EngineData is built for that version. A reply arriving earlier is
            // discarded without logging.
            if (_major != 0 && _minor != 0)
            {
                EngineData engineData = new EngineData(_major, _minor);
                engineData.Parse(payload);
                // Zero readings in the new packet are filled from the previous packet before it
                // replaces _lastEngineData.
                engineData.UpdateZeroReadingsFromLastPacket(_lastEngineData);
                _lastEngineData = engineData;
                if (this.OnEngineData != null)
                {
                    OnEngineData(engineData);
                }
            }
        }

        private void ReceivedMccAddress(byte[] payload)
        {
            // Only the first 6 bytes are taken: 4 address bytes and a 2-byte port, the exact
            // length ConvertBytesToEndPoint accepts.
            var addressBytes = new ByteStreamReader(payload).ReadBytes(6);
            var endpoint = ConvertBytesToEndPoint(addressBytes);
            if (endpoint != null)
            {
                if (OnMDTServerAddress != null)
                {
                    OnMDTServerAddress(endpoint);
                }
            }
            //if valid fleet unit, start working refresh timer
            if (_fleetID > 0 && _unitID > 0)
            {
                // Moves refresh polling from the 3-second period set in OpenComms to once a
                // minute, once the fleet and unit ids are known and this address has arrived.
                _refreshDataTimer.Change(60000, 60000);
            }
        }

        private void ReceivedMccAddressChannels(byte[] payload)
        {

        }

        private void ReceivedListenerAddress(byte[] payload)
        {
            // Unlike ReceivedMccAddress, the whole payload is passed, so a payload that is not
            // exactly 6 bytes raises no event.
            var endpoint = ConvertBytesToEndPoint(payload);
            if (endpoint != null)
            {
                if (OnListenerAddress != null)
                {
                    OnListenerAddress(endpoint);
                }
            }
        }

        private void ReceivedFleetUnitId(byte[] payload)
        {
            // Byte 0 is the fleet id. Payload bytes 1 and 2 are swapped before Read2ByteInteger
            // reads the unit id. Both ids gate the one-minute refresh in ReceivedMccAddress.
            ByteStreamReader reader = new ByteStreamReader(new byte[] { payload[0], payload[2], payload[1] });
            _fleetID = (int)reader.ReadByte();
            _unitID = reader.Read2ByteInteger();
            if (OnMDTUnitID != null)
            {
                OnMDTUnitID(UnitID);
            }
        }

        private void ReceivedM16VersionNumber(byte[] payload)
        {
            // Only bytes 2 and 3 are used. A shorter payload is ignored and the stored version is
            // kept.
            if (payload.Length >= 4)
            {
                _major = payload[2];
                _minor = payload[3];
                if (this.OnM16VersionNumber != null)
                {
                    OnM16VersionNumber((int)_major, (int)_minor);
                }
            }
        }

        private void ReceivedTrackingUpdate(byte[] payload)
        {

            // The payload carries three 6-byte UTC timestamps at offsets 0, 6 and 12, each as year
            // since 2000, month, day, hour, minute, second. These are followed by the last packet
            // type at byte 18 and a 2-byte keep-alive at bytes 19 and 20.
            int year = payload[0] + 2000;
            int month = payload[1];
            int day = payload[2];
            int hour = payload[3];
            int minute = payload[4];
            int second = payload[5];
            DateTime lastSentTime = DateTime.MinValue;

            // A zero year offset, month and day mean there is no such event yet, reported as
            // DateTime.MinValue.
            if (year == 2000 && month == 0 && day == 0)
            {
                lastSentTime = DateTime.MinValue;
            }
            else
            {
                // Out-of-range fields are rejected up front and the method returns without raising
                // OnM16CommsUpdate. A day that passes the check but does not exist in that month
                // makes the constructor throw; that is logged and rethrown to the catch in
                // UdpMonitorReceived.
                if (year > 2000 && month >= 1 && month <= 12 && day >= 1 && day <= 31 && hour >= 0 && hour <= 23 && minute >= 0 && minute <= 59 && second >= 0 && second <= 59)
                {
                    try
                    {
                        lastSentTime = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc).ToLocalTime();
                    }
                    catch (ArgumentOutOfRangeException ex)
                    {
                        _log.ErrorFormat("Last Sent Packet time out of range. {0}-{1}-{2} {3}:{4}:{5}", year, month, day, hour, minute, second);
                        throw;
                    }
                }
                else
                {
                    _log.ErrorFormat("Last Sent Packet time out of range. {0}-{1}-{2} {3}:{4}:{5}", year, month, day, hour, minute, second);
                    return;
                }


            }

            // The second and third timestamps go through the same checks. Any failure abandons the
            // whole update, so none of the three times is reported.
            year = payload[6] + 2000;
            month = payload[7];
            day = payload[8];
            hour = payload[9];
            minute = payload[10];
            second = payload[11];
            DateTime lastAckTime = DateTime.MinValue;

            if (year == 2000 && month == 0 && day == 0)
            {
                lastAckTime = DateTime.MinValue;
            }
            else
            {
                if (year > 2000 && month >= 1 && month <= 12 && day >= 1 && day <= 31 && hour >= 0 && hour <= 23 && minute >= 0 && minute <= 59 && second >= 0 && second <= 59)
                {
                    try
                    {
                        lastAckTime = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc).ToLocalTime();
                    }
                    catch (ArgumentOutOfRangeException ex)
                    {
                        _log.ErrorFormat("Last Ack Packet time out of range. {0}-{1}-{2} {3}:{4}:{5}", year, month, day, hour, minute, second);
                        throw;
                    }
                }
                else
                {
                    _log.ErrorFormat("Last Ack Packet time out of range. {0}-{1}-{2} {3}:{4}:{5}", year, month, day, hour, minute, second);
                    return;
                }

            }

            year = payload[12] + 2000;
            month = payload[13];
            day = payload[14];
            hour = payload[15];
            minute = payload[16];
            second = payload[17];
            DateTime lastPacketReceived = DateTime.MinValue;

            if (year == 2000 && month == 0 && day == 0)
            {
                lastPacketReceived = DateTime.MinValue;
            }
            else
            {
                if (year > 2000 && month >= 1 && month <= 12 && day >= 1 && day <= 31 && hour >= 0 && hour <= 23 && minute >= 0 && minute <= 59 && second >= 0 && second <= 59)
                {
                    try
                    {
                        lastPacketReceived = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc).ToLocalTime();
                    }
                    catch (ArgumentOutOfRangeException ex)
                    {
                        _log.ErrorFormat("Last Packet Received time out of range. {0}-{1}-{2} {3}:{4}:{5}", year, month, day, hour, minute, second);
                        throw;
                    }

                }
                else
                {
                    _log.ErrorFormat("Last Packet Received time out of range. {0}-{1}-{2} {3}:{4}:{5}", year, month, day, hour, minute, second);
                    return;
                }


            }

            M16PacketType lastPacketType = (M16PacketType)payload[18];
            // BitConverter reads the two bytes in the machine's byte order; on little-endian
            // hardware, bytes 0x3C 0x00 give 60.
            int keepAliveTime = System.BitConverter.ToInt16(new byte[] { payload[19],
                payload[20] }, 0);

            if (OnM16CommsUpdate != null)
            {
                OnM16CommsUpdate(lastSentTime, lastAckTime, lastPacketReceived, lastPacketType, keepAliveTime);
            }
        }

        private void ReceivedTrailerList(byte[] payload)
        {
            List<string> trailerNumbers = new List<string>();
            // Byte 0 is the trailer count and each trailer takes 6 bytes from offset 1, so trailer
            // i starts at 1 + 6i; with a count of 2 the second starts at byte 7.
            // ConvertBytesToTrailerNumber skips missing bytes instead of failing.
            int count = payload[0];
            for (int i = 0; i < count; i++)
            {
                trailerNumbers.Add(ConvertBytesToTrailerNumber(payload, 1 + (i * 6)));
            }
            if (this.OnNewTrailerList != null)
            {
                OnNewTrailerList(trailerNumbers);
            }
        }

        private void ReceivedTrailerChanged(byte[] payload, bool attached)
        {
            // The first 6 bytes are the trailer number. The 4-byte asset id at bytes 6 to 9 is
            // optional and stays 0 when the payload is shorter than 10 bytes.
            var trailerNumber = ConvertBytesToTrailerNumber(payload, 0);
            int telemarkAssetId = 0;
            if (payload.Length >= 10)
            {
                telemarkAssetId = BitConverter.ToInt32(new byte[] { payload[6], payload[7], payload[8], payload[9] }, 0);
            }
            if (OnTrailerChanged != null)
            {
                OnTrailerChanged(attached, trailerNumber, telemarkAssetId);
            }
        }

        private void ReceivedKeepAliveTimeUpdate(byte[] payload)
        {
            // Two bytes in machine byte order, read the same way as the keep-alive in
            // ReceivedTrackingUpdate.
            int seconds = System.BitConverter.ToInt16(new byte[] { payload[0], payload[1] }, 0);
            if (OnKeepAliveChanged != null)
            {
                OnKeepAliveChanged(seconds);
            }
        }

        private void ReceivedMassDec(byte[] payload)
        {
            _log.DebugFormat("ReceivedMassDec bytes: {0}", BitConverter.ToString(payload));
            var reader = new ByteStreamReader(payload);
            // Layout: scale type byte and 4-byte total mass. These may be followed by the axle
            // group count, the calibrated group count and 5 bytes per calibrated group.
            MassDeclarationData.ScaleType scaleType = (MassDeclarationData.ScaleType)reader.ReadByte();
            int massint = reader.Read4ByteInteger();

            Double mass = 0;
            // The listed scale types are divided by 1000 and all others by 100, so a raw 12345
            // becomes 12.345 or 123.45.
            switch (scaleType)
            {
                case MassDeclarationData.ScaleType.LoadSMART:
                case MassDeclarationData.ScaleType.Tramanco:
                case MassDeclarationData.ScaleType.LoadMan:
                case MassDeclarationData.ScaleType.LoadMaxx:
                case MassDeclarationData.ScaleType.LoadSMARTOBM:
                    mass = ((double)massint) / 1000;
                    break;

                default:
                    mass = ((double)massint) / 100;
                    break;
            }

            //default to something wrong
            int numberOfAxleGroups = 0;
            int numberOfCalibratedAxleGroups = 0;
            List<MassDeclarationData.AxleGroupMass> axleGroupMasses = new List<MassDeclarationData.AxleGroupMass>();
            // Any exception while reading the axle data is swallowed. The total mass and the
            // groups read before the failure are still reported.
            try
            {
                numberOfAxleGroups = reader.ReadByte();
                numberOfCalibratedAxleGroups = reader.ReadByte();
                if (numberOfCalibratedAxleGroups > 0)
                {
                    for (int i = 0; i < numberOfCalibratedAxleGroups; i++)
                    {
                        MassDeclarationData.AxleGroupMass axleGroupMass = new MassDeclarationData.AxleGroupMass();
                        // Each group's mass is divided by 1000 whatever the scale type.
                        axleGroupMass.MassAxleGroup = ((double)reader.Read4ByteInteger()) / 1000;
                        axleGroupMass.AxleGroupType = (MassVehicleSectionTypes)reader.ReadByte();
                        axleGroupMasses.Add(axleGroupMass);
                    }
                }
            }
            catch (Exception)
            {
                //ignore the exception
                //we will assume data is just invalid
            }

            if (OnMassDeclarationMade != null)
            {
                // The total axle group count is passed on, not the calibrated count that sized the
                // list.
                OnMassDeclarationMade(scaleType, mass, numberOfAxleGroups, axleGroupMasses);
            }
        }

        /// <summary>
        /// Handlesthe received satellite status packet.
        /// </summary>
        /// <param name="payload">Payload.</param>
        private void ReceivedSatelliteStatusPacket(byte[] payload)
        {
            // A copy of the previous state is taken before decoding, so the change event fires
            // only when values actually differ.
            var oldStatusData = new SatelliteStatusData(_satelliteStatusData);
            // Decoding updates the existing object in place, under a lock on that object.
            lock (_satelliteStatusData)
            {
                this._satelliteStatusData.Decode(payload);
            }
            if (_satelliteStatusData.mccDataRxdInSatelliteBuffer)
            {
                // Inform M16 there is Mcc Rxd data waiting
                // to be read
                SendSatelliteRxdDataPacketRead();
            }
            // EqualsValues compares against the copy. The event passes the live object, not a
            // snapshot.
            if (!_satelliteStatusData.EqualsValues(oldStatusData))
            {
                if (this.OnSatellilteStateChange != null)
                {
                    OnSatellilteStateChange(_satelliteStatusData);
                }
            }
            // Cleared after every status packet, whether or not anything changed.
            WaitingForSatelliteStatusData = false;
        }

        /// <summary>
        /// Handles the received satellite data response.
        /// </summary>
        /// <param name="payload">Payload.</param>
        private void ReceivedSatelliteDataResponse(byte[] payload)
        {
            ByteStreamReader reader = new ByteStreamReader(payload);
            // Layout: a result byte, where non-zero means true, then a 4-byte message sequence
            // number, both passed to OnSatelliteMCCPacketTxdResult.
            bool result = Convert.ToBoolean(reader.ReadByte());
            // Irridium Message Transmit Status
            int IridiMTMSN = reader.Read4ByteInteger();
            if (this.OnSatelliteMCCPacketTxdResult != null)
            {
                OnSatelliteMCCPacketTxdResult(result, IridiMTMSN);
            }
        }

        /// <summary>
        /// Handles the received satellite data packet.
        /// </summary>
        /// <param name="payload">Payload.</param>
        private void ReceivedSatelliteDataPacket(byte[] payload)
        {
            MCC_Iridium_Protocols.Iridium_MCC_Packet packet = new MCC_Iridium_Protocols.Iridium_MCC_Packet();
            MCC_Iridium_Protocols Codec = new MCC_Iridium_Protocols();
            ByteStreamReader reader = new ByteStreamReader(payload);
            // Layout: a sub-command byte that is read and not used, a 2-byte length, a 2-byte
            // sequence number, then the Iridium MCC packet bytes.
            int subcmd = reader.ReadByte();
            int length = reader.Read2ByteInteger();
            if (length == 0)
            {
                _log.DebugFormat("M16 Satellite Rxd Mcc Packet with length of 0");
                // Invalid IDP packet, confirm removal of Mcc packet from 
                // the M16 satellite buffer
                this.SendSatelliteRxdDataPacketClear(0);
                return;
            }
            int MTMSN = reader.Read2ByteInteger();
            if (MTMSN == _lastRxdMTMSN)
            {
                _log.DebugFormat("M16 Satellite Rxd Mcc Packet MTMSN {0} already Rxd", MTMSN);
                // Packet already Rxd. The Ack was most likely missed by the Comms
                // device. Confirm removal of Mcc packet from the M16 satellite buffer
                this.SendSatelliteRxdDataPacketClear(MTMSN);
                return;
            }
            // The number is recorded before decoding. If DecodeToObject throws, the M16 is not
            // told to clear, and when it resends the packet it is treated as a duplicate and
            // cleared without being raised.
            _lastRxdMTMSN = MTMSN;
            byte[] Payload = reader.ReadBytes(length + 1);
            packet = Codec.DecodeToObject(Payload);
            _log.DebugFormat("IridiMCC Packet decoding.  Packet No:{0} of Packet Total:{1}", packet.IridiPacketNo, packet.IridiPacketTotal);
            if (this.OnSatelliteMCCPacketRxd != null)
            {
                OnSatelliteMCCPacketRxd(packet);
            }
            // Confirm removal of Mcc packet from the M16 satellite buffer
            this.SendSatelliteRxdDataPacketClear(MTMSN);
        }

        /// <summary>
        /// MDT has receved a MDT rules packet.
        /// </summary>
        /// <param name="payload">Payload.</param>
        private void ReceivedDriverPointsMdtRules(byte[] payload)
        {
            List<MDTRule> rules = new List<MDTRule>();
            ByteStreamReader reader = new ByteStreamReader(payload);
            // Layout: rule count byte, then 26 bytes per rule: id 4, points 1, two 2-byte outputs,
            // unique id 4, rule type 4, speed 1, duration 4, reset 4. The unique id is only
            // logged.
            int count = reader.ReadByte();
            _log.DebugFormat("received new mdt rules count {0}", count);
            for (int i = 0; i < count; i++)
            {
                Int32 id = reader.Read4ByteInteger();
                int points = reader.ReadByte();
                int output1 = reader.Read2ByteInteger();
                int output2 = reader.Read2ByteInteger();
                Int32 unique = reader.Read4ByteInteger();
                MDTRuleType type = (MDTRuleType)reader.Read4ByteInteger();
                int speed = reader.ReadByte();
                // Speed arrives in knots and is converted to km/h, rounded to the nearest value.
                // For example, 54 knots gives 54 × 1.852 = 100.008, plus 0.5, floored to 100.
                // SendSpeedLimit applies the inverse.
                speed = (int)Math.Floor((speed * 1.852) + 0.5);
                Int32 duration = reader.Read4ByteInteger();
                Int32 reset = reader.Read4ByteInteger();
                _log.DebugFormat("MDT Rule {4}, id {0}, type {1}, points {2}, speed {3}, unique {7}, output1 {5} output2 {6}, duration {8}, reset {9}", id, type, points, speed, i, output1, output2, unique, duration, reset);
                MDTRule rule = new MDTRule()
                {
                    RuleId = id,
                    Points = points,
                    Output1 = output1,
                    Output2 = output2,
                    RuleType = type,
                    Speed = speed,
                    Duration = duration,
                    Reset = reset
                };
                rules.Add(rule);
            }
            _log.DebugFormat("mdt rules count {0}", rules.Count);
            if (OnMdtRulesChanged != null)
            {
                OnMdtRulesChanged(rules);
            }

        }

        /// <summary>
        /// MDT has received notice of a new rule version
        /// </summary>
        private void ReceivedDriverPointsRuleVersion(byte[] payload)
        {
            ByteStreamReader reader = new ByteStreamReader(payload);
            // Layout: 4-byte rule group, then major and minor version bytes.
            int ruleGroup = reader.Read4ByteInteger();
            int major = reader.ReadByte();
            int minor = reader.ReadByte();
            _log.DebugFormat("unit received new rule group {0} version {1}.{2}", ruleGroup, major, minor);
            if (OnDriverPointVersionChanged != null)
            {
                OnDriverPointVersionChanged(ruleGroup, major, minor);
            }
        }

        /// <summary>
        /// A Mdt rule has been broken autonomously
        /// </summary>
        private void ReceivedDriverPointsRuleBroken(byte[] payload)
        {
            ByteStreamReader reader = new ByteStreamReader(payload);
            // Same first five fields as a rule in ReceivedDriverPointsMdtRules: id, points, two
            // outputs and the unique id.
            int ruleId = reader.Read4ByteInteger();
            int points = reader.ReadByte();
            int output1 = reader.Read2ByteInteger();
            int output2 = reader.Read2ByteInteger();
            int uniqueId = reader.Read4ByteInteger();
            _log.DebugFormat("received rule broken event rule {0}, points {1}, unique {2}, out1 {3}, out2, {4}",
                ruleId, points, uniqueId, output1, output2);
            // Only the immediately preceding unique id is remembered. After events A, B, A, the
            // second A is raised again.
            if (uniqueId != _lastRuleBrokenId)
            {
                _log.DebugFormat("rule {0} broken, points lost {1}", ruleId, points);
                if (OnDriverPointsRuleBroken != null)
                {
                    OnDriverPointsRuleBroken(ruleId, points);
                }
            }
            else
            {
                _log.DebugFormat("ignoring duplicate rule broken message for rule {0}, points lost {1}", ruleId, points);
            }
            // Updated for duplicates as well as for new events.
            _lastRuleBrokenId = uniqueId;
        }

        /// <summary>
        /// receive request for speed limit
        /// </summary>
        /// <param name="payload"></param>
        private void ReceivedDriverPointsRequestSpeedLimit(byte[] payload)
        {
            bool immediate = false;
            // Only the value 1 means immediate; any other first byte raises the event with false.
            if (payload[0] == 1)
            {
                immediate = true;
            }
            if (OnSpeedLimitRequired != null)
            {
                OnSpeedLimitRequired(immediate);
            }
        }

        /// <summary>
        /// A Mdt rule has been broken, server side event
        /// </summary>
        private void ReceivedDriverPointsServerRuleBroken(byte[] payload)
        {
            ByteStreamReader reader = new ByteStreamReader(payload);
            // The leading byte is read and discarded.
            var val = reader.ReadByte();
            int ruleId = reader.Read4ByteInteger();
            int points = reader.ReadByte();
            int output1 = reader.Read2ByteInteger();
            int output2 = reader.Read2ByteInteger();
            int uniqueId = reader.Read4ByteInteger();
            // Unlike the tracking update, the date here is ordered day, month, year since 2000,
            // then hour, minute, second. It is taken as UTC and converted to local time.
            int day = reader.ReadByte();
            int month = reader.ReadByte();
            int year = reader.ReadByte() + 2000;
            int hour = reader.ReadByte();
            int minute = reader.ReadByte();
            int second = reader.ReadByte();

            DateTime brokenTime = DateTime.MinValue;
            if (year != 0 && month != 0 && day != 0)
            {
                brokenTime = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc).ToLocalTime();
            }
            // now read the ascii string containing the ruletype
            string ruleType = reader.ReadASCIIStringDelimited(-1, 18);

            // Duplicates are checked against the last server event's unique id, independently of
            // the autonomous events tracked in _lastRuleBrokenId.
            if (uniqueId != _lastServerRuleBrokenId)
            {
                if (OnDriverPointsServerRuleBroken != null)
                {
                    OnDriverPointsServerRuleBroken(ruleId, points, brokenTime, ruleType, output1, output2);
                }
            }
            _lastServerRuleBrokenId = uniqueId;
        }

        /// <summary>
        /// A waypoint has been arrived or one has departed
        /// </summary>
        private void ReceivedArrivedDepart(byte[] payload)
        {
            ByteStreamReader reader = new ByteStreamReader(payload);
            bool arrived = false;
            // Byte value 1 means arrived; any other value is reported as a departure.
            if (reader.ReadByte() == 1)
            {
                arrived = true;
            }
            int waypoint = reader.Read4ByteInteger();
            // Two bytes and then one byte are skipped before the 2-byte proximity value.
            reader.Read2ByteInteger();
            reader.ReadByte();
            int proximity = reader.Read2ByteInteger();
            _log.InfoFormat("Waypoint {0} arrive {1}, flags {2}", waypoint, arrived, proximity);
            if (OnArriveDepart != null)
            {
                OnArriveDepart(arrived, waypoint, proximity);
            }
        }
        /// <summary>
        /// MDT has received watchlist status.
        /// </summary>
        /// <param name="payload">Payload.</param>
        private void ReceivedWatchList(byte[] payload)
        {
            // Only bit 0 of the second byte is used, so 0x01 or 0x03 mean Yes and 0x00 or 0x02
            // mean No; the first byte is ignored.
            if ((payload[1] & 1) != 0)
            {
                _isOnWatchList = WatchListStatus.Yes;
            }
            else
            {
                _isOnWatchList = WatchListStatus.No;
            }

            _log.DebugFormat("WatchList Status {0}", _isOnWatchList);
            if (this.OnWatchListChanged != null)
            {
                OnWatchListChanged(_isOnWatchList);
            }

            // If we have received a response, then no need to monitor anymore
            if (_isOnWatchList != WatchListStatus.Unknown)
            {
                // The status is Yes or No at this point, so the first reply stops the 2-second
                // retry started in OpenComms.
                _watchlistTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// MDT has received a fatigue packet.
        /// </summary>
        /// <param name="payload">Payload.</param>
        private void ReceivedFatiguePacket(byte[] payload)
        {
            // An empty payload is logged and ignored before byte 0 is indexed.
            if (payload.Length == 0)
            {
                _log.Error("Received fatigue idp command with no payload");
                return;
            }
            // Only sub-command 0 raises OnRequestFatigue; other sub-commands are acknowledged and
            // otherwise ignored.
            switch (payload[0])
            {
                case 0:
                    if (this.OnRequestFatigue != null)
                    {
                        OnRequestFatigue();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// MDT has received a Mdt State from M16
        /// </summary>
        /// <param name="payload">Payload.</param>
        private void ReceivedMdtState(byte[] payload)
        {
            if (payload.Length == 0)
            {
                _log.Error("Received mdt state command with no payload");
                return;
            }
            // Only the first byte is used as the job state.
            int state = payload[0];

            if (OnJobStateChanged != null)
            {
                OnJobStateChanged(state);
            }
        }

        /// <summary>
        /// MDT has received a login message from the M16
        /// </summary>
        /// <param name="payload">Payload.</param>
        private void ReceivedM16Login(byte[] payload)
        {
            ByteStreamReader reader = new ByteStreamReader(payload);
            reader.ReadByte(); //ignore
            // Layout after the ignored byte: login type, 4-byte driver id, two length-prefixed
            // byte blocks that are skipped, then a 4-byte value passed on as name.
            var type = (M16LoginType)reader.ReadByte();
            int driverId = reader.Read4ByteInteger();
            var count = reader.ReadByte();
            // A zero length prefix skips nothing and reading continues at the next field.
            if (count > 0)
            {
                reader.ReadBytes(count);
            }
            count = reader.ReadByte();
            if (count > 0)
            {
                reader.ReadBytes(count);
            }
            int name = reader.Read4ByteInteger();
            _log.InfoFormat("Login received from m16 {0}, driverId {1}, driverName {2}", type, driverId, name);
            if (OnM16LoginStateChanged != null)
            {
                OnM16LoginStateChanged(driverId, name, type);
            }

        }

        /// <summary>
        /// MDT has received a m16 status report
        /// </summary>
        /// <param name="payload">Payload.</param>
        private void ReceivedStatus(byte[] payload)
        {
            if (payload.Length == 0)
            {
                return;
            }
            bool indicationInput1State = false;
            // Byte 0 bits 5 and 4 give the two inputs, and byte 1 bits 0 and 1 give the output and
            // overspeed flags. For example, bytes 0x20 0x02 give input 1 on, input 2 off, output
            // off and overspeed on.
            if ((payload[0] & (1 << 5)) != 0)
            {
                indicationInput1State = true;
            }
            bool indicationInput2State = false;
            if ((payload[0] & (1 << 4)) != 0)
            {
                indicationInput2State = true;
            }
            bool outputWithState = false;
            if ((payload[1] & (1 << 0)) != 0)
            {
                outputWithState = true;
            }
            bool overSpeedFlag = false;
            if ((payload[1] & (1 << 1)) != 0)
            {
                overSpeedFlag = true;
            }
            if (OnInputStatusChanged != null)
            {
                OnInputStatusChanged(indicationInput1State, indicationInput2State, outputWithState, overSpeedFlag);
            }
        }

        /// <summary>
        /// MDT has received a list of retro breaks completed
        /// </summary>
        private void ReceivedRetroBreak(byte[] payload)
        {
            List<RetroBreak> retroBreaks = new List<RetroBreak>();
            ByteStreamReader reader = new ByteStreamReader(payload);
            // Byte 0 is the break count, followed by 12 bytes per break: start and end, each as
            // day, month, year since 2000, hour, minute, second.
            int numberBreaks = reader.ReadByte();
            _log.InfoFormat("Received {0} Retro Breaks", numberBreaks);
            for (int index = 0; index < numberBreaks; index++)
            {
                RetroBreak retroBreak = new RetroBreak();
                int day = reader.ReadByte();
                int month = reader.ReadByte();
                int year = 2000 + reader.ReadByte();
                int hour = reader.ReadByte();
                int minute = reader.ReadByte();
                int second = reader.ReadByte();
                // Built with unspecified kind, which ToLocalTime treats as UTC before converting.
                // An impossible date throws out of the handler to the catch in UdpMonitorReceived.
                retroBreak.StartTime = new DateTime(year, month, day, hour, minute, second).ToLocalTime();
                // Look at end time
                day = reader.ReadByte();
                month = reader.ReadByte();
                year = 2000 + reader.ReadByte();
                hour = reader.ReadByte();
                minute = reader.ReadByte();
                second = reader.ReadByte();
                // An all-zero end marks a break that has not ended, reported with a null end time.
                if (day == 0 && month == 0 && year == 2000 && hour == 0 && minute == 0 && second == 0)
                {
                    retroBreak.EndTime = null;
                    _log.InfoFormat("Break {0} start {1}, end null", index, retroBreak.StartTime.ToString("HH:mm:ss dd/MM/yy"));
                }
                else
                {
                    retroBreak.EndTime = new DateTime(year, month, day, hour, minute, second).ToLocalTime();
                    _log.InfoFormat("Break {0} start {1}, end {2}", index, retroBreak.StartTime.ToString("HH:mm:ss dd/MM/yy"), retroBreak.EndTime.Value.ToString("HH:mm:ss dd/MM/yy"));
                }
                retroBreaks.Add(retroBreak);
            }
            if (OnRetroBreaksChanged != null)
            {
                OnRetroBreaksChanged(retroBreaks);
            }
        }

        /// <summary>
        /// Received tracking flags packet from M16
        /// at the moment only gets DisablePhoneCallOnIgnitionOn
        /// </summary>
        private void ReceivedTrackingFlags(byte[] payload)
        {
            TrackingFlags flags = new TrackingFlags();
            ByteStreamReader reader = new ByteStreamReader(payload);
            flags.DisablePhoneCallOnIgnitionOn = false;
            // Only the first byte is read, and only the value 1 sets the flag.
            if (reader.ReadByte() == 1)
            {
                flags.DisablePhoneCallOnIgnitionOn = true;
            }
            if (OnTrackingFlagsChanged != null)
            {
                OnTrackingFlagsChanged(flags);
            }
        }


        private void ReceivedSpeedZoneAlert(byte[] payload)
        {
            // Layout: breach type byte, 4-byte zone limit in knots, tolerance seconds byte and
            // breach time. Then come four 4-byte speeds in knots, the time of the maximum speed
            // and a 4-byte duration. Both times are year since 2000, month, day, hour, minute,
            // second in UTC.
            OverSpeedAlertData alert = new OverSpeedAlertData();
            ByteStreamReader reader = new ByteStreamReader(payload);
            alert.BreachType = (OverspeedAlertTypes)reader.ReadByte();
            alert.ZoneSpeedLimitKnots = reader.Read4ByteFloat();
            alert.ZoneToleranceSeconds = reader.ReadByte();
            var year = 2000 + reader.ReadByte();
            var month = reader.ReadByte();
            var day = reader.ReadByte();
            var hour = reader.ReadByte();
            var minute = reader.ReadByte();
            var second = reader.ReadByte();
            // An impossible date does not abort the alert; the current UTC time is used in its
            // place.
            try
            {
                alert.Time = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
            }
            catch
            {
                alert.Time = DateTime.UtcNow;
            }
            alert.CurrentGpsSpeedKnots = reader.Read4ByteFloat();
            alert.CurrentEcmSpeedKnots = reader.Read4ByteFloat();
            alert.MaxGpsSpeedKnots = reader.Read4ByteFloat();
            alert.MaxEcmSpeedKnots = reader.Read4ByteFloat();
            year = 2000 + reader.ReadByte();
            month = reader.ReadByte();
            day = reader.ReadByte();
            hour = reader.ReadByte();
            minute = reader.ReadByte();
            second = reader.ReadByte();
            try
            {
                alert.MaxSpeedTime = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
            }
            catch
            {
                alert.MaxSpeedTime = DateTime.UtcNow;
            }
            alert.Duration = reader.Read4ByteInteger();

            // An alert with the same breach type and breach time as the last one raised is
            // dropped. Any other alert replaces the remembered one.
            if (_lastOverspeedAlert != null && _lastOverspeedAlert.BreachType == alert.BreachType && _lastOverspeedAlert.Time == alert.Time)
            {
                _log.DebugFormat("Ignoring repeat overspeed breach {0} alert", alert.BreachType);
                return;
            }

            _lastOverspeedAlert = alert;
            if (OnOverSpeedAlert != null)
            {
                OnOverSpeedAlert(alert);
            }
        }

        /// <summary>
        /// Converts the address data received from the M16 to a end point
        /// This will return null if address data is invalid.
        /// </summary>
        /// <returns>The bytes to end point.</returns>
        /// <param name="address">Address.</param>
        private IPEndPoint ConvertBytesToEndPoint(byte[] address)
        {
            // The address must be exactly 6 bytes: four IPv4 octets in order, then a 2-byte port
            // read with BitConverter in machine byte order.
            if (address.Length != 6)
            {
                return null;
            }

            //make an ip address out of the bytes
            IPAddress IP = new IPAddress(new byte[] { address[0], address[1], address[2], address[3] });
            int port = System.BitConverter.ToInt16(new byte[] { address[4], address[5] }, 0);

            if (port < 0 || port > 65535)
            {
                _log.ErrorFormat("Invalid address port number {0} for {1}", port, IP.ToString());
                return null;
            }
            return new IPEndPoint(IP, port);
        }

        /// <summary>
        /// Renders 6 bytes from index as upper-case hex pairs, each followed by a space, so bytes
        /// 0A 1B 2C 3D 4E 5F become "0A 1B 2C 3D 4E 5F " with a trailing space. Bytes past the end
        /// of the array are left out.
        /// </summary>
        private string ConvertBytesToTrailerNumber(byte[] data, int index)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = index; i < index + 6; i++)
            {
                if (i < data.Length)
                {
                    stringBuilder.Append(data[i].ToString("X2") + " ");
                }
            }
            return stringBuilder.ToString();
        }
        #endregion

        #region Commands
        //Internal make sure only mdt can send commands
        private void Send(IDPGeneralPacket packet)
        {
            //determine the length.
            byte[] outData = packet.Encode();
            // The size check is made on the fully encoded packet, before anything is queued or
            // persisted.
            if (outData.Length > MAX_PACKET_SIZE)
            {
                throw new Exception("Payload length exceeded " + MAX_PACKET_SIZE);
            }
            _log.DebugFormat("queue message {0} for M16", packet.PacketType);

            // The report flag and current profile id are stored with the packet. SendNextMessage
            // uses the flag to space reports, and LoadQueue uses the profile id to restore only
            // this profile's packets.
            var idpPacket = new IDPPacket() { Data = outData, IsReportSentToBase = IsReportSentToBase(packet.PacketType), ProfileId = ProfileId() };
            int size = 0;
            bool sendMessage = false;

            lock (_syncRoot)
            {
                _toSendIDP.Enqueue(idpPacket);
                size = _toSendIDP.Count;
                // A transmission starts only when no ack is outstanding. Otherwise the packet
                // waits until an ack or the ack timeout calls SendNextMessage.
                sendMessage = !_awaitingAck;
                _log.DebugFormat("queued - {0}, sendMessage {1}", size, sendMessage);

            }
            var disconnected = false;
            if (sendMessage)
            {
                // SendNextMessage returns true when it has already raised OnQueueSizeChanged,
                // which suppresses the second notification below.
                disconnected = SendNextMessage();
            }
            // Persisted only in ack mode, after the send attempt, so a packet queued before the
            // first ack is never written to the database.
            if (_acksBeingRecieved)
            {
                var db = Database.GetConnection();
                db.InsertAsync(idpPacket).Wait();
                _log.DebugFormat("added to db - {0}", idpPacket.Id);
            }
            if (!disconnected && OnQueueSizeChanged != null)
            {
                OnQueueSizeChanged(size);
            }
        }

        /// <summary>
        /// Acks are sent directly, bypassing the queue, so they are never waited on, spaced or
        /// persisted.
        /// </summary>
        private void SendAcknowledge()
        {
            SendBytes(_ackPacket.Encode());
        }

        /// <summary>
        /// Sends the queue head. In ack mode the head is only peeked, _awaitingAck is set, and a
        /// one-shot 5-second timer calls this again if no ack arrives. Otherwise the head is
        /// dequeued and sent once. Returns true only if it raised OnQueueSizeChanged itself.
        /// </summary>
        private bool SendNextMessage()
        {
            bool disconnect = false;
            if (_toSendIDP.Count > 0)
            {
                IDPPacket nextMessage = null;
                int size = 0;
                lock (_syncRoot)
                {
                    if (_acksBeingRecieved)
                    {
                        _awaitingAck = true;
                        nextMessage = _toSendIDP.Peek();
                        _ackTimeOutTimer.Change(5000, Timeout.Infinite);
                    }
                    else
                    {
                        nextMessage = _toSendIDP.Dequeue();
                        size = _toSendIDP.Count;

                    }
                }
                if (nextMessage.IsReportSentToBase)
                {
                    // Report packets are spaced at least a second apart. If the previous one went
                    // 0.4 seconds ago, this thread sleeps a full 1000 ms before sending. The sleep
                    // runs on whichever thread called, including the receive callback and the ack
                    // timer.
                    if ((DateTime.UtcNow - _lastReportSentToBaseUtc).TotalSeconds < 1)
                    {
                        _log.Debug("Delay packet sent");
                        System.Threading.Thread.Sleep(1000);
                    }
                    _lastReportSentToBaseUtc = DateTime.UtcNow;
                }
                SendBytes(nextMessage.Data);
                if (!_acksBeingRecieved && OnQueueSizeChanged != null)
                {
                    disconnect = true;
                    OnQueueSizeChanged(size);
                }

            }
            else
            {
                _log.Debug("No More messages in Queue");
                lock (_syncRoot)
                {
                    // An empty queue clears _awaitingAck, so the next Send transmits straight
                    // away.
                    _awaitingAck = false;
                }
            }
            return disconnect;
        }

        /// <summary>
        /// Does nothing while the socket is closed, because _udpClient is then null. A send failure
        /// is logged and reported through OnError rather than thrown; in ack mode the packet stays
        /// queued for the timeout to resend.
        /// </summary>
        private void SendBytes(byte[] data)
        {
            try
            {

                if (_udpClient != null)
                {
                    _udpClient.Send(data, data.Length, _targetM16);
                    LastPacketSent = DateTime.UtcNow;
                    if (OnPacketSentOrRecieved != null)
                    {
                        OnPacketSentOrRecieved(true);
                    }
                }
            }
            catch (Exception e)
            {
                if (OnError != null)
                {
                    OnError(e.Message);
                }
                _log.ErrorFormat("Sending data to M16 failed: {0}", e.Message);
            }
        }

        /// <summary>
        /// Fires 5 seconds after a send in ack mode with no ack. SendNextMessage peeks the same
        /// head again, so it is resent and the timer restarted until an ack arrives.
        /// </summary>
        private void AckTimeOut(object state)
        {
            SendNextMessage();
        }
        #endregion
        #region Send Commands
        public void SendEngineDataRequest()
        {
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16EngineData));
        }

        public void SendFleetUnitIdRequest()
        {
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16FleetUnitIdType));
        }

        public void SendMdtServerRequest()
        {
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16MdtServerAddressType));
        }

        public void SendListenerRequest()
        {
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16ListenerAddressType));
        }

        public void SendRevisonRequest()
        {
            // The version request carries a single payload byte of 1.
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16M16VersionNumberType, new byte[] { 1 }));
        }

        public void SendNetworkRequest()
        {
            //NA
        }

        public void SendSerialNumberRequest()
        {
            //NA
        }

        public void SendImeiRequest()
        {
            //NA
        }

        public void SendSimCardNumberRequest()
        {
            //NA
        }
        public void SendIgnitionRequest()
        {
            //NA
        }

        public void SendCommsRequest()
        {
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16TrackingPacketType));
        }

        public void SendTrailerRequest()
        {
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdGetTrailer));
        }

        public void SendMassDeclaration(MassDeclarationData data)
        {
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16MassDec, data.Payload));
        }
        public void SendSatelliteTxdDataPacket(MCC_Iridium_Protocols.Iridium_MCC_Packet mccSatellitePacket)
        {
            MCC_Iridium_Protocols Codec = new MCC_Iridium_Protocols();
            // Set before sending so callers wait for the next satellite status packet, which
            // clears it.
            WaitingForSatelliteStatusData = true;
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16SatelliteTxdData, Codec.EncodeToArray(mccSatellitePacket)));
        }

        public void SendSatelliteCheckStatus()
        {
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16SatelliteCheckStatus));
        }

        public void SendSatelliteRxdDataPacketRead()
        {
            // Called from ReceivedSatelliteStatusPacket when the status shows received data
            // waiting; the payload is the read sub-command byte alone.
            byte[] data = { IDPMessageTypes.CmdM16SatelliteRxdDataRead };
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16SatelliteRxdData, data));
        }

        public void SendSatelliteRxdDataPacketClear(int MTMSN)
        {
            // The clear sub-command byte is followed by the 2-byte sequence number.
            // ReceivedSatelliteDataPacket sends 0 when the received packet had zero length.
            ByteStreamWriter Writer = new ByteStreamWriter();
            Writer.WriteByte(IDPMessageTypes.CmdM16SatelliteRxdDataClear);
            Writer.Write2ByteInteger(MTMSN);
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16SatelliteRxdData, Writer.ToByteArray()));
        }

        public void RequestMdtRules()
        {
            // Queued only while the current profile is connected; otherwise the request is
            // dropped, not deferred.
            if (_reachabilityService.IsCurrentProfileConnected)
            {
                Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16SendMdtRules));
            }
        }

        public void RequestDriverPointsGroupId()
        {
            if (_reachabilityService.IsCurrentProfileConnected)
            {
                Send(new IDPGeneralPacket(IDPMessageTypes.CmdMdtGetRulesGroup));
            }
        }

        public void SendMdtRuleBroken(int id, int points, int output1, int output2, int sequenceNumber)
        {
            // Payload mirrors the received rule-broken layout: 4-byte id, 1-byte points, two
            // 2-byte outputs and a 4-byte sequence number. The byte cast keeps only the low 8 bits
            // of points.
            ByteStreamWriter writer = new ByteStreamWriter();
            writer.Write4ByteInteger(id);
            writer.WriteByte((byte)points);
            writer.Write2ByteInteger(output1);
            writer.Write2ByteInteger(output2);
            writer.Write4ByteInteger(sequenceNumber);
            _log.DebugFormat("Send MDT rule broken id - {0}, points {1}", id, points);
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdMdtDriverPointsEvent, writer.ToByteArray()));
        }

        public void SendSpeedLimit(int speedLimit)
        {
            // Converts km/h to knots, rounded to the nearest value. For example, 100 km/h gives
            // 53.996, plus 0.5, floored to 54 knots, the reverse of the conversion in
            // ReceivedDriverPointsMdtRules.
            var knots = (int)Math.Floor((speedLimit / 1.852) + 0.5);
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdMdtRequestSpeedLimit, new byte[] { (byte)knots }));
        }

        public void SendServerRuleBroken(int output1, int output2, int sequenceNumber)
        {
            ByteStreamWriter writer = new ByteStreamWriter();
            // Same layout as SendMdtRuleBroken, with rule id and points sent as zero, so only the
            // outputs and the sequence number vary.
            writer.Write4ByteInteger(0);
            writer.WriteByte(0);
            writer.Write2ByteInteger(output1);
            writer.Write2ByteInteger(output2);
            writer.Write4ByteInteger(sequenceNumber);
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdMdtDriverPointsEvent, writer.ToByteArray()));
        }

        /// <summary>
        /// Sends a Mdt Fatigue command
        /// </summary>
        /// <param name="subCommand">Driver Fatigue, driver not fatigued or missed break</param>
        public void SendFatigueCommand(FatigueSubCommnad subCommand)
        {
            byte[] payload;

            _log.DebugFormat("Send fatigue command - {0} ", subCommand);
            // Fatigued and not fatigued are a single byte. Other sub-commands append the current
            // UTC time as day, month, year since 2000, hour, minute, second.
            if (subCommand == FatigueSubCommnad.DriverFatigued || subCommand == FatigueSubCommnad.DriverNotFatigued)
            {
                payload = new byte[] { (byte)subCommand };
            }
            else
            {
                payload = new byte[7];
                var time = DateTime.UtcNow;
                payload[0] = (byte)subCommand;
                payload[1] = (byte)time.Day;
                payload[2] = (byte)time.Month;
                payload[3] = (byte)(time.Year - 2000);
                payload[4] = (byte)time.Hour;
                payload[5] = (byte)time.Minute;
                payload[6] = (byte)time.Second;
            }
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16Fatigue, payload));
        }

        public void SendFatigueStartBreak(DateTime breakTimeUtc)
        {
            // Sub-command 3 with the given time, in the same layout as SendFatigueCommand. The
            // time is written as given, so callers must pass UTC.
            _log.InfoFormat("Send fatigue start Break - {0} ", breakTimeUtc.ToLongTimeString());
            byte[] payload = new byte[7];
            payload[0] = 3;
            payload[1] = (byte)breakTimeUtc.Day;
            payload[2] = (byte)breakTimeUtc.Month;
            payload[3] = (byte)(breakTimeUtc.Year - 2000);
            payload[4] = (byte)breakTimeUtc.Hour;
            payload[5] = (byte)breakTimeUtc.Minute;
            payload[6] = (byte)breakTimeUtc.Second;
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16Fatigue, payload));
        }
        #endregion
        #region get m16 states

        /// <summary>
        /// MDT is allowed to get M16 state.
        /// </summary>
        public void RequestJobState()
        {
            // A request with no payload; SendJobStateChanged uses the same type with one state
            // byte.
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16MdtStateResponse));
        }

        /// <summary>
        /// The M16 states have changed.
        /// </summary>
        /// <param name="value">Value.</param>
        public void SendJobStateChanged(int value)
        {
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16MdtStateResponse, new byte[] { (byte)value }));
        }

        /// <summary>
        /// MDT is allowed to set M16 status.
        /// </summary>
        public void SendMDTStatusReport(MdtStatusReportType reportType)
        {
            Send(new IDPGeneralPacket(IDPMessageTypes.CMDMTDStatusReport, new byte[] { (byte)reportType }));
        }

        public void SendStatusReport(byte reasonCode, byte inputNumber)
        {
            // Reason code then input number, sent under StatusReportWithReasonType so it is spaced
            // like other reports.
            Send(new IDPGeneralPacket(StatusReportWithReasonType, new byte[] { reasonCode, inputNumber }));
        }

        /// <summary>
        /// MDT is allowed to get logged in state
        /// </summary>
        public void RequestM16LoginState()
        {
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16LoggedInState));
        }

        /// <summary>
        /// Request the input status.
        /// </summary>
        public void SendInputStatusRequest()
        {
            // With no payload this requests the input status. SetOutputState uses the same type
            // with one byte, and replies are decoded by ReceivedStatus.
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16StatusReport));
        }

        /// <summary>
        /// Send output state
        /// </summary>
        public void SetOutputState(byte outputWithState)
        {
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16StatusReport, new byte[] { outputWithState }));
        }

        public void SendRetroBreakInfo(int speedOnBreak, int speedStartingBreak, int minStationaryTime)
        {
            _log.InfoFormat("Send Retro Break Info on Break = {0}, startingBreak = {1}, Stat Time {2}", speedOnBreak, speedStartingBreak, minStationaryTime);
            ByteStreamWriter writer = new ByteStreamWriter();
            // Each speed is cast to one byte; the stationary time takes 4 bytes.
            writer.WriteByte((byte)speedOnBreak);
            writer.WriteByte((byte)speedStartingBreak);
            writer.Write4ByteInteger(minStationaryTime);
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16RetroBreakInfo, writer.ToByteArray()));
        }

        public void SendRetorBreakAck(int numberOfStationaryPeriods)
        {
            _log.InfoFormat("Send Retro Break Ack, number periods read = {0}", numberOfStationaryPeriods);
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdMdtRetroBreakAck, new byte[] { (byte)numberOfStationaryPeriods }));
        }

        public void SendSetOutputFor5Seconds(int output)
        {
            _log.DebugFormat("Send Set Output = {0}", output);
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdMdtSetOutputFor5Seconds, new byte[] { (byte)output }));
        }

        public void RequestTrackingFlags()
        {
            _log.Debug("Request Tracking Flags");
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16TrackingFlags));
        }

        public void RequestRecalibrate()
        {
            _log.Info("Request Recalibrate");
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16Recalibrate));
        }
        #endregion

        #region cmd messages
        public EngineData GetBlankEngineData()
        {
            // Returns a version 0.0 EngineData whose entries all show "-". It is built fresh on
            // each call and does not touch CurrentEngineData.
            var engineData = new EngineData(0, 0);
            engineData.EngineInfo.Add(new EngineInfo("BatteryVoltage", "Battery Voltage", "-"));
            engineData.EngineInfo.Add(new EngineInfo("CoolantLevel", "Coolant Level", "-"));
            engineData.EngineInfo.Add(new EngineInfo("CoolantTemp", "Coolant Temperature", "-"));
            engineData.EngineInfo.Add(new EngineInfo("OilTemp", "Oil Temperature", "-"));
            engineData.EngineInfo.Add(new EngineInfo("OilPressure", "Oil Pressure", "-"));
            engineData.EngineInfo.Add(new EngineInfo("Gear", "Gear", "-"));
            engineData.EngineInfo.Add(new EngineInfo("MaxRPM", "Max RPM", "-"));
            engineData.EngineInfo.Add(new EngineInfo("MaxRPM_Divided", "Max RPM Divided", "-"));
            engineData.EngineInfo.Add(new EngineInfo("BrakeApplications", "Brake Applications", "-"));
            engineData.EngineInfo.Add(new EngineInfo("BrakePedal", "Brake Pedal", "-"));
            engineData.EngineInfo.Add(new EngineInfo("BrakePedalTiming", "Brake Pedal Timing", "-"));
            engineData.EngineInfo.Add(new EngineInfo("TotalEngineHours", "Total Engine Hours", "-"));
            engineData.EngineInfo.Add(new EngineInfo("FuelEconomy", "Fuel Economy", "-"));
            engineData.EngineInfo.Add(new EngineInfo("TotalFuel", "Total Fuel", "-"));
            engineData.EngineInfo.Add(new EngineInfo("Odometer", "Odometer", "-"));
            engineData.EngineInfo.Add(new EngineInfo("VehicleSpeed", "Vehicle Speed", "-"));
            engineData.EngineInfo.Add(new EngineInfo("LastStatusReportOdometer", "Last Status Report Odometer", "-"));
            engineData.EngineInfo.Add(new EngineInfo("GForceSensor", "G Force Sensor", "-"));
            engineData.EngineInfo.Add(new EngineInfo("AirTemp", "Air Temperature", "-"));
            engineData.EngineInfo.Add(new EngineInfo("AccX", "Acceleration X", "-"));
            engineData.EngineInfo.Add(new EngineInfo("AccY", "Acceleration Y", "-"));
            engineData.EngineInfo.Add(new EngineInfo("AccZ", "Acceleration Z", "-"));
            engineData.EngineInfo.Add(new EngineInfo("GPSOdometer", "GPS Odometer", "-"));
            return engineData;
        }

        public void MccUserLogin(bool login, int driverId, string driverName, bool autoShutDown, m16LoginLogoutType logoutType)
        {
            var packet = new IDPGeneralPacket(IDPMessageTypes.CmdM16DriverLoginLogoutRequest);
            ByteStreamWriter writer = new ByteStreamWriter();
            // Payload: login flag byte, 4-byte driver id, name length byte, the name as ASCII,
            // then the logout type byte.
            if (login)
            {
                writer.WriteByte(1);
            }
            else
            {
                writer.WriteByte(0);
            }

            writer.Write4ByteInteger(driverId);
            writer.WriteByte((byte)driverName.Length);
            writer.WriteASCIIString(driverName, driverName.Length);
            writer.WriteByte((byte)logoutType);
            packet.Payload = writer.ToByteArray();
            _log.InfoFormat("Sending M16 login {0} message for driver {1}, {2} (Auto = {3}, logoutType = {4})", login, driverId, driverName, autoShutDown, logoutType);
            Send(packet);
            // autoShutDown only adds a shutdown request after the login packet, and
            // SendShutDownAfterLogout skips that too when ShutDownAfterLogout is configured false.
            if (autoShutDown)
            {
                SendShutDownAfterLogout();
            }
        }

        public void SendShutDownAfterLogout()
        {
            // With ShutDownAfterLogout false, nothing is queued, even when MccUserLogin asks for a
            // shutdown.
            if (_shutDownAfterLogout)
            {
                Send(new IDPGeneralPacket(IDPMessageTypes.CmdMdtShutdownRequest));
            }
        }

        private bool IsReportSentToBase(byte packetType)
        {
            // The listed types are spaced at least one second apart by SendNextMessage; all others
            // are sent without delay.
            switch (packetType)
            {
                case StatusReportWithReasonType:
                case IDPMessageTypes.CmdM16MassDec:
                case IDPMessageTypes.CMDMTDStatusReport:
                case IDPMessageTypes.CmdM16MdtStateResponse:
                case IDPMessageTypes.CmdM16Fatigue:
                    return true;

                default:
                    break;

            }
            return false;
        }

        private int ProfileId()
        {
            // Looks the service up by name on every call; the cast throws if the registered
            // service is not a CurrentProfileService.
            var currentProfileService = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
            return currentProfileService.CurrentProfileId;
        }
        #endregion

        #region IProviderCollection

        /// <summary>
        /// Add the specified IProvider to the Service
        /// </summary>
        /// <param name="provider"></param>
        public void AddProvider(IProvider provider)
        {
            // Providers added here are enumerated by GetEnumerator and disposed by Dispose.
            _providers.Add(provider);
        }

        #endregion

        #region IConfigurable

        /// <summary>
        /// Initialise the M16
        /// </summary>
        public void Initialise(string name, IConfigSection configSection)
        {
            _name = name;
            // Reads the target endpoint as host:port and the receive port, using defaults when the
            // keys are missing. IPAddress.Parse and Int32.Parse throw on a malformed value.
            string[] ipAdd = configSection["TxIPEndpoint", "10.1.4.4:852"].Split(':');
            _targetM16 = new IPEndPoint(IPAddress.Parse(ipAdd[0]), Int32.Parse(ipAdd[1]));
            _rxPort = configSection["RxPort", 853];
            // Creates the status object that ReceivedSatelliteStatusPacket locks on and decodes
            // into.
            _satelliteStatusData = new SatelliteStatusData();
            _shutDownAfterLogout = configSection["ShutDownAfterLogout", true];
        }

        /// <summary>
        /// Configure the M16 from the attributes of a configuration node
        /// </summary>
        public void Configure(object context, MelbeMex.Sys.Config.Config config, string path, XmlNode configNode)
        {
            // Only the attributes that are present are applied. An unparsable port keeps its
            // default, and ShutDownAfterLogout falls back to true when absent or invalid. A null
            // node changes nothing.
            if (configNode != null)
            {
                string txAddress = "10.1.4.4";
                XmlNode attribute = configNode.Attributes.GetNamedItem("TxAddress");
                if (attribute != null)
                {
                    txAddress = attribute.Value;
                }
                int txPort = 852;
                attribute = configNode.Attributes.GetNamedItem("TxPort");
                if (attribute != null)
                {
                    try
                    {
                        txPort = Int32.Parse(attribute.Value);
                    }
                    catch { }
                }
                int rxPort = 853;
                attribute = configNode.Attributes.GetNamedItem("RxPort");
                if (attribute != null)
                {
                    try
                    {
                        rxPort = Int32.Parse(attribute.Value);
                    }
                    catch { }
                }
                _targetM16 = new IPEndPoint(IPAddress.Parse(txAddress), txPort);
                _rxPort = rxPort;
                attribute = configNode.Attributes.GetNamedItem("ShutDownAfterLogout");
                if (attribute != null)
                {
                    try
                    {
                        _shutDownAfterLogout = bool.Parse(attribute.Value);
                    }
                    catch
                    {
                        _shutDownAfterLogout = true;
                    }
                }
                else
                {
                    _shutDownAfterLogout = true;
                }
            }
        }

        #endregion

        #region IVersion
        /// <summary>
        /// Versions come from this assembly's version, not from the M16, whose version is exposed
        /// by Major and Minor.
        /// </summary>
        public string VersionNumber => MajorNumber + "." + MinorNumber;

        public int MajorNumber => this.GetType().Assembly.GetName().Version.Major;

        public int MinorNumber => this.GetType().Assembly.GetName().Version.Minor;

        /// <summary>
        /// Creation time of the assembly file on disk.
        /// </summary>
        public DateTime Date => new FileInfo(this.GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime;

        #endregion

        #region IEnumerable implementation

        /// <summary>
        /// Enumerates the providers added with AddProvider.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _providers.GetEnumerator();
        }

        public string Name => _name;

        /// <summary>
        /// Raised with the exception message when a received packet's handler throws or a send
        /// fails.
        /// </summary>
        public event Error OnError;
        public event SimCardNumber OnSimCardNumber;
        public event MDTServerAddress OnMDTServerAddress;
        public event MDTUnitID OnMDTUnitID;
        public event EngineDataUpdated OnEngineData;
        public event ListenerAddress OnListenerAddress;
        public event M16VersionNumber OnM16VersionNumber;
        public event NetworkNameDelegate OnNetworkName;
        public event SerialNumberDelegate OnSerialNumber;
        public event ImeiDelegate OnImei;
        public event IgnitionDelegate OnIgnitionChanged;
        public event M16CommsUpdate OnM16CommsUpdate;
        public event CurrentTrailersDelegate OnNewTrailerList;
        public event TrailerChanged OnTrailerChanged;
        public event KeepAliveChanged OnKeepAliveChanged;
        public event MassDeclarationMade OnMassDeclarationMade;
        public event SatelliteStatusUpdate OnSatellilteStateChange;
        public event SatelliteMccDataTxdResult OnSatelliteMCCPacketTxdResult;
        public event SatelliteMccDataRxd OnSatelliteMCCPacketRxd;
        public event MDTRulesChanged OnMdtRulesChanged;
        public event DriverPointsVersionChanged OnDriverPointVersionChanged;
        public event DriverPointsRuleBroken OnDriverPointsRuleBroken;
        public event DriverPointsServerRuleBroken OnDriverPointsServerRuleBroken;
        public event SpeedLimitRequired OnSpeedLimitRequired;
        public event ArrivedDepartWaypoint OnArriveDepart;
        public event InterfaceChannelsChanged OnInterfaceChannelsChanged;
        public event WatchListChanged OnWatchListChanged;
        public event RequestFatigue OnRequestFatigue;
        public event JobStateChanged OnJobStateChanged;
        public event M16LoginStateChanged OnM16LoginStateChanged;
        public event InputStatusChanged OnInputStatusChanged;
        public event RetroBreaksChanged OnRetroBreaksChanged;
        public event TrackingFlagsChanged OnTrackingFlagsChanged;
        public event OverSpeedAlert OnOverSpeedAlert;
        /// <summary>
        /// Raised with the queue length after sends, acks and LoadQueue; Send skips it when
        /// SendNextMessage has already raised it.
        /// </summary>
        public event M16QueueSizeDelegate OnQueueSizeChanged;
        #endregion


        /// <summary>
        /// IRunnable
        /// </summary>
        public void Run()
        {
            // Order matters. The queue is restored first so OpenComms resends persisted packets,
            // and the timers must exist before OpenComms or a reachability change calls Change on
            // them.
            LoadQueue();
            _reachabilityService = ServiceContainer.Resolve<IReachabilityService>();
            _reachabilityService.CurrentProfileConnectionChanged += ReachabilityServiceCurrentProfileConnectionChanged;
            _watchlistTimer = new Timer(WatchListTimerFinished, null, Timeout.Infinite, Timeout.Infinite);
            _refreshDataTimer = new Timer(RefreshData, null, Timeout.Infinite, Timeout.Infinite);
            if (_reachabilityService.IsCurrentProfileConnected)
            {
                // resume communication with the M16
                OpenComms();
            }
        }

        /// <summary>
        /// Replaces the in-memory queue with this profile's persisted packets, in the order the
        /// query returns them. Any restored packet turns on ack mode, so each stays queued until
        /// acknowledged.
        /// </summary>
        private void LoadQueue()
        {
            var profileId = ProfileId();
            var db = Database.GetConnection();
            var task = db.Table<IDPPacket>().Where(c => c.ProfileId == profileId).ToListAsync();
            task.Wait();
            int size = 0;
            var packets = task.Result;
            lock (_syncRoot)
            {
                _toSendIDP.Clear();
                foreach (IDPPacket p in packets)
                {
                    _toSendIDP.Enqueue(p);
                }
                size = _toSendIDP.Count;
            }
            if (size > 0)
            {
                _acksBeingRecieved = true;
            }
            if (OnQueueSizeChanged != null)
            {
                OnQueueSizeChanged(size);
            }
        }

        /// <summary>
        ///  when the m16 watch list timer has finished, try again
        /// </summary>
        private void WatchListTimerFinished(object state)
        {
            // Runs every 2 seconds from OpenComms until ReceivedWatchList stops the timer.
            Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16GeneralAppSetting));
        }

        /// <summary>
        /// Refresh Data timer, to confirm connection is still alive and to check if
        /// anything changed since last request
        /// </summary>
        private void RefreshData(object state)
        {
            // Seven requests are queued together. In ack mode they go out one per ack; otherwise
            // each Send transmits its own packet at once.
            _log.Debug("sending 7 cmds to M16");
            SendFleetUnitIdRequest();
            SendMdtServerRequest();
            SendListenerRequest();
            SendRevisonRequest();
            SendCommsRequest();
            SendSatelliteCheckStatus();
            RequestTrackingFlags();
        }

        /// <summary>
        /// open communication to the M16
        /// </summary>
        private void OpenComms()
        {
            // Reopening first tears down the old monitor and stops the timers.
            if (_udpMonitor != null)
            {
                CloseComms();
            }
            // The socket is bound to the receive port, and the same client sends to _targetM16.
            _udpClient = new UdpClient(_rxPort);
            _udpMonitor = new UdpMonitor(_udpClient);
            _udpMonitor.Error += UdpMonitorError;
            _udpMonitor.Received += UdpMonitorReceived;
            _udpMonitor.Start();
            // Resumes any queued packets before the new requests below are added.
            SendNextMessage();
            // get the Watch List Status from M16
            this.Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16GeneralAppSetting));
            // The watch list request is retried every 2 seconds until answered. Data is refreshed
            // now and then every 3 seconds until ReceivedMccAddress lengthens the period to a
            // minute.
            _watchlistTimer.Change(2000, 2000);
            RefreshData(null);
            _refreshDataTimer.Change(3000, 3000);

        }

        /// <summary>
        /// close communication with the M16
        /// </summary>
        private void CloseComms()
        {
            // Every step is in one try with an empty catch, so an exception at any step skips the
            // steps after it and is not logged.
            try
            {
                _watchlistTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _refreshDataTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _udpMonitor.Dispose();
                _udpMonitor = null;
                // Nulling the client makes SendBytes skip sending while closed.
                _udpClient = null;
                _ackTimeOutTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch { }
        }

        private void ReachabilityServiceCurrentProfileConnectionChanged(bool isConnected)
        {
            if (isConnected)
            {
                // Clearing HasCommsReceivedData keeps the watchdog quiet until the new connection
                // delivers data.
                HasCommsReceivedData = false;
                IsCommsInterrupted = false;
                OpenComms();
            }
            else
            {
                HasCommsReceivedData = false;
                this.CloseComms();
                // A fresh status object replaces the old one and is announced, so listeners see a
                // reset satellite state while disconnected.
                this._satelliteStatusData = new SatelliteStatusData();
                if (this.OnSatellilteStateChange != null)
                {
                    OnSatellilteStateChange(_satelliteStatusData);
                }
            }
        }

        /// <summary>
        /// Wakes every 100 ms and checks on every tenth pass, about once a second. It flags an
        /// interruption once, after more than 5 seconds without a complete packet, and only when
        /// data has arrived since the last reachability change. For example, with the last packet
        /// at t, a check at t + 5.9 s raises OnCommsInterrupted; later checks do nothing until a
        /// packet clears the flag.
        /// </summary>
        private void DataReceivedThread()
        {
            var count = 0;
            while (!_stopThread)
            {
                if (count >= 10)
                {
                    var timeSinceData = DateTime.UtcNow - LastPacketReceived;
                    if (timeSinceData.TotalSeconds > 5 && !IsCommsInterrupted && HasCommsReceivedData)
                    {
                        _log.ErrorFormat("Haven't received M16 packet for {0}, setting isCommsInterrupted", timeSinceData.TotalSeconds);
                        IsCommsInterrupted = true;
                        if (OnCommsInterrupted != null)
                        {
                            OnCommsInterrupted();
                        }
                    }
                    count = 0;
                }
                if (!_stopThread)
                {
                    System.Threading.Thread.Sleep(100);
                }
                count++;
            }

        }

        public event CommsPacketSentOrReceived OnPacketSentOrRecieved;
        public event CommsDelegate OnCommsInterrupted;
        public event CommsDelegate OnCommsReconnected;

        /// <summary>
        /// Set by the first datagram after a reachability change and cleared on every change; the
        /// watchdog only acts while it is true.
        /// </summary>
        public bool HasCommsReceivedData { get; private set; }

        /// <summary>
        /// the MDT has not received a message from the M16 in a while
        /// using this flag we only add the error once, otherwise we would
        /// add the error on every loop
        /// </summary>
        public bool IsCommsInterrupted { get; private set; }
        /// <summary>
        /// UTC time of the last successful send; MinValue until the first one.
        /// </summary>
        public DateTime LastPacketSent { get; private set; }
        /// <summary>
        /// UTC time of the last complete packet received; MinValue until the first one, which the
        /// watchdog compares against.
        /// </summary>
        public DateTime LastPacketReceived { get; private set; }
    }
}
