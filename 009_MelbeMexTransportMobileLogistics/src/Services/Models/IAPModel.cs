/*
 * Keeps a vehicle's intelligent access scheme data per profile in the local database and exchanges
 * it with the unit behind the NEC comms service: the driver's mass and comment declarations, the
 * valid vehicle categories with their axle masks, and the comment codes. Each declaration is
 * stored first and then queued, so only one is in flight at a time. An acknowledgement that echoes
 * the packet's whole-second UTC time marks the matching declaration submitted and releases the
 * next one. A transmit-failure event wakes a worker thread that resends the queue head. Initialise
 * must run before Run, which starts the worker, the timers and a profile-change hook; each profile
 * change reloads everything. Every 20 minutes a two-step request pair refreshes the lists when a
 * newer spec version is offered, and ignition-on or an overdue declaration raises a prompt alert.
 */
#define DEBUG
#define TRACE
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Nec;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.IAP;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using IEvent=MelbeMex.Sys.IEvent;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{

    /// <summary>
    /// Intelligent Access Program Model
    /// 
    /// https://www.nhvr.gov.au/road-access/access-schemes-and-management/intelligent-access-programs
    /// 
    /// </summary>
    public class IAPModel : BaseModel, IIAPModel, IRunnable
    {
        #region Constants

        public const string IAP_MODEL_ID = "IAP";
        /// <summary>
        /// Cookies for the shared Timer; Timer_ResponseTimedOut compares them with Equals to tell
        /// the list-refresh timer from the declaration-prompt timer.
        /// </summary>
        private readonly string TIMER_SDLIST_REFRESH = "IAPSDListRefresh";
        private readonly string TIMER_DECLARATION = "IAPDeclaration";

        #endregion

        #region Private Data

        /// <summary>
        /// Holds the category reply between the two update steps. process_CE_IAP_SD_COMMENT_UPDATE
        /// applies a comment reply only while this is set, and CheckForSDListUpdates clears it at
        /// the start of each round.
        /// </summary>
        private CE_IAP_SD_CATEGORY_UPDATE _sdCategoryUpdatePacket;
        private CE_IAP_SD_COMMENT_UPDATE _sdCommentUpdatePacket;
        /// <summary>
        /// Lists the UI reads through VehicleCategories and CommentCodes. The Load methods rebuild
        /// them from the database, and a complete update pair replaces them wholesale.
        /// </summary>
        private CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxlesCollection _vehicleCategories;
        private CE_IAP_SD_COMMENT_UPDATE.CommentCodeCollection _commentCodes;
        private int _daysOfHistory;
        /// <summary>
        /// Declaration prompt interval in milliseconds, converted from the minutes setting; the
        /// default of 60 gives 60 × 1000 × 60 = 3,600,000.
        /// </summary>
        private int _promptTimeSpanMillisecods = 0;
        private int _sdListRefreshIntervalMilliseconds;
        /// <summary>
        /// UTC whole-second time of the newest mass declaration; comment declarations never move
        /// it. It stays at the default DateTime value when none exists, so the first prompt check
        /// fires.
        /// </summary>
        private DateTime _lastDeclarationTimeStamp;
        private bool _isOBM;
        /// <summary>
        /// Current spec version row for the profile; its number is stamped into declaration and
        /// list-request packets through IAPSpecVersion.
        /// </summary>
        private IAPVersion _IAPVersion;
        private IConfigSection _config;
        /// <summary>
        /// Declarations of both kinds for the profile, kept newest first. Acknowledgements are
        /// matched against this list, not the database.
        /// </summary>
        private List<Declaration> _declarations;

        /// <summary>
        /// Event created in Run and attached to each queued packet; a signal wakes
        /// FailedPacketThread to resend the queue head.
        /// </summary>
        private IResetEvent _sendPacketFailEvent;
        /// <summary>
        /// The head is the declaration packet in transit. It stays queued until its acknowledgement
        /// arrives, so it can be resent. Access is guarded by locking on the queue itself.
        /// </summary>
        private Queue<NECPacket> _messageQueue;
        /// <summary>
        /// Set by Dispose to stop FailedPacketThread from resending.
        /// </summary>
        private bool _disposing = false;

        protected static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(IAPModel));
        /// <summary>
        /// The level flags are read once when the type is initialised, so later logging
        /// reconfiguration is not reflected in them.
        /// </summary>
        protected static readonly bool _logIsDebugEnabled = _log.IsDebugEnabled;
        protected static readonly bool _logIsErrorEnabled = _log.IsErrorEnabled;
        protected static readonly bool _logIsFatalEnabled = _log.IsFatalEnabled;
        protected static readonly bool _logIsInfoEnabled = _log.IsInfoEnabled;
        protected static readonly bool _logIsWarnEnabled = _log.IsWarnEnabled;

        #endregion

        #region Public Events

        public event IAPEvent IgnitionStateChanged;


        public event IAPDeclarationEvent DeclarationAcknowledged;
        public event IAPCommentEvent CommentAcknowledged;
        /// <summary>
        /// Raised only after both the category list and the comment list of a newer version have
        /// been applied and saved.
        /// </summary>
        public event IAPEvent SDListUpdate;
        public event IAPTotalCombinedMassReceivedEvent IAPTotalCombinedMassReceived;
        public event IAPOBMStatusReceivedEvent IAPOBMStatusReceived;

        /// <summary>
        /// Raised after an acknowledgement marks a declaration submitted.
        /// </summary>
        public event IAPEvent DeclarationListChanged;

        /// <summary>
        /// Raised by SaveVersion on every save, including the default version created on first
        /// load.
        /// </summary>
        public event IAPEvent IAPVersionChanged;

        #endregion

        #region Constructor


        public IAPModel() : base()
        {

        }

        /// <summary>
        /// The flag is set before the base cleanup, so a failure signal that arrives during or
        /// after disposal is not turned into a resend.
        /// </summary>
        public override void Dispose()
        {
            _disposing = true;
            base.Dispose();
        }

        /// <summary>
        /// Must precede Run, because the profile load that Run triggers uses the declaration list
        /// and send queue created here. Handlers attach only when a NEC comms service is
        /// registered; without it nothing is received or acknowledged.
        /// </summary>
        public override void Initialise(string name, IConfigSection configSection)
        {
            base.Initialise(name, configSection);

            _config = configSection;

            _log.DebugFormat("Initializing IAPModel");

            // A non-numeric setting makes int.Parse throw out of Initialise.
            _daysOfHistory = int.Parse(_config["DaysOfHistory", "7"]);
            _promptTimeSpanMillisecods = int.Parse(_config["PromptTimeSpanMinutes", "60"]) * 1000 * 60;
            // The list refresh runs every 1000 × 60 × 20 = 1,200,000 ms (twenty minutes) and is
            // not read from configuration.
            _sdListRefreshIntervalMilliseconds = 1000 * 60 * 20;

            INECComs necComms = ServicesList.Instance["NEC"] as INECComs;
            if (necComms != null)
            {
                necComms.PacketReceived += NecCommsPacketReceived;
                necComms.AckPacketReceived += NecCommsPacketAcked;
            }

            _declarations = new List<Declaration>();
            _messageQueue = new Queue<NECPacket>();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns the live list itself, so callers see inserts, reloads and state changes as they
        /// happen.
        /// </summary>
        public List<Declaration> Declarations { get { return _declarations; } }

        public CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxlesCollection VehicleCategories { get { return _vehicleCategories; } }

        public CE_IAP_SD_COMMENT_UPDATE.CommentCodeCollection CommentCodes { get { return _commentCodes; } }

        public int DaysOfHistory { get { return _daysOfHistory; } }

        /// <summary>
        /// Empty until LoadVersion has run. Outgoing declarations and update requests carry this
        /// string as their spec version.
        /// </summary>
        public string IAPSpecVersion
        {
            get
            {
                if (_IAPVersion != null)
                    return _IAPVersion.IAPVersionNumber;

                return string.Empty;
            }
        }

        public bool IsOBM { get { return _isOBM; } }


        #endregion


        #region Public Methods

        /// <summary>
        /// Stores the declaration before queuing it, so the in-memory entry already exists when an
        /// acknowledgement is matched against it. Only this path and LoadDeclarations move the
        /// 24-hour prompt clock.
        /// </summary>
        public void SendDeclarationMass(ushort vehicleCategoryCode, string vehicleCategoryDescription, int axleCount, string tcm)
        {

            DateTime utcNow = DateTime.UtcNow;

            DeclarationMass declaration = new DeclarationMass()
            {
                TCM = tcm,
                AxleCount = axleCount,
                VehicleCategory = vehicleCategoryDescription,
                VehicleCategoryCode = vehicleCategoryCode,
                DisplayTimeStamp = DateTime.Now, // this is used to show user what time they entered
                TimeStamp = new DateTime(utcNow.Year, utcNow.Month, utcNow.Day, utcNow.Hour, utcNow.Minute, utcNow.Second), // this is used for ack true utc without milliseconds
                State = DeclarationState.Created,
                IapVersion = IAPSpecVersion
            };

            SaveDeclaration(declaration);
            SendDeclarationMass(declaration);

            _lastDeclarationTimeStamp = declaration.TimeStamp;
        }

        /// <summary>
        /// Uses the same store-then-queue order as the mass declaration, but a comment does not
        /// reset the 24-hour prompt clock.
        /// </summary>
        public void SendDeclarationComment(MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol.CE_IAP_SD_COMMENT_UPDATE.CommentCodeItem commentCodeItem, string comment)
        {
            DateTime utcNow = DateTime.UtcNow; // this is used for ack true utc without milliseconds

            DeclarationComment declaration = new DeclarationComment()
            {
                CommentCode = commentCodeItem.CommentCode,
                CommentDescription = commentCodeItem.CommentDescription,
                Comment = comment,
                DisplayTimeStamp = DateTime.Now, // this is used to show user what time they entered
                TimeStamp = new DateTime(utcNow.Year, utcNow.Month, utcNow.Day, utcNow.Hour, utcNow.Minute, utcNow.Second), // this is used for ack true utc without milliseconds
                State = DeclarationState.Created,
                IapVersion = IAPSpecVersion
            };

            SaveDeclaration(declaration);
            SendDeclarationComment(declaration);
        }


        /// <summary>
        /// Asks the unit whether on-board mass is in use; process_CE_OBM_STATUS handles the reply.
        /// The request is a single message-type byte sent directly, bypassing the declaration queue
        /// and its resend handling.
        /// </summary>
        private void RequestOBMStatus()
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.WriteByte((byte)MessageType.CE_OBM_STATUS);

                    NECPacket necPacket = new NECPacket(MessageType.NEC_IAP, ms.ToArray());
                    SendPacket(necPacket, 10);

                    _log.DebugFormat("Requested OBM Status");
                }
            }
            catch (Exception e)
            {
                _log.ErrorFormat("ResuestOBMStatus " + e.Message, e);
            }
        }

        /// <summary>
        /// Turns a stored declaration into the wire packet and queues it. LoadDeclarations also
        /// calls this to resend declarations not yet submitted.
        /// </summary>
        private void SendDeclarationMass(DeclarationMass declaration)
        {
            IAPMassStatus massStatus = IAPMassStatus.NoLoad;
            float tcm = 0;

            // An empty TCM string means no load with mass 0. Any other text must parse as a float:
            // for example "42.5" gives Load with 42.5, and unparseable text throws.
            if (declaration.TCM.Length > 0)
            {
                tcm = float.Parse(declaration.TCM);
                massStatus = IAPMassStatus.Load;
            }

            NEC_IAP_SDM packet = new NEC_IAP_SDM();
            packet.IAPSpecVersion = declaration.IapVersion;
            // The acknowledgement echoes this whole-second UTC value back, and the ack handler
            // uses it as the key to find the declaration again.
            packet.UTCDateTime = declaration.TimeStamp;
            packet.VehicleCategory = declaration.VehicleCategoryCode;
            packet.MassStatus = massStatus;
            // Only the low byte is sent; for example 300 & 0xFF gives 44.
            packet.NoOfAxles = Convert.ToByte(declaration.AxleCount & 0xFF);
            packet.TCM = tcm;

            _log.DebugFormat("SendSDDeclaration iapSpecVersion: {0} timeStamp: {1} vehicleCategory: {2} massStatus: {3} axleCount: {4} tcm: {5}",
                        declaration.IapVersion,
                        declaration.TimeStamp,
                        declaration.VehicleCategoryCode,
                        massStatus,
                        declaration.AxleCount,
                        declaration.TCM);

            // Goes through the queue, so it is sent only when no other declaration is waiting for
            // acknowledgement.
            SendNextMessage(new NECPacket(MessageType.NEC_IAP, packet.ToByte()));
        }

        private void SendDeclarationComment(DeclarationComment comment)
        {
            NEC_IAP_SDC packet = new NEC_IAP_SDC();
            packet.IAPSpecVersion = comment.IapVersion;
            packet.UTCDateTime = comment.TimeStamp;
            // Comment codes are cut to their low byte the same way axle counts are.
            packet.CommentCode = Convert.ToByte(comment.CommentCode & 0xFF);
            packet.Comment = comment.Comment;

            _log.DebugFormat("SendSDComment iapSpecVersion: {0} timeStamp: {1} commentCodeItem: {2} comment: {3} ",
                comment.IapVersion,
                comment.TimeStamp,
                comment.CommentCode,
                comment.Comment);

            SendNextMessage(new NECPacket(MessageType.NEC_IAP, packet.ToByte()));
        }

        #endregion


        #region NecComms Event Handlers

        /// <summary>
        /// Dispatches inbound CE_IAP messages on their first payload byte. Other message types and
        /// unlisted sub-types are ignored, and handled is left untouched.
        /// </summary>
        private void NecCommsPacketReceived(NECPacket necPacket, ref bool handled)
        {
            if (necPacket.MessageType == MessageType.CE_IAP)
            {
                switch (necPacket.Payload[0])
                {
                    //NEC_IAP_SD_UPDATE_RESP
                    case (Byte)MessageType.CE_IAP_SD_CATEGORY_UPDATE:
                        process_CE_IAP_SD_CATEGORY_UPDATE(necPacket);
                        break;

                    //NEC_IAP_SD_UPDATE_RESP
                    case (Byte)MessageType.CE_IAP_SD_COMMENT_UPDATE:
                        process_CE_IAP_SD_COMMENT_UPDATE(necPacket);
                        break;

                    case (Byte)MessageType.CE_IGN_STATE_CHANGE:
                        process_CE_IGN_STATE_CHANGE(necPacket);
                        break;

                    //NEC_IAP_TCM
                    case (Byte)MessageType.CE_IAP_TCM:
                        process_CE_IAP_TCM(necPacket);
                        break;

                    case (Byte)MessageType.CE_OBM_STATUS:
                        process_CE_OBM_STATUS(necPacket);
                        break;
                }
            }
        }

        /// <summary>
        /// Handles acknowledgements of NEC_IAP messages. Only mass and comment declaration acks
        /// supply a timestamp. Other acks, such as those for list requests or the OBM status
        /// request, leave utc null and change nothing, including the queue.
        /// </summary>
        private void NecCommsPacketAcked(NECPacket necPacket, ref bool handled)
        {
            if (necPacket.MessageType == MessageType.NEC_IAP)
            {
                byte messageId = necPacket.Payload[0];

                DateTime? utc = null;

                // Resolved on every NEC_IAP ack; each declaration ack also posts a status-bar
                // message.
                StatusBarViewModel statusBarViewModel = ServiceContainer.Resolve<StatusBarViewModel>();
                Type decType = null;

                switch (messageId)
                {
                    case (Byte)MessageType.CE_IAP_SDM:
                        {
                            NEC_IAP_SDM packet = new NEC_IAP_SDM();
                            // The ack payload is parsed as the original packet to read back the
                            // UTC time that was sent.
                            packet.Parse(necPacket.Payload);
                            utc = packet.UTCDateTime;

                            statusBarViewModel.UpdateStatusText("IAP Mass Declaration Sent", true);

                            decType = typeof(DeclarationMass);

                            break;
                        }

                    case (Byte)MessageType.CE_IAP_SDC:
                        {
                            NEC_IAP_SDC packet = new NEC_IAP_SDC();
                            packet.Parse(necPacket.Payload);
                            utc = packet.UTCDateTime;

                            statusBarViewModel.UpdateStatusText("IAP Comment Declaration Sent", true);
                            decType = typeof(DeclarationComment);
                            break;
                        }
                }

                if (utc != null)
                {
                    // Matching on both timestamp and concrete type keeps a mass and a comment made
                    // in the same second apart. FirstOrDefault takes the first hit in list order,
                    // which is newest first.
                    var declaration = _declarations.FirstOrDefault(d => d.TimeStamp == utc.Value && d.GetType() == decType);
                    if (declaration != null)
                    {
                        declaration.State = DeclarationState.Submitted;
                        // The database update is started without waiting, while the in-memory
                        // state changes at once.
                        MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().UpdateAsync(declaration);

                        if (DeclarationListChanged != null)
                            DeclarationListChanged(this);
                    }
                    else
                    {
                        _log.ErrorFormat("Did not found IAP dec for {0}", utc.Value);
                    }

                    // The head is removed whether or not a matching declaration was found. The
                    // next queued packet is then sent while the lock is still held.
                    lock (_messageQueue)
                    {
                        // dequeue
                        _messageQueue.Dequeue();

                        // flush next packet
                        if (_messageQueue.Count > 0)
                        {
                            SendNextMessage();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On ignition on, and only while the IAP app is enabled for the current profile, the
        /// driver is prompted at once; ignition off is ignored.
        /// </summary>
        private void process_CE_IGN_STATE_CHANGE(NECPacket necPacket)
        {
            CE_IGN_STATE_CHANGE state_change = new CE_IGN_STATE_CHANGE();
            state_change.Parse(necPacket.Payload);

            // check ignition state
            if (state_change.Ignition == CE_IGN_STATE_CHANGE.IgnitionState.On)
            {
                // check if the program is enabled
                CurrentProfileService currentProfile = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
                if (currentProfile.IsAppEnabled(MelbeMex.Transport.Mobile.Logistics.Data.AppNames.IAP))
                {
                    FireIapPromptAlert();
                }
            }
        }


        /// <summary>
        /// Passes the parsed total combined mass message straight to subscribers; nothing is
        /// stored.
        /// </summary>
        private void process_CE_IAP_TCM(NECPacket necPacket)
        {
            CE_IAP_TCM tcm = new CE_IAP_TCM();
            tcm.Parse(necPacket.Payload);
            if (IAPTotalCombinedMassReceived != null)
                IAPTotalCombinedMassReceived(this, tcm);
        }

        private void process_CE_OBM_STATUS(NECPacket necPacket)
        {
            CE_OBM_STATUS iapOBMStatus = new CE_OBM_STATUS();
            iapOBMStatus.Parse(necPacket.Payload);

            if (IAPOBMStatusReceived != null)
                IAPOBMStatusReceived(this, iapOBMStatus);

            // Subscribers are notified before this field changes, so a handler that reads IsOBM
            // still sees the previous value.
            _isOBM = iapOBMStatus.Enabled;

            _log.DebugFormat("Is OBM: {0}",_isOBM);
        }

        // queue a packet to send
        private void SendNextMessage(NECPacket packet)
        {
            // A count of 1 after enqueuing means nothing was in transit, so the new packet is sent
            // now. Otherwise it waits until the ack handler dequeues the packets ahead of it.
            // Example: with one packet unacknowledged, a second enqueue makes the count 2 and
            // nothing is sent.
            lock (_messageQueue)
            {
                _messageQueue.Enqueue(packet);

                // check if a packet is in transit
                if (_messageQueue.Count == 1)
                {
                    SendNextMessage();
                }
            }
        }

        // send next message to the server
        private void SendNextMessage()
        {
            // Sends the queue head without removing it, outside the lock. It is called from the
            // enqueue path, from the ack handler after a dequeue, and from FailedPacketThread.
            NECPacket packet = null;
            lock (_messageQueue)
            {
                // dont dequeue, just peek
                // if it fails to go through,
                // we'll renter here to send it again
                packet = _messageQueue.Peek();
            }
            // packet will not be null here as the calling function must make sure
            // one exists before they call us, sanity check anywaty
            if (packet != null)
            {
                // Attaching the event on each send means a failed transmission signals
                // FailedPacketThread, which calls back here to resend the same head.
                packet.TxFailEvent = _sendPacketFailEvent;
                SendPacket(packet, 10);
            }
        }

        /// <summary>
        /// Resend loop that Run starts on its own thread. It blocks until a send reports failure,
        /// then resends the packet at the queue head. The disposing flag is checked again after
        /// each wake, so a late signal after Dispose does not resend.
        /// </summary>
        private void FailedPacketThread()
        {
            while (!_disposing)
            {
                _sendPacketFailEvent.WaitOne();
                if (!_disposing)
                {
                    SendNextMessage();
                }
            }
        }

        #endregion

        #region Timer Event Handlers

        /// <summary>
        /// Both timers are re-armed here after firing. The list refresh is always re-armed; the
        /// declaration prompt is re-armed only while the IAP app stays enabled, so after disabling
        /// it that timer is not set again until ProfileUpdated runs.
        /// </summary>
        private void Timer_ResponseTimedOut(object cookie, object data)
        {
            if (cookie.Equals(TIMER_SDLIST_REFRESH))
            {
                CheckForSDListUpdates();
                Timer.SetTimer(TIMER_SDLIST_REFRESH, null, _sdListRefreshIntervalMilliseconds);
            }
            else if (cookie.Equals(TIMER_DECLARATION))
            {
                // check if the program is enabled
                CurrentProfileService currentProfile = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
                if (currentProfile.IsAppEnabled(MelbeMex.Transport.Mobile.Logistics.Data.AppNames.IAP))
                {
                    // check if we need to declar
                    if (_lastDeclarationTimeStamp.AddHours(24) < DateTime.UtcNow)
                    {
                        FireIapPromptAlert();
                    }

                    Timer.SetTimer(TIMER_DECLARATION, null, _promptTimeSpanMillisecods);
                }
            }
        }


        #endregion

        #region Update Logic

        /// <summary>
        /// First step of the two-step list update. It forgets any half-finished round and asks for
        /// the category list, sending the current version so the reply can be compared against it.
        /// The request is sent directly, not through the declaration queue.
        /// </summary>
        private void CheckForSDListUpdates()
        {
            _sdCategoryUpdatePacket = null;
            _sdCommentUpdatePacket = null;

            NEC_IAP_SD_CATEGORY_UPDATE_REQ request = new NEC_IAP_SD_CATEGORY_UPDATE_REQ();
            request.IAPSpecVersion = IAPSpecVersion;

            _log.DebugFormat("CheckForSDListUpdates iapSpecVersion: {0}", IAPSpecVersion);
            SendPacket(new NECPacket(MessageType.NEC_IAP, request.ToByte()), 10);
        }

        /// <summary>
        /// A category reply with no version, or with the version already held, ends the round. A
        /// newer one is held and the comment list is requested; nothing is applied until that reply
        /// arrives.
        /// </summary>
        private void process_CE_IAP_SD_CATEGORY_UPDATE(NECPacket necPacket)
        {
            CE_IAP_SD_CATEGORY_UPDATE packet = new CE_IAP_SD_CATEGORY_UPDATE();
            packet.Parse(necPacket.Payload);

            if (_log.IsDebugEnabled)
                _log.DebugFormat("Processing IAP category update. Current Version: {0}, Received Version: {1}", IAPSpecVersion, packet.SpecVersion);

            if (string.IsNullOrEmpty(packet.SpecVersion))
            {
                return;
            }

            if (packet.SpecVersion == IAPSpecVersion)
            {
                return;
            }

            _sdCategoryUpdatePacket = packet;
            _sdCommentUpdatePacket = null;

            NEC_IAP_SD_COMMENT_UPDATE_REQ request = new NEC_IAP_SD_COMMENT_UPDATE_REQ();
            request.IAPSpecVersion = IAPSpecVersion;

            _log.DebugFormat("process_CE_IAP_SD_CATEGORY_UPDATE, Send NEC_IAP_SD_COMMENT_UPDATE_REQ, iapSpecVersion: {0}", IAPSpecVersion);
            SendPacket(new NECPacket(MessageType.NEC_IAP, request.ToByte()), 10);
        }

        /// <summary>
        /// Completes the round only when a newer, non-empty version arrives and a category reply
        /// from the same round is still held. The version number is then taken from this comment
        /// reply, both lists are swapped in and persisted, and SDListUpdate fires.
        /// </summary>
        private void process_CE_IAP_SD_COMMENT_UPDATE(NECPacket necPacket)
        {
            CE_IAP_SD_COMMENT_UPDATE packet = new CE_IAP_SD_COMMENT_UPDATE();
            packet.Parse(necPacket.Payload);

            if (_log.IsDebugEnabled)
                _log.DebugFormat("Processing IAP comment update. Current Version: {0}, Received Version: {1}", IAPSpecVersion, packet.SpecVersion);

            if (string.IsNullOrEmpty(packet.SpecVersion))
            {
                return;
            }

            if (packet.SpecVersion == IAPSpecVersion)
            {
                return;
            }

            if (_sdCategoryUpdatePacket == null)
            {
                return;
            }

            // Relies on the version row that LoadVersion creates or loads, which ProfileUpdated
            // does before any update request is sent.
            _IAPVersion.IAPVersionNumber = packet.SpecVersion;
            _sdCommentUpdatePacket = packet;
            _vehicleCategories = _sdCategoryUpdatePacket.ValidVehicleCategoryAxles;
            _commentCodes = _sdCommentUpdatePacket.CommentCodeItemList;

            // save config
            SaveVersion();
            SaveCommentCodes();
            SaveCategories();

            if (SDListUpdate != null)
                SDListUpdate(this);
        }


        #endregion

        #region Load/Save Methods

        /// <summary>
        /// Reads the first version row for the current profile, waiting on the query. When there is
        /// none, or the read throws, a row with a fixed default version number is created and
        /// saved, which also raises IAPVersionChanged.
        /// </summary>
        private void LoadVersion()
        {
            _IAPVersion = null;
            try
            {
                int profileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;

                var results = MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().Table<IAPVersion>().Where(c => c.ProfileId == profileId).ToListAsync();
                results.Wait();

                if (results.Result.Count > 0)
                {
                    _IAPVersion = results.Result[0];
                }
            }
            catch (Exception e)
            {
                _log.Error("Error loading IAPVersion from database", e);
            }

            // new db item, create one
            if (_IAPVersion == null)
            {
                _IAPVersion = new IAPVersion();
                _IAPVersion.IAPVersionNumber = "2.02";
                _IAPVersion.ProfileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
                SaveVersion();
            }
        }

        /// <summary>
        /// Reverses the BitConverter.ToString form that SaveCategories writes: dash-separated hex
        /// pairs become bytes, so "0A-FF-03" gives 0x0A, 0xFF, 0x03. A null string gives null, and
        /// a pair that isn't hex makes Convert.ToByte throw.
        /// </summary>
        static byte[] HexToData(string hexString)
        {
            if (hexString == null)
                return null;

            string[] arr1 = hexString.Split('-');
            byte[] arr2 = new byte[arr1.Length];
            for (int i = 0; i < arr1.Length; i++)
            {
                arr2[i] = Convert.ToByte(arr1[i], 16);
            }
            return arr2;
        }

        /// <summary>
        /// Rebuilds the category list from the profile's rows, turning each stored mask string back
        /// into bytes. With no rows, the built-in defaults are added and written back so the next
        /// load finds them. A database error is logged and leaves whatever had been added so far.
        /// </summary>
        private void LoadCategories()
        {
            _vehicleCategories = new CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxlesCollection();

            try
            {
                int profileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
                var results = MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().Table<MelbeMex.Transport.Mobile.Logistics.Data.IAP.VehicleCategoryAxles>().Where(c => c.ProfileId == profileId).ToListAsync();
                results.Wait();

                //this is when the db has entries
                if (results.Result != null && results.Result.Count > 0)
                {
                    foreach (var result in results.Result)
                    {
                        var entryDb = new CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxles(result.CategoryCode, result.CategoryDescription, IAPModel.HexToData(result.AxleMask));
                        _vehicleCategories.Add(entryDb);
                    }
                }
                else // this is when the db is empty and has no entries - these are the default values
                {
                    _vehicleCategories.Add(new CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxles(1, "Rigid Truck", new byte[] { 0x18, 0x00, 0x00 }));
                    _vehicleCategories.Add(new CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxles(2, "Prime Mover", new byte[] { 0x01, 0x00, 0x00 }));
                    _vehicleCategories.Add(new CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxles(3, "Semi Trailer", new byte[] { 0xF0, 0x01, 0x00 }));
                    _vehicleCategories.Add(new CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxles(4, "Semi Trailer (Quad Axle)", new byte[] { 0x80, 0x00, 0x00 }));
                    _vehicleCategories.Add(new CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxles(5, "B Double", new byte[] { 0xF0, 0x07, 0x00 }));
                    _vehicleCategories.Add(new CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxles(6, "B Double (Quad Axle)", new byte[] { 0x00, 0x0C, 0x00 }));
                    _vehicleCategories.Add(new CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxles(7, "B Triple", new byte[] { 0x80, 0x7F, 0x00 }));
                    _vehicleCategories.Add(new CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxles(8, "AB Triple", new byte[] { 0x00, 0xFC, 0x01 }));
                    _vehicleCategories.Add(new CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxles(9, "Road Train Double", new byte[] { 0x00, 0x1E, 0x00 }));
                    _vehicleCategories.Add(new CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxles(10, "Road Train Triple", new byte[] { 0x00, 0xC0, 0x0F }));
                    
                    // save this to the db now as defaults
                    SaveCategories();
                }
            }
            catch (Exception e)
            {
                _log.Error("Error loading vehicle categories from database", e);
            }
        }

        /// <summary>
        /// Follows the same pattern as LoadCategories for comment codes. Rows are sorted by
        /// ascending code before they are copied in, so the list order does not depend on the
        /// database.
        /// </summary>
        private void LoadCommentCodes()
        {
            _commentCodes = new CE_IAP_SD_COMMENT_UPDATE.CommentCodeCollection();

            try
            {
                int profileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
                var temp = MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection()
                    .Table<MelbeMex.Transport.Mobile.Logistics.Data.IAP.CommentCodeItem>()
                    .Where(c => c.ProfileId == profileId)
                    .ToListAsync();

                temp.Wait();

                // sort it
                temp.Result.Sort((x, y) => { return x.CommentCode.CompareTo(y.CommentCode); });

                //this is when the db has entries
                if (temp.Result != null && temp.Result.Count > 0)
                {
                    // create entries and add them to the list
                    foreach (var result in temp.Result ?? new List<CommentCodeItem>())
                    {
                        var entryCommentCodeItem = new CE_IAP_SD_COMMENT_UPDATE.CommentCodeItem(result.CommentCode, result.CommentDescription);

                        _commentCodes.Add(entryCommentCodeItem);
                    }
                }
                else // this is when the db is empty and has no entries - these are the default values
                {
                    _commentCodes.Add(new CE_IAP_SD_COMMENT_UPDATE.CommentCodeItem(1, "Road Closure"));
                    _commentCodes.Add(new CE_IAP_SD_COMMENT_UPDATE.CommentCodeItem(2, "Redirection by Authorised Officer"));
                    _commentCodes.Add(new CE_IAP_SD_COMMENT_UPDATE.CommentCodeItem(3, "Operating under Special Permit"));
                    _commentCodes.Add(new CE_IAP_SD_COMMENT_UPDATE.CommentCodeItem(4, "Other"));

                    // save this to the db now as defaults
                    SaveCommentCodes();
                }
            }
            catch (Exception e)
            {
                _log.Error("Error loading comment codes from database", e);
            }
        }
        /// <summary>
        /// Reloads both declaration kinds for the profile, clearing the list first so a profile
        /// change does not duplicate entries. Rows in the Unknown state are treated as already
        /// submitted and updated, and any other non-submitted row is queued for resending. Rows
        /// older than DaysOfHistory are deleted instead of listed.
        /// </summary>
        private void LoadDeclarations()
        {
            _declarations.Clear();

            // load mass
            try
            {
                int profileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;

                var results = MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().Table<DeclarationMass>().Where(c => c.ProfileId == profileId).ToListAsync();
                results.Wait();

                foreach (var dec in results.Result)
                { 
                    // do we need to "upgrade" the declaration
                    if (dec.State == DeclarationState.Unknown)
                    {
                        dec.State = DeclarationState.Submitted;
                        MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().UpdateAsync(dec);
                    }

                    // The resend happens before the age check, so an unsent declaration past the
                    // history window is still queued even though its row is then deleted.
                    if (dec.State != DeclarationState.Submitted)
                        SendDeclarationMass(dec);

                    // Example: with 7 days of history, a declaration stamped 10:00 on the 1st is
                    // kept until 10:00 on the 8th.
                    if (dec.TimeStamp.AddDays(DaysOfHistory) >= DateTime.Now)
                    {
                        _declarations.Add(dec);
                    }
                    else
                    {
                        // remove old db item
                        MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().DeleteAsync(dec);
                    }
                }

                // return the last IAP packet recieved time
                if (_declarations.Count > 0)
                    _lastDeclarationTimeStamp = _declarations.Max((d) => d.TimeStamp);
            }
            catch (Exception e)
            {
                _log.Error("Error loading IAP mass declarations from database", e);
            }

            // load comments
            try
            {
                int profileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;

                var results = MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().Table<DeclarationComment>().Where(c => c.ProfileId == profileId).ToListAsync();
                results.Wait();

                foreach (var dec in results.Result)
                {
                    // do we need to "upgrade" the declaration
                    if (dec.State == DeclarationState.Unknown)
                    {
                        dec.State = DeclarationState.Submitted;
                        MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().UpdateAsync(dec);
                    }

                    if (dec.State != DeclarationState.Submitted)
                        SendDeclarationComment(dec);

                    if (dec.TimeStamp.AddDays(DaysOfHistory) >= DateTime.Now)
                    {
                        _declarations.Add(dec);
                    }
                    else
                    {
                        // remove old db item
                        MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().DeleteAsync(dec);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Error loading IAP comment declarations from database", e);
            }

            // sort by timestamp
            _declarations.Sort((x, y) => { return y.DisplayTimeStamp.CompareTo(x.DisplayTimeStamp); });
        }

        /// <summary>
        /// An Id above zero means the row is already stored, so it is updated; otherwise it is
        /// inserted under the current profile. Neither write is awaited, and IAPVersionChanged
        /// fires on every call.
        /// </summary>
        private void SaveVersion()
        {
            if (_IAPVersion.Id > 0)
            {
                MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().UpdateAsync(_IAPVersion);
            }
            else
            {
                _IAPVersion.ProfileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
                MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().InsertAsync(_IAPVersion);
            }

            if (IAPVersionChanged != null)
                IAPVersionChanged(this);
        }
        /// <summary>
        /// Replaces the profile's stored categories. The delete is waited on so the old rows are
        /// gone before new ones are inserted, and the inserts themselves are not awaited. Each mask
        /// is stored as dash-separated hex text that HexToData parses back.
        /// </summary>
        private void SaveCategories()
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("Saving IAP cateogiry information");
            }

            int pid = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var resulta = MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().ExecuteAsync("DELETE FROM VehicleCategoryAxles WHERE ProfileId = ?", pid);
            resulta.Wait();

            foreach (CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxles cvc in _vehicleCategories)
            {
                var vca = new MelbeMex.Transport.Mobile.Logistics.Data.IAP.VehicleCategoryAxles();
                vca.ProfileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
                vca.CategoryCode = cvc.CategoryCode;
                vca.CategoryDescription = cvc.CategoryDescription;
                vca.AxleMask = BitConverter.ToString(cvc.AxleMask);

                MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().InsertAsync(vca);
            }
        }
        /// <summary>
        /// Same delete-then-insert replacement as SaveCategories, applied to comment codes.
        /// </summary>
        private void SaveCommentCodes()
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("Saving IAP comment code information");
            }

            int pid = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var resultc = MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().ExecuteAsync("DELETE FROM CommentCodeItem WHERE ProfileId = ?", pid);
            resultc.Wait();

            foreach (CE_IAP_SD_COMMENT_UPDATE.CommentCodeItem cvc in _commentCodes)
            {
                var ccdb = new MelbeMex.Transport.Mobile.Logistics.Data.IAP.CommentCodeItem();
                ccdb.ProfileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
                ccdb.CommentCode = cvc.CommentCode;
                ccdb.CommentDescription = cvc.CommentDescription;

                MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().InsertAsync(ccdb);
            }
        }

        /// <summary>
        /// The insert is waited on, then the declaration goes to the front of the in-memory list to
        /// keep it newest first.
        /// </summary>
        private void SaveDeclaration(Declaration declaration)
        {
            declaration.ProfileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().InsertAsync(declaration).Wait();

            _declarations.Insert(0, declaration);
        }
        #endregion

        #region Helper Routines

        /// <summary>
        /// The three mask bytes form a 24-bit value with byte 0 lowest, and an axle count n is
        /// allowed when bit n is set. Example: bytes 0x08, 0x01, 0x00 give 0x000108, so counts 3
        /// and 8 are valid and 4 is not. Counts outside 0 to 23, or a null category lookup, return
        /// false.
        /// </summary>
        internal bool IsValidAxleCount(int vehicleCategoryCode, int _axleCount)
        {
            CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxles v = _vehicleCategories[vehicleCategoryCode];
            if (v == null)
                return false;

            // Reads mask indexes 0 to 2 unconditionally, so each stored mask needs at least three
            // bytes.
            int t = 0;
            t = v.AxleMask[2];
            t <<= 8;
            t += v.AxleMask[1];
            t <<= 8;
            t += v.AxleMask[0];

            switch (_axleCount)
            {
                case 0:
                    return (t & 0x01) == 0x01;
                case 1:
                    return (t & 0x02) == 0x02;
                case 2:
                    return (t & 0x04) == 0x04;
                case 3:
                    return (t & 0x08) == 0x08;
                case 4:
                    return (t & 0x10) == 0x10;
                case 5:
                    return (t & 0x20) == 0x20;
                case 6:
                    return (t & 0x40) == 0x40;
                case 7:
                    return (t & 0x80) == 0x80;
                case 8:
                    return (t & 0x100) == 0x100;
                case 9:
                    return (t & 0x200) == 0x200;
                case 10:
                    return (t & 0x400) == 0x400;
                case 11:
                    return (t & 0x800) == 0x800;
                case 12:
                    return (t & 0x1000) == 0x1000;
                case 13:
                    return (t & 0x2000) == 0x2000;
                case 14:
                    return (t & 0x4000) == 0x4000;
                case 15:
                    return (t & 0x8000) == 0x8000;
                case 16:
                    return (t & 0x10000) == 0x10000;
                case 17:
                    return (t & 0x20000) == 0x20000;
                case 18:
                    return (t & 0x40000) == 0x40000;
                case 19:
                    return (t & 0x80000) == 0x80000;
                case 20:
                    return (t & 0x100000) == 0x100000;
                case 21:
                    return (t & 0x200000) == 0x200000;
                case 22:
                    return (t & 0x400000) == 0x400000;
                case 23:
                    return (t & 0x800000) == 0x800000;
            }

            return false;
        }

        /// <summary>
        /// Gives the raw mask bytes for a category, in the same layout that IsValidAxleCount
        /// decodes.
        /// </summary>
        internal byte[] GetAxleMask(int vehicleCategoryCode)
        {
            return _vehicleCategories[vehicleCategoryCode].AxleMask;
        }

        #endregion

        /// <summary>
        /// Queues a driver prompt through the Alert model if one is registered; without it nothing
        /// happens. The alert asks to speak, show the message, wake the device and come to the
        /// front, and offers Cancel and OK buttons.
        /// </summary>
        private void FireIapPromptAlert()
        {
            AlertModel aModel = GetModel("Alert") as AlertModel;
            if (aModel != null)
            {
                int number = 0;

                Alert alert = new Alert()
                {
                    AlertType = Alert.AlertTypes.IapPrompt,
                    NotificationContent = "Please confirm relevant IAP data",
                    NotificationCount = number,
                    NotificationTitle = string.Format("{0} IAP", ServiceContainer.AppName),
                    MessageMain = "Please <b>confirm</b> relevant IAP data",
                    Buttons = { new Alert.Button(Alert.ButtonTypes.Cancel), new Alert.Button(Alert.ButtonTypes.Ok) },
                    AlertData = null,
                    ActionFlags = Alert.AlertActionFlags.PlaySpeech | Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.BringToFront
                };

                aModel.AddAlert(alert, true);
            }
        }

        /// <summary>
        /// Start-up after Initialise. It creates the failure event before the worker thread that
        /// waits on it, hooks the timer and profile-change callbacks, and then loads the current
        /// profile at once instead of waiting for the first change.
        /// </summary>
        public void Run()
        {
            // create event
            IModelList models = ServicesList.Instance["Models"] as IModelList;
            _sendPacketFailEvent = models.EventFactory.CreateAutoResetEvent(false);

            // start our failed packet worker thread
            Thread thread = new Thread(FailedPacketThread);
            thread.Start();

            // add our timer event
            Timer.ResponseTimedOut += Timer_ResponseTimedOut;

            // wait for the profile to be updated before loading stuff
            CurrentProfileService currentProfile = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
            currentProfile.OnProfileConfigChanged += ProfileUpdated;

            ProfileUpdated();
        }

        /// <summary>
        /// Both timers are cleared first, so a profile without IAP leaves neither pending.
        /// LoadVersion runs first because the update request and any resent declarations carry its
        /// version. The lists and declarations load next, then the update and OBM requests are
        /// sent, and finally both timers are armed.
        /// </summary>
        private void ProfileUpdated()
        {
            CurrentProfileService currentProfile = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];

            Timer.ClearTimer(TIMER_SDLIST_REFRESH);
            Timer.ClearTimer(TIMER_DECLARATION);

            // check if the IAP program is enabled
            if (currentProfile.IsAppEnabled(MelbeMex.Transport.Mobile.Logistics.Data.AppNames.IAP))
            {
                LoadVersion();
                LoadCommentCodes();
                LoadCategories();
                LoadDeclarations();
                CheckForSDListUpdates();

                RequestOBMStatus();

                Timer.SetTimer(TIMER_SDLIST_REFRESH, null, _sdListRefreshIntervalMilliseconds);
                Timer.SetTimer(TIMER_DECLARATION, null, _promptTimeSpanMillisecods);
            }
        }
    }
}
