using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bin;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Recovery;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Service;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Trailer;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{

    /// <summary>
    /// A section of a job. Its function is to describe how to achieve one part of the task at hand.
    /// </summary>
    public class Leg : ILeg, IEnumerable, IPacketEncode, IComparable<ILeg>
    {
        /// <summary>
        /// Leg type is carried as one byte on the wire, so only values up to 255 survive an encode
        /// and decode round trip.
        /// </summary>
        private LegTypes _legType;
        protected bool CompleteLegWhenAllActionsAreComplete
        {
            get { return _completeLegWhenAllActionsAreComplete; }
            set { _completeLegWhenAllActionsAreComplete = value; }
        }
        /// <summary>
        /// Written as the version header by Encode. Decode reads the order number only when the
        /// incoming version is 2 or higher, and an older leg decodes with an empty order number.
        /// </summary>
        private int _versionNumber = 2;
        private int _dispatchId;
        private int _legId;
        private int _legNumber;
        private string _title;
        private ILegLocation _location;
        private string _notes;
        private LegStatus _status;
        private ILegTime _time;
        private List<ILegAction> _actions;
        private List<ICompetedAction> _completedActions;
        private List<int> _previousCompletedLegs;
        private string _externalReference;
        private string _orderNumber;
        private bool _completeLegWhenAllActionsAreComplete;

        /// <summary>
        /// When instantiated sets default values.
        /// </summary>
        public Leg()
        {
            // A new leg starts as NotArrived with empty lists and strings. Encode can then write
            // every field without null checks, except _orderNumber, which no constructor sets.
            _status = LegStatus.NotArrived;
            _actions = new List<ILegAction>();
            _completedActions = new List<ICompetedAction>();
            _title = string.Empty;
            _notes = string.Empty;
            _location = new LegLocation();
            _time = new LegTime();
            _legType = LegTypes.Simple;
            _previousCompletedLegs = new List<int>();
            _externalReference = String.Empty;
            // By default an InProgress leg moves itself to Complete or CompleteWithChanges once
            // all its actions are finished. Derived legs can turn this off through the protected
            // property.
            _completeLegWhenAllActionsAreComplete = true;
        }

        public LegTypes LegType
        {
            get { return _legType; }
            set { _legType = value; }
        }


        /// <summary>
        /// The unique job dispatch id for this leg. This value must be unique or marked
        /// dispatches / arrivals etc will be applied to the wrong leg (normally you set this starting at 1 and
        /// increment one numeric one by one for each leg, to guarantee uniueness). This is used by the server,
        /// so in bin pick up scenarios where a truck can fulfil legs in two jobs at once, this value must be unique
        /// across both jobs.
        /// </summary>
        public int DispatchId
        {
            get { return _dispatchId; }
            set { _dispatchId = value; }
        }

        /// <summary>
        /// A unique id for this leg. Actions added to the leg must carry the same leg id.
        /// </summary>
        public int LegId
        {
            get { return _legId; }
            set { _legId = value; }
        }

        /// <summary>
        /// The 1 indexed value of this leg number within the job, it is primarily
        /// used by the server to keep track of the true order of legs, but can be used to define
        /// the order of the legs.
        /// </summary>
        public int LegNumber
        {
            get { return _legNumber; }
            set { _legNumber = value; }
        }

        /// <summary>
        /// Title of the leg, typically set to what should be shown to the user.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        /// <summary>
        /// The location of the leg.
        /// </summary>
        public ILegLocation Location
        {
            get { return _location; }
            set { _location = value; }
        }

        /// <summary>
        /// User defined notes.
        /// </summary>
        public string Notes
        {
            get { return _notes; }
            set { _notes = value; }
        }

        /// <summary>
        /// Current status of the leg. See LegStatus enum to find out what each value means.
        /// </summary>
        public LegStatus Status
        {
            get { return _status; }
            set
            {
                // The event fires only on a real change. Assigning the current status again
                // notifies nobody, which keeps CheckLegStatus from re-entering through repeated
                // assignments.
                if (_status != value)
                {
                    _status = value;
                    if (OnLegStatusChanged != null)
                    {
                        OnLegStatusChanged(this);
                    }
                    // The job holding the leg follows last, once the leg's own listeners (that send
                    // the leg's completion) have run.
                    if (OnLegStatusChangedForJob != null)
                    {
                        OnLegStatusChangedForJob(this);
                    }
                }
            }
        }

        /// <summary>
        /// Any time-critical information about the leg, e.g. when it should start.
        /// </summary>
        public ILegTime Time
        {
            get
            {
                return _time;
            }
            set 
            {
                _time = value;
            }
        }

        /// <summary>
        /// A list of all the actions which were completed / partially completed.
        /// </summary>
        public List<ICompetedAction> CompletedActions
        {
            get
            {
                return _completedActions;
            }
        }

        /// <summary>
        /// A list of previous legs which must be completed before proceeding to this one.
        /// </summary>
        public List<int> PreviousCompletedLegs
        {
            get
            {
                return _previousCompletedLegs;
            }
        }


        /// <summary>
        /// External reference for this leg, can be used to correlate records
        /// in a database to server records.
        /// </summary>
        public string ExternalReference
        {
            get { return _externalReference; }
            set { _externalReference = value; }
        }

        /// <summary>
        /// An enumerator of all the actions in this leg.
        /// </summary>
        public IEnumerator<ILegAction> GetEnumerator()
        {
            return _actions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// The total number of actions in this leg.
        /// </summary>
        public int ActionsCount
        {
            get
            {
                return _actions.Count;
            }
        }

        /// <summary>
        /// Get a specific action.
        /// </summary>
        /// <param name="index">0 indexed number of the action to lookup.</param>
        public ILegAction this[int index]
        {
            get
            {
                // Bounds are checked here so a bad index gives a message with the list size rather
                // than the list's own out-of-range error.
                if (index < 0 || index >= _actions.Count)
                {
                    throw new Exception(String.Format("Unknown leg action with index {0}, actions list has only {1} items.",
                        index,
                        _actions.Count));
                }
                return _actions[index];
            }
        }

        /// <summary>
        /// Triggered when the leg status is changed.
        /// </summary>
        public event LegEvent OnLegStatusChanged;

        internal event LegEvent OnLegStatusChangedForJob;

        /// <summary>
        /// Add one action to this leg.
        /// </summary>
        public void AddLegAction(ILegAction legAction)
        {
            // An action is accepted only when its LegId equals this leg's id. Set LegId on the leg
            // before adding actions, including during Decode, which reads the id before the
            // actions.
            if (_legId == legAction.LegId)
            {
                // The leg subscribes to each action's status event, so an action status change can
                // move the leg's status automatically.
                legAction.OnLegActionStatusChanged += new LegActionEvent(legAction_OnLegActionStatusChanged);
                _actions.Add(legAction);
            }
            else
            {
                throw new Exception("Can't add action to leg, they have different leg ids");
            }
        }

        /// <summary>
        /// Get a particular action.
        /// </summary>
        /// <param name="legActionId">Local job id of the action to get.</param>
        public ILegAction GetLegActionWithId(int legActionId)
        {
            foreach (ILegAction legAction in _actions)
            {
                if (legAction.LegActionId == legActionId)
                {
                    return legAction;
                }
            }
            return null;
        }

        /// <summary>
        /// Get one particular completed action.
        /// </summary>
        public ICompetedAction GetCompletedLegActionWithId(int legActionId)
        {
            foreach (ICompetedAction completedLegAction in _completedActions)
            {
                if (completedLegAction.LegActionId == legActionId)
                {
                    return completedLegAction;
                }
            }
            return null;
        }

        /// <summary>
        /// Remove an action from this leg.
        /// </summary>
        public void DeleteLegAction(int legActionId)
        {
            ILegAction legAction = GetLegActionWithId(legActionId);
            if (legAction != null)
            {
                // Removing a newly created delegate works because delegates built from the same
                // instance method on the same target compare equal, so the original subscription
                // is detached.
                legAction.OnLegActionStatusChanged -= new LegActionEvent(legAction_OnLegActionStatusChanged);
                _actions.Remove(legAction);
            }
            // The status is rechecked even when no action matched the id. Deleting the last
            // unfinished action can therefore complete the leg.
            CheckLegStatus();
        }

        /// <summary>
        /// The action class of each leg action type, as a leg decodes them; null for a type with none.
        /// </summary>
        internal static ILegAction CreateLegAction(LegActionTypes legActionType)
        {
            ILegAction legAction = null;
            switch (legActionType)
            {
                case LegActionTypes.PalletPickup: legAction = new PalletsPickupAction(); break;
                case LegActionTypes.PalletDelivery: legAction = new PalletsDeliveryAction(); break;
                case LegActionTypes.PalletQuestions: legAction = new PalletsQuestionAction(); break;
                case LegActionTypes.Questions: legAction = new QuestionAction(legActionType); break;
                case LegActionTypes.OutOfSequence: legAction = new QuestionAction(legActionType); break;
                case LegActionTypes.BinPickup: legAction = new BinPickupAction(); break;
                case LegActionTypes.Recovery: legAction = new RecoveryLegAction(); break;
                case LegActionTypes.PassengerStop: legAction = new PassengerStopLegAction(); break;

                case LegActionTypes.Coupling:
                case LegActionTypes.Decoupling:
                case LegActionTypes.BinPickupDrop:
                case LegActionTypes.BinTransferStation:
                case LegActionTypes.TagLocation:
                case LegActionTypes.Mass:
                case LegActionTypes.Photo:
                case LegActionTypes.Ticket:
                case LegActionTypes.PalletTransfer:
                    // Types with no specialised class share the base LegAction. The type is
                    // set here and then overwritten by the type read from the action body.
                    legAction = new LegAction();
                    ((LegAction)legAction).LegActionType = legActionType;
                    break;

                case LegActionTypes.Pickup:
                case LegActionTypes.Deliver:
                    legAction = new ItemsLegAction();
                    ((LegAction)legAction).LegActionType = legActionType;
                    break;

                case LegActionTypes.AddTrailer:
                case LegActionTypes.DropTrailer:
                    legAction = new TrailerLegAction();
                    ((LegAction)legAction).LegActionType = legActionType;
                    break;

                case LegActionTypes.Service: legAction = new ServiceLegAction(); break;
                case LegActionTypes.Alert: legAction = new AlertLegAction(); break;
                case LegActionTypes.Container: legAction = new ContainerLegAction(); break;

                case LegActionTypes.ConcreteLoad:
                case LegActionTypes.ConcretePour:
                    legAction = new ProductLegAction();
                    ((LegAction)legAction).LegActionType = legActionType;
                    break;

                case LegActionTypes.AddAsset:
                case LegActionTypes.DropAsset:
                    legAction = new TrackableAssetLegAction();
                    ((LegAction)legAction).LegActionType = legActionType;
                    break;
            }
            return legAction;
        }

        /// <summary>
        /// The completed-action class of each leg action type, as a leg decodes them; null for a type with none.
        /// </summary>
        internal static ICompetedAction CreateCompletedAction(LegActionTypes legActionType)
        {
            ICompetedAction completedLegAction = null;
            switch (legActionType)
            {
                case LegActionTypes.PalletPickup: completedLegAction = new PalletsPickupCompletedAction(); break;
                case LegActionTypes.PalletDelivery: completedLegAction = new PalletsDeliveryCompletedAction(); break;
                case LegActionTypes.PalletQuestions: completedLegAction = new PalletsQuestionCompletedAction(); break;
                case LegActionTypes.Questions: completedLegAction = new QuestionCompletedAction(legActionType); break;
                case LegActionTypes.OutOfSequence: completedLegAction = new QuestionCompletedAction(legActionType); break;
                case LegActionTypes.BinPickup: completedLegAction = new BinPickupCompletedAction(); break;
                case LegActionTypes.BinPickupDrop: completedLegAction = new BinDropCompletedAction(); break;
                case LegActionTypes.BinTransferStation: completedLegAction = new BinTransferStationCompletedAction(); break;
                case LegActionTypes.TagLocation: completedLegAction = new TagLocationCompletedAction(); break;
                case LegActionTypes.Coupling:
                case LegActionTypes.Decoupling:
                case LegActionTypes.AddTrailer:
                case LegActionTypes.DropTrailer:
                case LegActionTypes.Container:
                case LegActionTypes.Alert:
                    completedLegAction = new CompletedAction();
                    ((CompletedAction)completedLegAction).LegActionType = legActionType;
                    break;
                case LegActionTypes.Recovery: completedLegAction = new RecoveryCompletedLegAction(); break;
                case LegActionTypes.PassengerStop: completedLegAction = new PassengerStopCompletedLegAction(); break;

                case LegActionTypes.Pickup:
                case LegActionTypes.Deliver:
                    completedLegAction = new ItemsCompletedLegAction();
                    ((CompletedAction)completedLegAction).LegActionType = legActionType;
                    break;

                case LegActionTypes.Service: completedLegAction = new ServiceCompletedLegAction(); break;
                case LegActionTypes.Mass: completedLegAction = new MassCompletedLegAction(); break;
                case LegActionTypes.Photo: completedLegAction = new PhotoCompletedLegAction(); break;
                case LegActionTypes.Ticket: completedLegAction = new TicketCompletedLegAction(); break;

                case LegActionTypes.ConcreteLoad:
                case LegActionTypes.ConcretePour:
                    completedLegAction = new ProductsCompletedLegAction();
                    ((CompletedAction)completedLegAction).LegActionType = legActionType;
                    break;

                case LegActionTypes.PalletTransfer: completedLegAction = new PalletTransferCompletedAction(); break;

                case LegActionTypes.AddAsset:
                case LegActionTypes.DropAsset:
                    completedLegAction = new TrackableAssetCompletedLegAction();
                    ((CompletedAction)completedLegAction).LegActionType = legActionType;
                    break;
            }
            return completedLegAction;
        }

        /// <summary>
        /// Derives leg status from action status. AtSite moves to InProgress once any non-Alert
        /// action is in progress. InProgress moves to Complete or CompleteWithChanges once every
        /// action is finished. Other statuses are never changed here.
        /// </summary>
        private void CheckLegStatus()
        {
            if (_status == LegStatus.AtSite)
            {
                foreach (ILegAction action in _actions)
                {
                    // Alert actions are ignored, so acknowledging an alert alone does not mark the
                    // leg as started.
                    if (action.Status == LegActionStatus.InProgress && action.LegActionType != LegActionTypes.Alert)
                    {
                        // Assigning through the property raises OnLegStatusChanged. After the
                        // first match the status is already InProgress, so later matches raise
                        // nothing.
                        Status = LegStatus.InProgress;
                    }
                }
            }
            else if (_status == LegStatus.InProgress)
            {
                if (!_completeLegWhenAllActionsAreComplete)
                {
                    return;
                }
                // This is set when at least one action finished with changes, which makes the leg
                // CompleteWithChanges instead of Complete.
                bool gotSomething = false;
                foreach (ILegAction action in _actions)
                {
                    switch (action.Status)
                    {
                        // This `continue` skips the flag assignment below. A `break` inside the
                        // switch only leaves the switch, so execution falls through to set
                        // gotSomething.
                        case LegActionStatus.Complete: continue;
                        case LegActionStatus.CompleteWithChanges: break;
                        default:
                            // Any action that is not finished, including an Alert, keeps the leg
                            // InProgress.
                            return;
                    }
                    gotSomething = true;
                }
                // With no actions at all the loop does nothing, so an InProgress leg with zero
                // actions becomes Complete.
                if (gotSomething)
                {
                    Status = LegStatus.CompleteWithChanges;
                }
                else
                {
                    Status = LegStatus.Complete;
                }
            }
        }

        /// <summary>
        /// True if leg status means its complete.
        /// </summary>
        public bool IsLegComplete
        {
            get
            {
                switch (_status)
                {
                    case LegStatus.Complete:
                    case LegStatus.CompleteWithChanges:
                    // LeftSite also counts as complete, so a leg the vehicle has left is treated
                    // as finished whatever its actions' status.
                    case LegStatus.LeftSite:
                        return true;
                }
                return false;
            }
        }


        private void legAction_OnLegActionStatusChanged(ILegAction legAction)
        {
            CheckLegStatus();
        }

        /// <summary>
        /// Optional order reference for this leg.
        /// </summary>
        public string OrderNumber
        {
            get
            {
                return _orderNumber;
            }
            set
            {
                _orderNumber = value;
            }
        }

        /// <summary>
        /// Decode one leg from a buffer of bytes.
        /// </summary>
        /// <param name="data">Buffer to read from.</param>
        /// <param name="index">Position to start reading, incremented as bytes are read.</param>
        public virtual void Decode(byte[] data, ref int index)
        {
            // Each leg starts with a variable-length version, then the byte length of the body
            // that follows.
            int version = BaseLayer.ReadMoreFlag(data, ref index);
            int expectedSize = BaseLayer.ReadMoreFlag(data, ref index);

            // The start of the body is kept so the bytes actually consumed can be compared with
            // the declared size at the end.
            int beforeDecodeIndex = index;

            // Field order must match Encode exactly, because every read advances the shared index.
            _legType = (LegTypes)data[index++];
            _dispatchId = BaseLayer.Read4ByteInteger(data, ref index);
            _legId = BaseLayer.Read4ByteInteger(data, ref index);
            _legNumber = BaseLayer.Read4ByteInteger(data, ref index);
            // Strings are read with the same 18 argument that Encode passes to WriteString. Change
            // both sides together.
            _title = BaseLayer.ReadString(data, ref index, 18);
            _location.Decode(data, ref index);
            _notes = BaseLayer.ReadString(data, ref index, 18);
            // The status is assigned to the field directly, so decoding raises no
            // OnLegStatusChanged event.
            _status = (LegStatus)data[index++];
            _time.Decode(data, ref index);
            _externalReference = BaseLayer.ReadString(data, ref index, 18);

            // Actions.
            int legActionCount = BaseLayer.Read2ByteInteger(data, ref index);
            // Decoding replaces any existing actions. The old actions are not unsubscribed from
            // this leg's handler.
            _actions.Clear();
            for (int i = 0; i < legActionCount; ++i)
            {
                // The type byte written by Leg.Encode before each action selects the concrete
                // class. The action's own body repeats its type, and that decoded value wins for
                // the generic classes.
                LegActionTypes legActionType = (LegActionTypes)data[index++];
                ILegAction legAction = CreateLegAction(legActionType);
                // An unknown action type stops the decode. Its body length is not known at this
                // point, so the rest of the buffer cannot be stepped over.
                if (legAction == null)
                {
                    throw new Exception(String.Format("Unknown action type {0}", legActionType));
                }
                legAction.Decode(data, ref index);
                // Actions are added through AddLegAction, so a decoded action whose LegId differs
                // from this leg's makes Decode fail.
                AddLegAction(legAction);
            }

            // Completed actions.
            int completedLegActionCount = BaseLayer.Read2ByteInteger(data, ref index);
            // Completed actions map to their own classes. Types such as BinPickupDrop or Mass use
            // different classes here than in the action list above.
            _completedActions.Clear();
            for (int i = 0; i < completedLegActionCount; ++i)
            {
                LegActionTypes legActionType = (LegActionTypes)data[index++];
                ICompetedAction completedLegAction = CreateCompletedAction(legActionType);
                if (completedLegAction == null)
                {
                    // As with actions, an unknown completed type aborts the decode.
                    throw new Exception(String.Format("Unknown completed action type {0}", legActionType));
                }
                completedLegAction.Decode(data, ref index);
                _completedActions.Add(completedLegAction);
            }

            int previousLegsCount = BaseLayer.Read2ByteInteger(data, ref index);
            _previousCompletedLegs.Clear();
            for (int i = 0; i < previousLegsCount; ++i)
            {
                _previousCompletedLegs.Add(BaseLayer.Read4ByteInteger(data, ref index));
            }
            // Order number defaults to empty for version 1 data, which has no order number field.
            _orderNumber = string.Empty;
            if (version >= 2)
            {
                _orderNumber = BaseLayer.ReadString(data, ref index, 18);
            }

            // Skip forwards, if we encountered some unexpected data, this allows us to step over it.
            int decodeSize = index - beforeDecodeIndex;
            if (expectedSize > decodeSize)
            {
                index += (expectedSize - decodeSize);
            }
        }

        /// <summary>
        /// Encode the leg as bytes into a buffer.
        /// </summary>
        /// <param name="stream">Buffer to encode into.</param>
        public virtual void Encode(MemoryStream stream)
        {
            // The body is written to a separate stream first, because its length must come before
            // it in the output.
            using (MemoryStream headerStream = new MemoryStream())
            {
                headerStream.WriteByte((byte)_legType);
                BaseLayer.Write4ByteInteger(headerStream, _dispatchId);
                BaseLayer.Write4ByteInteger(headerStream, _legId);
                BaseLayer.Write4ByteInteger(headerStream, _legNumber);
                BaseLayer.WriteString(headerStream, _title, 18);
                _location.Encode(headerStream);
                BaseLayer.WriteString(headerStream, _notes, 18);
                headerStream.WriteByte((byte)_status);
                _time.Encode(headerStream);
                BaseLayer.WriteString(headerStream, _externalReference, 18);

                BaseLayer.Write2ByteInteger(headerStream, _actions.Count);
                foreach (ILegAction action in _actions)
                {
                    headerStream.WriteByte((byte)action.LegActionType);
                    action.Encode(headerStream);
                }

                BaseLayer.Write2ByteInteger(headerStream, _completedActions.Count);
                foreach (ICompetedAction action in _completedActions)
                {
                    headerStream.WriteByte((byte)action.LegActionType);
                    action.Encode(headerStream);
                }

                BaseLayer.Write2ByteInteger(headerStream, _previousCompletedLegs.Count);
                foreach (int legToComplete in _previousCompletedLegs)
                {
                    BaseLayer.Write4ByteInteger(headerStream, legToComplete);
                }
                // Always written, which matches the version 2 that Encode writes as the header.
                BaseLayer.WriteString(headerStream, _orderNumber, 18);

                // Header order is version then body length, the order Decode reads them in.
                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)headerStream.Length);
                BaseLayer.CopyStream(headerStream, stream);
            }
        }

        /// <summary>
        /// Compare two legs, used to sort legs using their leg number value.
        /// </summary>
        public int CompareTo(ILeg other)
        {
            // Ordering uses LegNumber only. Legs with equal numbers compare as equal, and a null
            // other is not handled.
            return _legNumber.CompareTo(other.LegNumber);
        }
    }
}
