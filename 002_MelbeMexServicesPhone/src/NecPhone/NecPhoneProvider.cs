/*
 * Drives a phone module over a packet link taken from the service list as "NEC", turning public
 * calls (dial, answer, hang up, volume, DTMF keys, SMS) into direct packets and turning incoming
 * event packets back into state fields and change events. Initialise or Configure must run before
 * Run, because they create the queues and wait event and set the string fields to empty strings
 * that the status checks later compare against. Run subscribes to the link and starts a status
 * request plus a repeating timer that asks for the IMEI and network name until both are known.
 * Each status packet updates SIM, GPRS, call state, incoming number, signal, SIM slot and volume
 * in a fixed order. Outgoing SMS parts go out one at a time, with the rest queued until a sending
 * report or GPRS activation releases the next; DTMF keys are sent by a worker thread that lives
 * only while a call is active.
 */
namespace MelbeMex.Services.Phone.NecPhone
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Threading;
    using System.Xml;
    using MelbeMex.Sys;
    using MelbeMex.Sys.Config;
    using MelbeMex.Sys.IO;
    using MelbeMex.Sys.IO.Nec;
    using MelbeMex.Sys.Services;
    using log4net;

    /// <summary>
    /// Lifecycle order is Initialise (or Configure), then Run; reconnect and interrupt
    /// notifications from the link then restart or reset state, and Dispose stops only the network
    /// polling timer.
    /// </summary>
    public class NecPhoneProvider : IPhoneProvider, IProvider, IDisposable, IVersion, IRunnable, IConfigurable
    {
        private static ILog _log = LogManager.GetLogger(typeof(NecPhoneProvider));

        private string _name = "NecPhone";

        /// <summary>
        /// The packet link; it stays null until Run fetches it, so the volume setters and call
        /// methods need Run to have happened first.
        /// </summary>
        private INECComs _necComms;

        #region IPhoneProvider Members

        /// <summary>
        /// Current call state, changed locally by StartCall, StopCall, GPRS loss and resets, and
        /// otherwise moved only by the transition table in CheckPhoneState.
        /// </summary>
        private PhoneStateEnum _phoneState;

        public PhoneStateEnum PhoneState
        {
            get { return this._phoneState; }
        }

        /// <summary>
        /// Volume in user steps (0..VolumeSteps), not the raw device value; the setter and
        /// CheckVolume convert between the two.
        /// </summary>
        private int _volume;

        public int VolumeLevel
        {
            get
            {
                return _volume;
            }
            set
            {
                // The step is stored before it is sent, so the getter reports the requested level
                // even before the device confirms it; a later status packet can overwrite it
                // through CheckVolume.
                _volume = value;
                // Non-M7 scale is linear: step 3 becomes raw 21, and step 6 becomes 42 before the
                // clamp below.
                int volumeValue = value * 7;
                // M7 uses a lookup table instead, for example step 3 becomes raw 10 and step 15
                // becomes raw 37.
                if (_isM7)
                {
                    volumeValue = ConvertToM7Volume(value);
                }
                if (volumeValue > CE_VOICE_COMMAND.MAX_VOLUME)
                {
                    volumeValue = CE_VOICE_COMMAND.MAX_VOLUME;
                }

                // A pending resend timer belongs to the previous volume packet; it is cancelled
                // because the packet built below replaces that packet as the one to resend.
                if (_volumeTimer != null)
                {
                    _log.Debug("stop existing timer");
                    _volumeTimer.Dispose();
                    _volumeTimer = null;
                }

                _log.InfoFormat("Sending to NEC SetVolume {0}", _volume);
                NEC_SET_VOLUME necVolume = new NEC_SET_VOLUME();
                necVolume.Volume = volumeValue;
                NECPacket necPacketVolume = new NECPacket(MessageType.Direct, necVolume.ToByte());
                // Kept so an ack can be matched against it and so VolumeTimerDelegate can resend
                // it; CheckVolume clears it once a status packet reports a volume.
                _volumePacket = necPacketVolume;
                _necComms.SendPacket(necPacketVolume, 10);
            }
        }

        private int _signalStrength;

        public int SignalStrength
        {
            get { return this._signalStrength; }
        }

        private bool _gprsActive;

        public bool GprsActive
        {
            get { return this._gprsActive; }
        }

        private string _network;

        public string Network
        {
            get { return this._network; }
        }

        private string _incomingPhoneNumber;

        public string IncomingPhoneNumber
        {
            get { return this._incomingPhoneNumber; }
        }

        private string _simCardNumber;

        public string SimCardNumber
        {
            get { return this._simCardNumber; }
        }

        private string _imeiNumber;

        public string ImeiNumber
        {
            get { return this._imeiNumber; }
        }

        private int _simCardSlot;

        public int SimCardSlot
        {
            get { return this._simCardSlot; }
        }
        public int MaxSignalStrength
        {
            get { return CE_VOICE_COMMAND.MAX_SIGNAL_STRENGTH; }
        }
        public int MinSignalStrength
        {
            get { return CE_VOICE_COMMAND.MIN_SIGNAL_STRENGTH; }
        }
        /// <summary>
        /// Only the SIGNAL_STRENGTH_UNKNOWN value counts as no signal; zero or any other value
        /// counts as having signal.
        /// </summary>
        public bool HasSignal
        {
            get
            {
                if (_signalStrength == CE_VOICE_COMMAND.SIGNAL_STRENGTH_UNKNOWN)
                    return false;
                return true;
            }
        }
        /// <summary>
        /// Matches the conversion tables: ConvertToM7Volume covers steps 0..15, while the non-M7
        /// path multiplies by 7, so step 6 gives raw 42.
        /// </summary>
        public int VolumeSteps
        {
            get
            {
                if (_isM7)
                    return 15;
                return 6;
            }
        }

        #region DTMF
        /// <summary>
        /// Manual-reset event that wakes DtmfThread; it is set by key presses and also by every
        /// path that ends a call, so the thread can recheck the call state and exit.
        /// </summary>
        private ManualResetEvent _dtmfWaitEvent;

        /// <summary>
        /// Pause in milliseconds after each DTMF packet, read from config with a default of 900.
        /// </summary>
        private int _dtmfWaitTime;
        /// <summary>
        /// Keys queued by DtmfKeyPress and drained by DtmfThread; the queue is cleared when that
        /// thread finishes.
        /// </summary>
        private Queue _dtmfQueue;

        /// <summary>
        /// Starts at 100 after ResetDetails, which the setter clamps to the model's maximum raw
        /// value.
        /// </summary>
        private int _dialToneVolume;

        public int DialToneVolumeLevel
        {
            get { return this._dialToneVolume; }
            set
            {
                _dialToneVolume = value;

                // With the default level 100, the non-M7 path gives raw 700 and is clamped to
                // MAX_5080_VOLUME; the M7 table has no entry for 100 and returns 100, which is
                // then clamped to MAX_M7_VOLUME.
                int volumeValue = _dialToneVolume * 7;
                if (_isM7)
                {
                    volumeValue = ConvertToM7DialToneVolume(_dialToneVolume);
                    if (volumeValue > NEC_SET_DIAL_TONE_VOLUME.MAX_M7_VOLUME)
                        volumeValue = NEC_SET_DIAL_TONE_VOLUME.MAX_M7_VOLUME;
                }
                else if (volumeValue > NEC_SET_DIAL_TONE_VOLUME.MAX_5080_VOLUME)
                    volumeValue = NEC_SET_DIAL_TONE_VOLUME.MAX_5080_VOLUME;

                _log.InfoFormat("Sending to NEC SetDialToneVolume {0}", _dialToneVolume);
                NEC_SET_DIAL_TONE_VOLUME necDialTone = new NEC_SET_DIAL_TONE_VOLUME();
                necDialTone.Volume = volumeValue;
                _necComms.SendPacket(new NECPacket(MessageType.Direct, necDialTone.ToByte()), 10);
            }
        }

        /// <summary>
        /// Dials a number and moves the state to DIALING immediately, before the device reports
        /// anything; _dialingNewCall keeps CheckPhoneState from dropping back to INACTIVE until the
        /// device reports the call as outgoing.
        /// </summary>
        public void StartCall(string number)
        {
            // Assigning a property to itself re-sends the current volume and dial tone volume,
            // because both setters always build and send a packet.
            VolumeLevel = VolumeLevel;
            DialToneVolumeLevel = DialToneVolumeLevel;

            _log.InfoFormat("send GsmVoiceDial to NEC for {0}", number);
            NEC_GSM_VOICE_DIAL necVoiceDial = new NEC_GSM_VOICE_DIAL();

            necVoiceDial.PhoneNumber = number;
            NECPacket packet = new NECPacket(MessageType.Direct, necVoiceDial.ToByte());
            _necComms.SendPacket(packet, 10);

            // The flag set here makes the DIALING case in CheckPhoneState stay in DIALING while
            // status packets still lack the outgoing bit; any real state change clears the flag.
            _phoneState = PhoneStateEnum.DIALING;
            _dialingNewCall = true;
            if (this.PhoneStateChanged != null)
                this.PhoneStateChanged(this);
        }


        /// <summary>
        /// Only asks the device to answer; the state moves to ACTIVE later, when a status packet
        /// reports an active voice call.
        /// </summary>
        public void PickUpCall()
        {
            // Re-sends the stored volume before answering; the dial tone volume is not re-sent
            // here.
            VolumeLevel = VolumeLevel;

            _log.Info("send voiceCommand to NEC to pickup incoming call");
            NEC_VOICE_COMMAND necVoiceCommand = new NEC_VOICE_COMMAND();
            necVoiceCommand.SubCommand = VoiceSubCommand.PickedUpCall;
            NECPacket packet = new NECPacket(MessageType.Direct, necVoiceCommand.ToByte());
            _necComms.SendPacket(packet, 10);
        }

        /// <summary>
        /// Ends any call; if a dial is still unconfirmed the state is set to INACTIVE locally,
        /// since no status packet would otherwise move it out of DIALING.
        /// </summary>
        public void StopCall()
        {
            if (_dialingNewCall)
            {
                _dialingNewCall = false;
                _phoneState = PhoneStateEnum.INACTIVE;
                if (null != PhoneStateChanged)
                    PhoneStateChanged(this);
            }
            _log.Info("send voiceCommand to NEC to end call");
            NEC_VOICE_COMMAND necVoiceCommand = new NEC_VOICE_COMMAND();
            necVoiceCommand.SubCommand = VoiceSubCommand.EndCall;
            NECPacket packet = new NECPacket(MessageType.Direct, necVoiceCommand.ToByte());
            _necComms.SendPacket(packet, 10);
            // Wakes DtmfThread so it can see the state change and exit instead of waiting for
            // another key.
            _dtmfWaitEvent.Set();
        }

        /// <summary>
        /// Asks the device for stored SMS messages; any that arrive come back as event packets
        /// handled by ParseSmsMessagePacket.
        /// </summary>
        public void CheckForSms()
        {
            _log.Info("Checking for sms updates");
            NEC_VOICE_COMMAND necVoiceCommand = new NEC_VOICE_COMMAND();
            necVoiceCommand.SubCommand = VoiceSubCommand.RequestSMS;
            NECPacket packet = new NECPacket(MessageType.Direct, necVoiceCommand.ToByte());
            _necComms.SendPacket(packet, 10);
        }

        /// <summary>
        /// Keys are sent only while DtmfThread runs, that is during an ACTIVE call; keys queued
        /// outside a call stay queued until a thread drains them or clears the queue on exit.
        /// </summary>
        public void DtmfKeyPress(char key)
        {
            _dtmfQueue.Enqueue(key);
            _log.InfoFormat("received dtmf key {0}, setting event", key);
            _dtmfWaitEvent.Set();
        }
        #endregion
        #region SMS messaging

        /// <summary>
        /// Packets of SMS parts waiting for the previous part's sending report or for GPRS to
        /// become active.
        /// </summary>
        private Queue _sendMessageQueue;
        /// <summary>
        /// Id of the most recently built SMS part; it increases by one per part and restarts at 0
        /// in ResetDetails.
        /// </summary>
        private int _nextSmsId;

        /// <summary>
        /// True while one SMS packet has been sent and its sending report has not yet arrived; it
        /// keeps at most one part in flight.
        /// </summary>
        private bool _isSendingMessage;

        /// <summary>
        /// Splits the text into parts, gives each part the next id, sends the first part at once
        /// when GPRS is active and nothing is in flight, and queues every other part; messageText
        /// must not be null.
        /// </summary>
        public int SendSmsMessage(string number, string messageText)
        {
            // Escaping swaps characters one for one, so the length used for splitting equals the
            // original length.
            string allText = EscapeMessageText(messageText);
            while (null != allText)
            {
                string messagePart;
                // Parts are SMS_MAX_LENGTH - 1 characters long: if SMS_MAX_LENGTH were 10, a
                // 10-character text would give a 9-character part and a 1-character part. An empty
                // text still produces one empty part.
                if (allText.Length >= NEC_SMS_MESSAGE.SMS_MAX_LENGTH)
                {
                    messagePart = allText.Substring(0, NEC_SMS_MESSAGE.SMS_MAX_LENGTH - 1);
                    allText = allText.Substring(NEC_SMS_MESSAGE.SMS_MAX_LENGTH - 1);
                }
                else
                {
                    messagePart = allText;
                    allText = null;
                }
                NEC_SMS_MESSAGE message = new NEC_SMS_MESSAGE();
                message.Message = messagePart;
                message.PhoneNumber = number;
                _nextSmsId++;
                message.Id = _nextSmsId;
                NECPacket packet = new NECPacket(MessageType.Direct, message.ToByte());
                // Once the first part is sent the flag is true, so later parts of the same text
                // always go to the queue and follow one by one as sending reports arrive.
                if (_gprsActive && _isSendingMessage == false)
                {
                    _isSendingMessage = true;
                    _log.Info("send Sms message to NEC ");
                    _necComms.SendPacket(packet, 10);
                }
                else
                {
                    _sendMessageQueue.Enqueue(packet);
                }
            }
            // Returns the id of the last part only; with a two-part text and a counter at 4, the
            // parts get ids 5 and 6 and the call returns 6.
            return _nextSmsId;
        }

        public void DeleteAllSMS()
        {
            _log.Info("send voiceCommand to NEC to delete all SMS messages");
            NEC_VOICE_COMMAND necVoiceCommand = new NEC_VOICE_COMMAND();
            necVoiceCommand.SubCommand = VoiceSubCommand.RequestDeleteAllSMSMessages;
            NECPacket packet = new NECPacket(MessageType.Direct, necVoiceCommand.ToByte());
            _necComms.SendPacket(packet, 10);
        }
        #endregion

        public event PhoneEvent PhoneStateChanged;
        public event PhoneEvent VolumeChanged;
        public event PhoneEvent SignalStrengthChanged;
        public event PhoneEvent GprsActiveChanged;
        public event PhoneEvent NetworkChanged;
        public event PhoneEvent IncomingPhoneNumberChanged;
        public event PhoneEvent SimCardNumberUpdated;
        public event NewSmsEvent NewSmsMessage;
        public event SmsSendingReportEvent SmsSendingReport;
        public event PhoneEvent ImeiNumberUpdated;
        public event PhoneEvent SimCardSlotUpdated;
        public event PhoneEvent SignalConnectionChanged;
        #endregion

        #region IProvider Members

        public string Name
        {
            get { return _name; }
        }

        public string Description
        {
            get { return "Phone Provider using the NecComms"; }
        }

        /// <summary>
        /// Stores the provider name, DTMF delay and model flag from config, then builds fresh
        /// queues and state through ResetDetails.
        /// </summary>
        public void Initialise(string name, IConfigSection configSection)
        {
            _name = name;
            _dtmfWaitTime = configSection["DtmfWaitTime", 900];
            _isM7 = configSection["IsM7", false];
            ResetDetails();
        }

        /// <summary>
        /// Recreates the queues and wait event and restores default counters and volumes, then
        /// clears the reported phone data; anything still queued is dropped.
        /// </summary>
        private void ResetDetails()
        {
            _dtmfQueue = new Queue();
            _dtmfWaitEvent = new ManualResetEvent(false);

            _sendMessageQueue = new Queue();
            _nextSmsId = 0;
            _isSendingMessage = false;

            _volume = 0;
            _dialToneVolume = 100;
            ResetData();
        }

        /// <summary>
        /// Clears every reported value and raises each change event only for a value that actually
        /// changed, so listeners see one event per real change.
        /// </summary>
        private void ResetData()
        {
            if (_phoneState != PhoneStateEnum.INACTIVE)
            {
                _phoneState = PhoneStateEnum.INACTIVE;
                if (null != PhoneStateChanged)
                    PhoneStateChanged(this);
            }
            if (_gprsActive)
            {
                _gprsActive = false;
                if (null != GprsActiveChanged)
                    GprsActiveChanged(this);
            }
            if (0 != _signalStrength)
            {
                _signalStrength = 0;
                if (null != SignalStrengthChanged)
                    SignalStrengthChanged(this);
                if (null != SignalConnectionChanged)
                    SignalConnectionChanged(this);
            }
            // string.Empty.Equals(null) is false, so a null field is also set to the empty string
            // here; the later Equals calls on these fields rely on them being non-null.
            if (!string.Empty.Equals(_network))
            {
                _network = string.Empty;
                if (null != NetworkChanged)
                    NetworkChanged(this);
            }
            if (!string.Empty.Equals(_imeiNumber))
            {
                _imeiNumber = string.Empty;
                if (null != ImeiNumberUpdated)
                    ImeiNumberUpdated(this);
            }
            if (!string.Empty.Equals(_incomingPhoneNumber))
            {
                _incomingPhoneNumber = string.Empty;
                if (null != IncomingPhoneNumberChanged)
                    IncomingPhoneNumberChanged(this);
            }
            if (!string.Empty.Equals(_simCardNumber))
            {
                _simCardNumber = string.Empty;
                if (null != SimCardNumberUpdated)
                    SimCardNumberUpdated(this);
            }
            if (0 != _simCardSlot)
            {
                _simCardSlot = 0;
                if (null != SimCardSlotUpdated)
                    SimCardSlotUpdated(this);
            }
        }

        /// <summary>
        /// Config arguments are ignored; it only rebuilds the internal state, the same as the end
        /// of Initialise.
        /// </summary>
        public void Configure(
            object context,
            Config config, string path, XmlNode configNode)
        {
            ResetDetails();
        }

        /// <summary>
        /// Only the network polling timer is released; link subscriptions, the volume timer and the
        /// wait event are left as they are.
        /// </summary>
        public void Dispose()
        {
            if (null != _networkTimer)
            {
                _networkTimer.Dispose();
                _networkTimer = null;
            }
        }

        #region IProvider Members


        public string VersionNumber
        {
            // Built from the assembly version, for example version 2.5.x.x gives "2.5".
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
            // Taken from the file system creation time of the assembly's manifest module file, not
            // from any version data.
            get { return new System.IO.FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime; }
        }

        #endregion
        #endregion

        #region NEC Specific

        /// <summary>
        /// Polling timer from StartConnection; NetworkTimerDelegate disposes it once both the IMEI
        /// and network name are known.
        /// </summary>
        private Timer _networkTimer;

        /// <summary>
        /// Looks up the link by the service name "NEC"; the cast leaves null if that service is
        /// missing or of another type, and the subscriptions below then fail.
        /// </summary>
        public void Run()
        {
            _necComms = ServicesList.Instance["NEC"] as INECComs;
            _necComms.PacketReceived += NecCommsPacketReceived;
            _necComms.AckPacketReceived += NecCommsAckPacketReceived;
            _necComms.OnCommsInterrupted += NecComms_OnCommsInterrupted;
            _necComms.OnCommsReconnected += NecComms_OnCommsReconnected;
            // When the link is already interrupted the connection is started later by the
            // reconnect handler.
            if (false == _necComms.IsCommsInterrupted)
                StartConnection();
        }

        /// <summary>
        /// After a reconnect the status request and polling restart, and the stored volume and dial
        /// tone volume are sent again.
        /// </summary>
        void NecComms_OnCommsReconnected()
        {
            StartConnection();
            this.VolumeLevel = _volume;
            this.DialToneVolumeLevel = _dialToneVolume;
        }

        /// <summary>
        /// Forgets all reported data and stops polling; the next reconnect starts both again.
        /// </summary>
        void NecComms_OnCommsInterrupted()
        {
            ResetData();
            if (null != _networkTimer)
            {
                _networkTimer.Dispose();
                _networkTimer = null;
            }
        }

        /// <summary>
        /// The status request brings the first status packet, and the timer with due time 0 fires
        /// at once and then every 10 seconds to request missing IMEI and network name.
        /// </summary>
        private void StartConnection()
        {
            _log.Info("send request status message");
            NEC_VOICE_COMMAND necVoiceCommand = new NEC_VOICE_COMMAND();
            necVoiceCommand.SubCommand = VoiceSubCommand.Status;
            NECPacket packet = new NECPacket(MessageType.Direct, necVoiceCommand.ToByte());
            _necComms.SendPacket(packet, 10);
            _networkTimer = new Timer(NetworkTimerDelegate, null, 0, 10000);
        }

        /// <summary>
        /// Starts a 2.1-second resend timer when an ack matches the last volume packet's message
        /// type, has 47 as its first payload byte and differs from that packet in the second byte;
        /// other acks are left unhandled.
        /// </summary>
        private void NecCommsAckPacketReceived(NECPacket necPacket, ref bool handled)
        {
            _log.Debug("ack received");
            if (null != _volumePacket && null != necPacket &&
                _volumePacket.MessageType == necPacket.MessageType &&
                null != necPacket.Payload && null != _volumePacket.Payload &&
                (necPacket.Payload.Length > 1 &&
                necPacket.Payload[0] == 47 && necPacket.Payload[1] != _volumePacket.Payload[1]))
            {
                if (_volumeTimer != null)
                {
                    _log.Debug("stop existing timer");
                    _volumeTimer.Dispose();
                    _volumeTimer = null;
                }

                _log.Debug("Volume changed packed ack received, start timer");
                // One-shot timer: if no status packet clears _volumePacket within 2100 ms,
                // VolumeTimerDelegate sends the packet again.
                _volumeTimer = new Timer(VolumeTimerDelegate, null, 2100, Timeout.Infinite);
                handled = true;
            }
        }

        /// <summary>
        /// Only Event packets are examined, and the first payload byte picks the parser; handled is
        /// set only for the five known types, so other packets are left for other subscribers.
        /// </summary>
        private void NecCommsPacketReceived(NECPacket necPacket, ref bool handled)
        {
            if (MessageType.Event == necPacket.MessageType)
            {
                switch ((CEPhoneMessageType)necPacket.Payload[0])
                {
                    case CEPhoneMessageType.CE_NETWORK_NAME_UPDATE:
                        ParseNetworkNamePacket(necPacket);
                        handled = true;
                        break;
                    case CEPhoneMessageType.CE_SMS_MESSAGE:
                        ParseSmsMessagePacket(necPacket);
                        handled = true;
                        break;
                    case CEPhoneMessageType.CE_SMS_SENDING_REPORT:
                        ParseSmsSendingReportPacket(necPacket);
                        handled = true;
                        break;
                    case CEPhoneMessageType.CE_VOICE_COMMAND:
                        ParseVoiceCommandPacket(necPacket);
                        handled = true;
                        break;
                    case CEPhoneMessageType.CE_RECEIVE_IMEI:
                        ParseImeiNumberPacket(necPacket);
                        handled = true;
                        break;
                }
            }
        }

        private void ParseNetworkNamePacket(NECPacket necPacket)
        {
            CE_MOBILE_NETWORK_NAME network = new CE_MOBILE_NETWORK_NAME();
            network.Parse(necPacket.Payload);
            _log.DebugFormat("Received network name {0}", network.NetworkName);
            _network = network.NetworkName;
            if (null != NetworkChanged)
                NetworkChanged(this);
        }

        /// <summary>
        /// Passes sender, text, timestamp and combined-message flag straight to listeners; nothing
        /// is stored.
        /// </summary>
        private void ParseSmsMessagePacket(NECPacket necPacket)
        {
            CE_SMS_MESSAGE message = new CE_SMS_MESSAGE();
            message.Parse(necPacket.Payload);
            _log.InfoFormat("received SMS from {0} : {1}", message.PhoneNumber, message.Message);

            if (null != NewSmsMessage)
                NewSmsMessage(message.PhoneNumber, message.Message, message.MessageDateTime, message.IsCombinedMessage);

        }

        /// <summary>
        /// Reports the result for one part id, then either sends the next queued part, keeping the
        /// in-flight flag true, or clears the flag so the next SendSmsMessage can send at once.
        /// </summary>
        private void ParseSmsSendingReportPacket(NECPacket necPacket)
        {
            CE_SMS_SENDING_REPORT packet = new CE_SMS_SENDING_REPORT();
            packet.Parse(necPacket.Payload);
            _log.InfoFormat("received Sms SendingReport {0}, sent {1}", packet.Id, packet.Sent);
            if (null != this.SmsSendingReport)
                this.SmsSendingReport(packet.Sent, packet.Id);
            // With GPRS inactive the queue is kept and the flag cleared; CheckGprsActive sends the
            // first queued part when GPRS comes back.
            if (_gprsActive && _sendMessageQueue.Count > 0)
            {
                _log.Info("received report for last sms, sending 1st queued message");
                NECPacket message = (NECPacket)_sendMessageQueue.Dequeue();
                _necComms.SendPacket(message, 10);
            }
            else
            {
                _isSendingMessage = false;
            }
        }

        /// <summary>
        /// A Status sub-command refreshes all reported state; a RequestSMS sub-command from the
        /// device is answered with a RequestSMS command to fetch the new message.
        /// </summary>
        private void ParseVoiceCommandPacket(NECPacket necPacket)
        {
            CE_VOICE_COMMAND packet = new CE_VOICE_COMMAND();
            packet.Parse(necPacket.Payload);
            _log.InfoFormat("received {0}", packet.ToString());

            if (VoiceSubCommand.Status == packet.SubCommand)
            {
                // Order matters: GPRS is checked before the call state so a lost connection forces
                // INACTIVE first; the call state is set before the incoming number, which depends
                // on it; and GPRS is known before signal strength, which is zeroed without GPRS.
                CheckSimCardNumber(packet);
                CheckGprsActive(packet);
                CheckPhoneState(packet);
                CheckIncomingNumber(packet);
                CheckSignalStrength(packet);
                CheckSimCardSlot(packet);
                CheckVolume(packet);
            }
            else if (VoiceSubCommand.RequestSMS == packet.SubCommand)
            {
                _log.Info("NEC says a new sms has arrived, request it");
                NEC_VOICE_COMMAND necVoiceCommand = new NEC_VOICE_COMMAND();
                necVoiceCommand.SubCommand = VoiceSubCommand.RequestSMS;
                NECPacket message = new NECPacket(MessageType.Direct, necVoiceCommand.ToByte());
                _necComms.SendPacket(message, 10);
            }
        }

        private void ParseImeiNumberPacket(NECPacket necPacket)
        {
            CE_RECEIVE_IMEI packet = new CE_RECEIVE_IMEI();
            packet.Parse(necPacket.Payload);
            _log.InfoFormat("received IMEI number {0}", packet.ImeiNumber);
            _imeiNumber = packet.ImeiNumber;
            if (null != ImeiNumberUpdated)
                ImeiNumberUpdated(this);
        }

        /// <summary>
        /// Depends on _simCardNumber being non-null, which ResetData ensures before any status
        /// packet arrives.
        /// </summary>
        private void CheckSimCardNumber(CE_VOICE_COMMAND payload)
        {
            if (!_simCardNumber.Equals(payload.SimCardNumber))
            {
                _simCardNumber = payload.SimCardNumber;
                if (null != SimCardNumberUpdated)
                    SimCardNumberUpdated(this);
            }
        }

        /// <summary>
        /// On any GPRS change it raises the event, ends a running call when GPRS is lost, and on
        /// activation sends the first queued SMS part if none is in flight.
        /// </summary>
        private void CheckGprsActive(CE_VOICE_COMMAND payload)
        {
            if (_gprsActive != payload.GprsActive)
            {
                _gprsActive = payload.GprsActive;
                if (null != GprsActiveChanged)
                    GprsActiveChanged(this);

                // if there is a call in progress when gprs disconnects (out of coverage area)
                // then stop the call.
                if (PhoneStateEnum.INACTIVE != _phoneState && false == _gprsActive)
                {
                    _phoneState = PhoneStateEnum.INACTIVE;
                    _log.DebugFormat("gprs now false, stop call PhoneState = {0}", _phoneState);
                    if (null != PhoneStateChanged)
                        PhoneStateChanged(this);
                    // Wakes DtmfThread, which then sees the INACTIVE state and exits.
                    _dtmfWaitEvent.Set();
                }

                // Only the first queued part is sent here; the rest follow as sending reports
                // arrive.
                if (_gprsActive && _isSendingMessage == false && _sendMessageQueue.Count > 0)
                {
                    _log.Info("gprs now active, sending 1st queued message");
                    NECPacket message = (NECPacket)_sendMessageQueue.Dequeue();
                    _necComms.SendPacket(message, 10);
                    _isSendingMessage = true;
                }
            }
        }

        /// <summary>
        /// Computes the next state from the current state and the status bits. From INACTIVE, an
        /// active voice call wins over incoming, so a packet with both gives ACTIVE. From the
        /// ringing states, an active call gives ACTIVE and losing the ringing direction gives
        /// INACTIVE; from ACTIVE only losing the active bit gives INACTIVE.
        /// </summary>
        private void CheckPhoneState(CE_VOICE_COMMAND payload)
        {
            PhoneStateEnum currentState = _phoneState;
            switch (_phoneState)
            {
                case PhoneStateEnum.INACTIVE:
                    if (payload.Incoming)
                        currentState = PhoneStateEnum.RINGING_INCOMING;
                    if (payload.VoiceCallActive)
                        currentState = PhoneStateEnum.ACTIVE;
                    break;
                // A status without the outgoing bit keeps DIALING while _dialingNewCall is true,
                // so the packet that arrives before the device has started dialing does not cancel
                // the call.
                case PhoneStateEnum.DIALING:
                    if (payload.Outgoing)
                        currentState = PhoneStateEnum.RINGING_OUTGOING;
                    else if (!_dialingNewCall)
                        currentState = PhoneStateEnum.INACTIVE;
                    break;
                case PhoneStateEnum.RINGING_INCOMING:
                    if (payload.VoiceCallActive)
                        currentState = PhoneStateEnum.ACTIVE;
                    else if (!payload.Incoming)
                        currentState = PhoneStateEnum.INACTIVE;
                    break;
                case PhoneStateEnum.RINGING_OUTGOING:
                    if (payload.VoiceCallActive)
                        currentState = PhoneStateEnum.ACTIVE;
                    else if (!payload.Outgoing)
                        currentState = PhoneStateEnum.INACTIVE;
                    break;
                case PhoneStateEnum.ACTIVE:
                    if (false == payload.VoiceCallActive)
                        currentState = PhoneStateEnum.INACTIVE;
                    break;
            }
            // Events and side effects happen only when the state really changes; repeated status
            // packets with the same bits do nothing here.
            if (currentState != _phoneState)
            {
                _phoneState = currentState;
                // Any transition ends the unconfirmed-dial phase started by StartCall.
                _dialingNewCall = false;
                _log.DebugFormat("setting PhoneState to {0}", _phoneState);
                if (null != PhoneStateChanged)
                    PhoneStateChanged(this);
                // Each move into ACTIVE starts a new DTMF thread; each move into INACTIVE sets the
                // event so a running thread can exit.
                if (PhoneStateEnum.ACTIVE == _phoneState)
                    new Thread(DtmfThread).Start();
                else if (PhoneStateEnum.INACTIVE == _phoneState)
                    _dtmfWaitEvent.Set();
            }
        }

        /// <summary>
        /// Without GPRS the stored strength is forced to 0, so a nonzero device reading is ignored;
        /// SignalConnectionChanged is raised only when HasSignal flips, while SignalStrengthChanged
        /// is raised on every update.
        /// </summary>
        private void CheckSignalStrength(CE_VOICE_COMMAND payload)
        {
            if (_signalStrength != payload.SignalStrength || (false == _gprsActive && 0 != _signalStrength))
            {
                bool hasSignal = HasSignal;
                // HasSignal is read before and after this assignment to detect the flip.
                _signalStrength = _gprsActive ? payload.SignalStrength : 0;
                if (hasSignal != HasSignal && null != SignalConnectionChanged)
                    SignalConnectionChanged(this);
                if (null != SignalStrengthChanged)
                    SignalStrengthChanged(this);
            }
        }

        /// <summary>
        /// Converts the raw device volume back into steps and raises VolumeChanged only when the
        /// step differs from the stored one.
        /// </summary>
        private void CheckVolume(CE_VOICE_COMMAND payload)
        {
            _log.DebugFormat("CheckVolume(CE_VOICE_COMMAND payload) raw volume: {0}", payload.Volume);
            // Any status packet ends the pending volume resend, since the resend timer only acts
            // while this field is non-null.
            _volumePacket = null;
            int nextValue = 0;

            if (_isM7)
            {
                nextValue = ConvertFromM7Volume(payload.Volume);
            }
            else
            {
                // Non-M7 rounds to the nearest step: raw 20 gives 20 / 7 = 2.857, plus 0.5 is
                // 3.357, which truncates to step 3.
                float floatVal = (float)payload.Volume / 7;
                nextValue = (int)(floatVal + 0.5);
            }

            if (_volume != nextValue)
            {
                _log.DebugFormat("Setting new volume: {0}", nextValue);
                _volume = nextValue;
                if (null != VolumeChanged)
                    VolumeChanged(this);
            }
        }

        /// <summary>
        /// The number is tracked only while ringing in; once INACTIVE it is cleared without raising
        /// IncomingPhoneNumberChanged.
        /// </summary>
        private void CheckIncomingNumber(CE_VOICE_COMMAND payload)
        {
            if (PhoneStateEnum.RINGING_INCOMING == _phoneState)
            {
                if (!_incomingPhoneNumber.Equals(payload.PhoneNumber))
                {
                    _incomingPhoneNumber = payload.PhoneNumber;
                    if (null != IncomingPhoneNumberChanged)
                        IncomingPhoneNumberChanged(this);
                }
            }
            else if (PhoneStateEnum.INACTIVE == _phoneState && _incomingPhoneNumber.Length > 0)
                _incomingPhoneNumber = string.Empty;
        }

        private void CheckSimCardSlot(CE_VOICE_COMMAND payload)
        {
            if (_simCardSlot != payload.SimCardSlot)
            {
                _simCardSlot = payload.SimCardSlot;
                if (null != SimCardSlotUpdated)
                    SimCardSlotUpdated(this);
            }
        }

        /// <summary>
        /// Runs for one active call: it waits for the event, sends every queued key with a pause
        /// after each, resets the event and repeats until the state leaves ACTIVE.
        /// </summary>
        private void DtmfThread()
        {
            while (PhoneStateEnum.ACTIVE == _phoneState)
            {
                _log.Info("DtmfThread: wait for dtmf key");
                // Blocks until a key press or a call-ending path sets the event; the loop
                // condition is checked only after the wait returns.
                _dtmfWaitEvent.WaitOne();
                _log.Info("DtmfThread: wait returned");
                while (_dtmfQueue.Count > 0)
                {
                    char dtmfChar = (char)_dtmfQueue.Dequeue();
                    _log.InfoFormat("send DTMF message to NEC for {0}", dtmfChar);
                    NEC_VOICE_COMMAND necVoiceCommand = new NEC_VOICE_COMMAND();
                    necVoiceCommand.SubCommand = VoiceSubCommand.DTMF;
                    necVoiceCommand.DtmfValue = dtmfChar;
                    NECPacket packet = new NECPacket(MessageType.Direct, necVoiceCommand.ToByte());
                    _necComms.SendPacket(packet, 10);
                    // Pauses _dtmfWaitTime ms after each key, so three queued keys with the
                    // default 900 take about 2.7 seconds to send.
                    Thread.Sleep(_dtmfWaitTime);
                }
                _log.Info("DtmfThread: reset");
                // Reset after draining so the next WaitOne blocks again until a new key or call
                // end.
                _dtmfWaitEvent.Reset();
            }
            _log.Info("DtmfThread: clear and finish");
            // Keys left over when the call ends are dropped rather than carried into the next
            // call.
            _dtmfQueue.Clear();
        }

        /// <summary>
        /// Replaces each of the eight listed characters with a space, keeping the text length
        /// unchanged.
        /// </summary>
        private string EscapeMessageText(string text)
        {
            text = text.Replace('[', ' ');
            text = text.Replace('\\', ' ');
            text = text.Replace(']', ' ');
            text = text.Replace('^', ' ');
            text = text.Replace('{', ' ');
            text = text.Replace('|', ' ');
            text = text.Replace('}', ' ');
            text = text.Replace('~', ' ');
            return text;
        }

        /// <summary>
        /// Requests only what is still missing on each tick; once both the IMEI and network name
        /// are filled in, a tick that sends nothing disposes the timer, so polling stops.
        /// </summary>
        private void NetworkTimerDelegate(object obj)
        {
            bool anyCheck = false;
            NECPacket packet = null;
            if (string.IsNullOrEmpty(_imeiNumber))
            {
                _log.Info("send request IMEI number");
                NEC_REQUEST_IMEI requestImeiNumber = new NEC_REQUEST_IMEI();
                packet = new NECPacket(MessageType.Direct, requestImeiNumber.ToByte());
                _necComms.SendPacket(packet, 10);
                anyCheck = true;
            }

            if (string.IsNullOrEmpty(_network))
            {
                _log.Info("send request network message");
                NEC_VOICE_COMMAND necVoiceCommand = new NEC_VOICE_COMMAND();
                necVoiceCommand.SubCommand = VoiceSubCommand.RequestNetworkName;
                packet = new NECPacket(MessageType.Direct, necVoiceCommand.ToByte());
                _necComms.SendPacket(packet, 10);
                anyCheck = true;
            }

            if (!anyCheck && null != _networkTimer)
            {
                _networkTimer.Dispose();
                _networkTimer = null;
            }
        }


        /// <summary>
        /// Last volume packet sent, kept for ack matching and resending; null once a status packet
        /// has reported a volume.
        /// </summary>
        private NECPacket _volumePacket;
        private Timer _volumeTimer;
        private bool _dialingNewCall;
        /// <summary>
        /// Chooses the M7 volume and dial tone tables and step count instead of the linear x7
        /// scale; set from config in Initialise.
        /// </summary>
        private bool _isM7;

        /// <summary>
        /// Resends the last volume packet if no status packet has cleared it, then disposes itself;
        /// exceptions are logged so they do not escape the timer thread.
        /// </summary>
        private void VolumeTimerDelegate(object obj)
        {
            try
            {
                NECPacket necPacket = _volumePacket;
                if (necPacket != null)
                {
                    _log.Debug("Volume timer, no volume changed received, resend volume packet");
                    _necComms.SendPacket(necPacket, 10);
                }
                _volumeTimer.Dispose();
                _volumeTimer = null;
            }
            catch (System.Exception ex)
            {
                _log.Error("VolumeTimerDelegate: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Maps volume steps 0..15 to raw device values; the table rises quickly at first and more
        /// slowly later, for example step 7 gives 24 and step 8 gives 26.
        /// </summary>
        private int ConvertToM7Volume(int value)
        {
            switch (value)
            {
                case 0:
                    return 0;
                case 1:
                    return 3;
                case 2:
                    return 7;
                case 3:
                    return 10;
                case 4:
                    return 14;
                case 5:
                    return 17;
                case 6:
                    return 21;
                case 7:
                    return 24;
                case 8:
                    return 26;
                case 9:
                    return 28;
                case 10:
                    return 30;
                case 11:
                    return 32;
                case 12:
                    return 34;
                case 13:
                    return 35;
                case 14:
                    return 36;
                case 15:
                    return 37;
            }

            // Any step outside 0..15 gives raw 28, which ConvertFromM7Volume turns back into step
            // 9.
            return 28;
        }

        /// <summary>
        /// Exact inverse of ConvertToM7Volume for the sixteen listed raw values.
        /// </summary>
        private int ConvertFromM7Volume(int volume)
        {
            switch (volume)
            {
                case 0:
                    return 0;
                case 3:
                    return 1;
                case 7:
                    return 2;
                case 10:
                    return 3;
                case 14:
                    return 4;
                case 17:
                    return 5;
                case 21:
                    return 6;
                case 24:
                    return 7;
                case 26:
                    return 8;
                case 28:
                    return 9;
                case 30:
                    return 10;
                case 32:
                    return 11;
                case 34:
                    return 12;
                case 35:
                    return 13;
                case 36:
                    return 14;
                case 37:
                    return 15;
            }

            // A raw value not in the table, such as 20, is reported as step 9.
            return 9;
        }

        /// <summary>
        /// Maps dial tone levels 0..19 to raw values 0..100, for example level 5 gives 48 and level
        /// 10 gives 76.
        /// </summary>
        private int ConvertToM7DialToneVolume(int value)
        {
            switch (value)
            {
                case 0:
                    return 0;
                case 1:
                    return 10;
                case 2:
                    return 20;
                case 3:
                    return 30;
                case 4:
                    return 40;
                case 5:
                    return 48;
                case 6:
                    return 54;
                case 7:
                    return 60;
                case 8:
                    return 66;
                case 9:
                    return 72;
                case 10:
                    return 76;
                case 11:
                    return 81;
                case 12:
                    return 84;
                case 13:
                    return 87;
                case 14:
                    return 90;
                case 15:
                    return 92;
                case 16:
                    return 94;
                case 17:
                    return 96;
                case 18:
                    return 98;
                case 19:
                // Level 19 and any value not listed, including the default 100 and negative
                // numbers, give 100.
                default:
                    return 100;
            }
        }
        #endregion
    }
}
