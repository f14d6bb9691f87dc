/*
 * Sends payloads to an MCC over UDP one packet at a time and reassembles the payloads it receives.
 * Outgoing payloads are cut into packets, given byte sequence ids and queued. SendNextMessage
 * transmits the head of the queue and arms a 5000 ms ResponseTimer, and the queue moves on only
 * when a matching ack arrives or retries run out. Incoming datagrams reach UdpMonitorReceived
 * through the UdpMonitor and are filtered by unit key. Each one either acknowledges the queue
 * head, or is acked back and reassembled before OnDataReceived fires. One lock guards the
 * UdpClient and monitor, the other the queue and the awaiting-ack flag.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using MelbeMex.Sys.IO.Network;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.GenericProtocol;

using log4net;
using System.IO;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    public class MccCommunicator : IDisposable
    {
        public delegate void ReceivedDataDelegate( byte[] data, int channel );
        public delegate void MccPacketDelegate( IMccPacket packet );

        /// <summary>
        /// Raised with a whole payload, either a single packet's or the joined parts of a split
        /// message, and the channel of the packet that completed it.
        /// </summary>
        public event ReceivedDataDelegate OnDataReceived;
        /// <summary>
        /// Raised after the queue head is matched by an ack and dequeued, just before the next
        /// packet is sent.
        /// </summary>
        public event MccPacketDelegate OnAckReceived;
        /// <summary>
        /// Raised with a single-part packet dropped after MAX_RETRIES sends, or with a packet built
        /// but never queued because no Unit is set; split parts never reach it through retries.
        /// </summary>
        public event MccPacketDelegate OnRetryFail;

        // there are two protocols listed in the MCC Manual.
        // in the old protocol this is the max size of the data field.
        // in the new protocol this is the max size of the whole packet
        private readonly int MAX_PACKET_SIZE = 700;
        /// <summary>
        /// A single-part packet is sent three times in all: the first send plus two timed-out
        /// resends, and the third timeout drops it.
        /// </summary>
        private readonly int MAX_RETRIES = 3;
        private UdpClient _udpClient;
        private UdpMonitor _udpMonitor;
        private IPEndPoint _targetMCC;
        /// <summary>
        /// Used as the local port the UdpClient binds to in Start; only updated by SetMccAddress
        /// when the target changes.
        /// </summary>
        private int _mccPort;

        /// <summary>
        /// Tells SetMccAddress whether a new address needs a reconnect.
        /// </summary>
        private bool _started;

        /// <summary>
        /// Callbacks from this timer are matched by cookie, which is always this instance when set
        /// from here.
        /// </summary>
        private ResponseTimer _timer;
        /// <summary>
        /// Next outgoing id; NextSequenceId wraps it from 255 back to 0.
        /// </summary>
        private byte _sequence;
        /// <summary>
        /// Guards _udpClient and _udpMonitor so Start, Stop, SendNextMessage and SendAcknowledge
        /// never use the client at the same time.
        /// </summary>
        private object _lockObject = new object();
        /// <summary>
        /// Guards _messageQueue and _awaitingAck; Monitor locks are reentrant, so SendNextMessage
        /// can take it again while its caller already holds it.
        /// </summary>
        private readonly object _messageQueueLock = new object();
        private Queue<IMccPacket> _messageQueue;
        /// <summary>
        /// True from the first send of a head packet until the queue is found empty or cleared;
        /// keeps SendMessageToMcc from starting a second send chain.
        /// </summary>
        private bool _awaitingAck;
        /// <summary>
        /// Collects old-protocol parts in arrival order; being non-null also marks a download in
        /// progress.
        /// </summary>
        private MemoryStream _receivedData;

        /// <summary>
        /// New-protocol parts, held until the last one lets MccLayer.ReformMccPacket rebuild the
        /// message.
        /// </summary>
        private List<MccLayer> _splitPackets;

        /// <summary>
        /// _retrySequence is the id of the packet last sent; -1 never equals a byte id, so the
        /// first packet always starts at a count of zero.
        /// </summary>
        private int _retryCount;
        private int _retrySequence;

        private static ILog _log = LogManager.GetLogger(typeof(MccCommunicator));

        /// <summary>
        /// Stamped on outgoing packets and compared with each incoming packet's unit key.
        /// </summary>
        private UnitKey _unitKey = null;

        public UnitKey Unit { set { _unitKey = value; } }

        public MccCommunicator(ResponseTimer timer)
        {
            _sequence = 0;
            _retrySequence = -1;
            _timer = timer;
            _timer.ResponseTimedOut += TimerResponseTimedOut;
            _messageQueue = new Queue<IMccPacket>();
            _splitPackets = new List<MccLayer>();
            _lastSequenceNumber = -1;
        }

        /// <summary>
        /// Returns true only when the endpoint differs from the current one; the port is taken only
        /// then, and a running client is rebuilt so it binds the new port.
        /// </summary>
        public bool SetMccAddress(IPEndPoint targetMcc, int port)
        {
            _log.DebugFormat("MCCComms mcc:{0}", targetMcc.ToString());

            if (_targetMCC == null || !_targetMCC.Equals(targetMcc))
            {
                _targetMCC = targetMcc;

                _log.DebugFormat("setting target MCC to {0}", _targetMCC.Address.ToString());

                _mccPort = port;

                if (_started)
                {
                    ReConnect();
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Called under _lockObject from Start, once a new UdpClient exists.
        /// </summary>
        void InitialiseUdpMonitor()
        {
            _udpMonitor = new UdpMonitor(_udpClient);
            _udpMonitor.Error += UdpMonitorError;
            _udpMonitor.Received += UdpMonitorReceived;
            _udpMonitor.Start();
        }

        public void Dispose()
        {
            if (_udpMonitor != null)
            {
                _udpMonitor.Dispose();
            }
        }

        /// <summary>
        /// Queues the payload as one or more packets and sends the head only when nothing awaits an
        /// ack; otherwise the ack or timer path reaches the new packets in queue order.
        /// </summary>
        public void SendMessageToMcc(byte[] payload, int channel, bool oldProtocol)
        {
            // With no Unit, a packet is built only to hand to OnRetryFail, with sequence 0 and
            // unit id 0, and nothing is queued or sent.
            if (_unitKey == null)
            {
                if (OnRetryFail != null)
                {
                    IMccPacket packet = null;

                    if (oldProtocol)
                    {
                        packet = CreateMCCPacket(0x44, 0, 1, 1, payload);
                    }
                    else
                    {
                        packet = new MccLayer() { Channel = channel, Type = 4, Data = payload, UnitId = 0 };
                    }
                     
                    OnRetryFail(packet);
                }
                return;
            }

            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("Create MCC packet for channel {0}", channel);
            }

            if (oldProtocol)
            {
                // break the message into chunks
                List<byte[]> listOfPayloads = GetPayloadIntoMCCSegments(payload, MAX_PACKET_SIZE);

                int packetNumber = 1;

                foreach (byte[] data in listOfPayloads)
                {
                    // need to lock the pending and message queues
                    lock (_messageQueueLock)
                    {
                        // Ids are drawn under the lock, so the parts of one message sit in the
                        // queue with consecutive ids, each numbered n of Count.
                        IMccPacket packet = CreateMCCPacket(0x44, NextSequenceId(), packetNumber++, listOfPayloads.Count, data);

                        _messageQueue.Enqueue(packet);
                    }
                }
            }
            else
            {
                try
                {
                    var mcc = new MccLayer();
                    mcc.Channel = channel;
                    mcc.Type = (int)MccPacketType.MCC_INTERNODE_DATA;
                    mcc.Data = payload;
                    mcc.UnitId = _unitKey.UnitId;
                    mcc.SerialNumber = _unitKey.SerialNumber;
                    mcc.Hardware = _unitKey.Hardware;

                    // A packet over 700 is split by MccLayer.SplitMccPacket, and every part gets
                    // its own id, so each part is acked separately.
                    if (mcc.Payload.Length > MAX_PACKET_SIZE)
                    {
                        var split = MccLayer.SplitMccPacket(mcc, MAX_PACKET_SIZE);

                        _log.DebugFormat("splitting MCC packet into {0} packets", split.Length);

                        lock (_messageQueueLock)
                        {
                            foreach (var p in split)
                            {
                                p.SequenceNumber = NextSequenceId();

                                _messageQueue.Enqueue(p);
                            }
                        }
                        
                    }
                    else
                    {
                        lock (_messageQueueLock)
                        {
                            mcc.SequenceNumber = NextSequenceId();

                            _messageQueue.Enqueue(mcc);
                        }
                        
                    }
                }
                catch (Exception ex)
                {
                    // A failure is only logged and nothing is queued, but the send check below
                    // still runs for packets already waiting.
                    _log.Error("creating MccLayer, creating MccLayer from byte[] throw exception", ex);
                }
            }

            lock (_messageQueueLock)
            {
                // need to lock the pending and message queues
                if (!_awaitingAck)
                {
                    // Only starts the chain when idle; while an ack is awaited, AcknowledgeMessage
                    // or the timer picks up the newly queued packets.
                    SendNextMessage();
                }
            }
        }

        /// <summary>
        /// Cuts the payload into pieces of maxMCCPacketSize, with the last piece holding the rest.
        /// For 1500 bytes and a size of 700, numPacks = 1500/700 + 1 = 3, giving pieces of 700, 700
        /// and 100 bytes. An empty payload gives one empty piece.
        /// </summary>
        public List<byte[]> GetPayloadIntoMCCSegments(byte[] payload, int maxMCCPacketSize)
        {
            var result = new List<byte[]>();
            int numPacks = payload.Length / maxMCCPacketSize + 1;

            _log.DebugFormat("{0} packets for message of length {1}", numPacks, payload.Length);

            int srcOffset = 0;

            for (int i = 1; i <= numPacks; i++)
            {
                byte[] p;

                if (i == numPacks)
                {
                    p = new byte[payload.Length - srcOffset];
                }
                else
                {
                    p = new byte[maxMCCPacketSize];
                }

                Array.Copy(payload, srcOffset, p, 0, p.Length);

                result.Add(p);

                srcOffset += maxMCCPacketSize;
            }

            return result;
        }

        /// <summary>
        /// Returns the current id and then advances it, so ids run 0, 1, …, 255, 0. With _sequence
        /// at 255 it returns 255, and the next call returns 0. The method takes no lock itself;
        /// this class draws ids under _messageQueueLock.
        /// </summary>
        public byte NextSequenceId()
        {
            // last message sent, to return 
            byte sequence = _sequence;

            if (_sequence == 255)
            {
                // reset to 0
                _sequence = 0;
                return sequence;
            }
            
            // increase sequence id, for next message.
            _sequence++;

            return sequence;
        }

        /// <summary>
        /// True while parts of a split incoming message are held, in either the MccLayer list or
        /// the old-protocol stream.
        /// </summary>
        public bool IsDownloadingSplitPacket
        {
            get
            {
                if (_splitPackets.Count > 0 || _receivedData != null)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Stop then Start rebinds the client to the current _mccPort; queued packets and the timer
        /// are left as they are.
        /// </summary>
        public void ReConnect()
        {
            _log.InfoFormat("Reconnect UDP Client");
            Stop();
            Start();
        }

        /// <summary>
        /// Drops every queued packet without raising events and cancels this instance's timer. The
        /// -1 values make the next sent or received sequence count as new. Split-packet reassembly
        /// and the outgoing id counter are left untouched.
        /// </summary>
        public void ClearMccQueues()
        {
            lock (_messageQueueLock)
            {
                _messageQueue.Clear();
                _awaitingAck = false;
                _timer.ClearTimer(this);
                _retrySequence = -1;

                _lastSequenceNumber = -1;
            }
        }

        /// <summary>
        /// Binds a new UdpClient to _mccPort; ReConnect calls Stop first so the previous client is
        /// closed before this runs.
        /// </summary>
        public void Start()
        {
            _log.InfoFormat("staring MCC UDP Client");

            lock (_lockObject)
            {
                _udpClient = new UdpClient(_mccPort);

                InitialiseUdpMonitor();

                _started = true;
            }
        }

        /// <summary>
        /// Unsubscribes before disposing so the monitor no longer calls back into this instance;
        /// the client is closed directly only when no monitor exists.
        /// </summary>
        public void Stop()
        {
            _log.InfoFormat("stopping MCC UDP Client");

            lock (_lockObject)
            {
                if (_udpClient != null)
                {
                    _started = false;

                    _log.DebugFormat("closing existing client and monitor");

                    if (_udpMonitor != null)
                    {
                        _udpMonitor.Error -= UdpMonitorError;
                        _udpMonitor.Received -= UdpMonitorReceived;
                        _udpMonitor.Dispose();
                        _udpMonitor = null;
                    }
                    else
                        _udpClient.Close();

                    _udpClient = null;
                }
            }
        }

            /// <summary>
            /// Sends or resends the queue head, or clears _awaitingAck when the queue is empty. It
            /// runs on first queueing, after each matching ack and on each timeout of this
            /// instance.
            /// </summary>
            private void SendNextMessage()
        {
            // if we have no unacknowledged messages awaiting....
            if (_messageQueue.Count > 0)
            {
                IMccPacket packet = null; 

                lock (_messageQueueLock)
                {
                    _awaitingAck = true;
                    packet = _messageQueue.Peek();
                }

                // Trace for a head with id 7: the first send sets the count to 0. The timeouts
                // then raise it to 1 and 2, resending each time. At 3 the packet is dropped, or
                // parked if it is part of a split message.
                if (packet.SequenceNumber == _retrySequence)
                {
                    _retryCount++;

                    if (_retryCount >= MAX_RETRIES)
                    {
                        // A part of a split message is never dropped. The count resets and the
                        // timer waits 5000 ms without sending; after that, resends start again
                        // from a count of one.
                        if (packet.PacketTotal > 1)
                        {
                            _log.DebugFormat("message number {0}, {1} of {2}, reached max retries, setting timer to retry later", packet.SequenceNumber, packet.PacketNumber, packet.PacketTotal);

                            _retryCount = 0;

                            _timer.SetTimer(this, null, 5000);

                            return;
                        }

                        _log.DebugFormat("message number {0}, reached max retries, not sending it", packet.SequenceNumber);

                        // The failed packet is reported and removed, and the next one is tried at
                        // once.
                        if (OnRetryFail != null)
                        {
                            OnRetryFail(packet);
                        }

                        lock (_messageQueueLock)
                        {
                            _messageQueue.Dequeue();
                        }

                        _retryCount = 0;

                        SendNextMessage();

                        return;
                    }
                }
                else
                {
                    // A new head starts its count at zero, and its later timeouts count as
                    // retries.
                    _retryCount = 0;
                    _retrySequence = packet.SequenceNumber;
                }

                // clients are not thread safe
                lock (_lockObject)
                {
                    // don't want to send something when the client does not exist
                    if (_udpClient != null)
                    {
                        _log.DebugFormat("send message to mcc sequence number {0}, {1} of {2}", packet.SequenceNumber, 
                            packet.PacketNumber, packet.PacketTotal);

                        var mccPacket = packet.ToByteArray;

                        try
                        {
                            // Send errors are only logged; the timer below is still set, so the
                            // packet is resent on timeout.
                            _udpClient.Send(mccPacket, mccPacket.Length, _targetMCC);
                        }
                        catch(Exception ex)
                        {
                            _log.ErrorFormat("Error sending MCC packet - {0}", ex.Message);
                        }
                    }
                }

                // Set even when _udpClient is null, so a stopped communicator keeps retrying until
                // a client exists or the retries run out.
                _timer.SetTimer(this, null, 5000);
            }
            else
            {
                _log.Debug("No More messages in Queue");

                lock (_messageQueueLock)
                {
                    _awaitingAck = false;
                }
            }
        }

        /// <summary>
        /// The timer passes back the cookie given to SetTimer; only this instance's own timeouts
        /// lead to a resend, and only while an ack is still awaited.
        /// </summary>
        private void TimerResponseTimedOut(object cookie, object data)
        {
            if (!cookie.Equals(this))
                return;

            lock (_messageQueueLock)
            {
                if (_awaitingAck)
                {
                    SendNextMessage();
                }
            }
        }

        private void UdpMonitorError(object sender, ErrorArgs args)
        {
            _log.ErrorFormat("error from udpmonitor. {0}", args.Cause.Message);
        }

        /// <summary>
        /// Packets whose unit key doesn't equal Unit are ignored; decode errors are logged and the
        /// datagram is dropped.
        /// </summary>
        private void UdpMonitorReceived(object sender, ReceiveArgs args)
        {
            try
            {
                // create MCCPacket from the received data..
                IMccPacket packet = MccPackets.DecodeMccPacket(args.Data);

                _log.DebugFormat("received packet {0} on channel {1}, seq {2}", 
                    packet.PacketType, 
                    packet.Channel, packet.SequenceNumber);

                var incomingUnitKey = packet.CreateUnitKey();

                // if they dont come from the same unit, dont care about them...
                if(incomingUnitKey.Equals(_unitKey))
                {
                    switch (packet.PacketType)
                    {
                        case MccPacketType.MCC_INTERNODE_ACK:
                            AcknowledgeMessage(packet.SequenceNumber);
                            break;

                        case MccPacketType.MCC_INTERNODE_DATA:
                            ParseMccDataPacket(packet);
                            break;

                        default:
                            _log.InfoFormat("Unknown MCC packet type {0} in response from MCC", packet.PacketType);
                            break;
                    }
                }
            }
            catch (Exception te)
            {
                _log.Error("Error reading MCC packet:", te);
            }
        }

        /// <summary>
        /// Sequence of the last data packet taken from the MCC; -1 matches nothing, so the first
        /// packet is never treated as a duplicate.
        /// </summary>
        private int _lastSequenceNumber;

        /// <summary>
        /// Acks every data packet first, duplicates included, so the MCC stops resending when an
        /// earlier ack was lost. Then it drops a repeat of the last sequence. Otherwise it passes
        /// the payload on whole, after joining parts, or holds it until the last part arrives.
        /// </summary>
        private void ParseMccDataPacket(IMccPacket packet)
        {
            _log.DebugFormat("received MCC packet {2} of {3}, length {0} from MCC for sequence {1}", 
                packet.Payload.Length, packet.SequenceNumber, packet.PacketNumber, packet.PacketTotal);

            SendAcknowledge(packet.SequenceNumber, packet.Channel);

            if(packet.SequenceNumber == 0)
            {
                // sequence zero is an unsplit message... so reset everything
                ResetSplitPackets();
            }

            // Only a direct repeat is caught: sequence 0 never counts as a duplicate, and an id
            // seen earlier but not last is taken again.
            if(packet.SequenceNumber == _lastSequenceNumber && packet.SequenceNumber != 0)
            {
                _log.DebugFormat("duplicate packet, throwing it away");

                return;
            }

            _lastSequenceNumber = packet.SequenceNumber;

            byte[] reformedSplitPacket = null;

            if(packet.PacketTotal == 1)
            {
                // its a single packet send it on.
                reformedSplitPacket = packet.Payload;

                ResetSplitPackets();
            }
            else if (packet is MccLayer)
            {
                // Part 1 always starts a fresh set, discarding any unfinished one.
                if (packet.PacketNumber == 1)
                {
                    ResetSplitPackets();
                }

                _splitPackets.Add(packet as MccLayer);

                // Completion is judged by part number alone: parts 1, 2 and 3 of 3 arriving in
                // order are joined when part 3 comes.
                if (packet.PacketNumber == packet.PacketTotal)
                {
                    // its the last of the set... send it on...
                    try
                    {
                        reformedSplitPacket = MccLayer.ReformMccPacket(_splitPackets.ToArray()).Payload;

                        ResetSplitPackets();
                    }
                    catch (Exception ex)
                    {
                        // On failure the parts stay held and nothing is passed on; the next part 1
                        // or sequence 0 clears them.
                        _log.Error("Unable to refrom a MccLayer Packet", ex);
                    }
                }
            }
            else
            {
                if (packet.PacketNumber == 1)
                {
                    ResetSplitPackets();
                }

                if (_receivedData == null)
                {
                    _receivedData = new MemoryStream();
                }

                // Parts are appended in arrival order, so the joined payload depends on them
                // arriving in order.
                _receivedData.Write(packet.Payload, 0, packet.Payload.Length);

                // if its the last  packet, send it on.
                if(packet.PacketNumber == packet.PacketTotal)
                {
                    reformedSplitPacket = _receivedData.ToArray();
                    ResetSplitPackets();
                }
            }

            // need to send reformedSplitPacket on...
            if(reformedSplitPacket != null && OnDataReceived != null)
            {
                // The channel comes from the packet that completed the message.
                OnDataReceived(reformedSplitPacket, packet.Channel);
            }
        }

        /// <summary>
        /// Clearing the list and nulling the stream makes IsDownloadingSplitPacket false again.
        /// </summary>
        private void ResetSplitPackets()
        {
            _splitPackets.Clear();

            if (_receivedData != null)
            {
                _receivedData.Close();
                _receivedData = null;
            }
        }

        /// <summary>
        /// Builds the ack for the given sequence with this unit's key; it is skipped without error
        /// while the client is stopped.
        /// </summary>
        private void SendAcknowledge(int sequence, int channel)
        {
            byte[] ack = MccPackets.CreateMccAckPacket(channel, _unitKey, sequence).ToByteArray;

            lock (_lockObject)
            {
                // don't want to send something when the client does not exist
                if (_udpClient != null)
                {
                    _log.DebugFormat("Sending ack for sequence {0} on channel {1}", sequence, channel);

                    try
                    {
                        _udpClient.Send(ack, ack.Length, _targetMCC);
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorFormat("Error sending MCC Ack packet - {0}", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Only an ack for the queue head counts; any other sequence is logged and ignored, and the
        /// head is resent when the timer fires.
        /// </summary>
        private void AcknowledgeMessage(int sequence)
        {
            if (_messageQueue.Count == 0)
            {
                _log.ErrorFormat("MCC received ack message for sequence number {0}, no messages in Queue", sequence);

                return; // no message to acknowledge...
            }

            IMccPacket nextPacket = null;

            lock (_messageQueueLock)
            {
                nextPacket = _messageQueue.Peek();
            }

            // On a match, the head is dequeued before OnAckReceived fires. The next head is then
            // sent at once rather than after the timer.
            if (nextPacket.SequenceNumber == sequence)
            {
                _log.DebugFormat("Acknowledge received for message, seq {0}", sequence);

                lock (_messageQueueLock)
                {
                    _messageQueue.Dequeue();
                }

                if (OnAckReceived != null)
                {
                    OnAckReceived(nextPacket);
                }

                // need to send the next packet..
                SendNextMessage();
            }
            else
            {
                _log.ErrorFormat("MCC received ack message for sequence number {0}, expecting {1}", 
                    sequence, nextPacket.SequenceNumber);
            }
        }

        /// <summary>
        /// Builds an old-protocol packet from one raw chunk; the unit id is 0 when no Unit is set.
        /// </summary>
        private IMccPacket CreateMCCPacket(byte messageType, int sequence, int packetNumber, int packetTotal, byte[] data)
        {
            var result = new MelbeMex.Transport.GenericProtocol.OldProtocol.MCCPacket(data, packetNumber, packetTotal, messageType);

            result.iSequenceNumber = sequence;

            result.iUnitId = _unitKey != null ? (uint)_unitKey.UnitId : 0u;

            return result;
        }
    }
}
