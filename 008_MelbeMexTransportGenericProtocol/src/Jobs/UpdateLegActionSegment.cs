/*
 * Carries one leg action update for a dispatched leg as a segment body, along with an optional
 * completed action and odometer and fuel readings. GetBytes writes the dispatch id, a one-byte leg
 * action type, the leg action, the completed action when the leg action is complete, then odometer
 * and total fuel, and stores the result in Data before calling the base segment. DecodeData
 * reverses this from Data: the type byte picks which leg action and completed action classes to
 * build, and the decoded leg action's status decides whether completed action bytes follow. The
 * constructor that takes a SegmentLayer and Decode both run DecodeData.
 */
using System;
using System.IO;

using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bin;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Recovery;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Trailer;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;

using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Service;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
    /// <summary>
    /// The mobile machine sends this segment to the server to update the current leg action.
    /// </summary>
    public class UpdateLegActionSegment : SegmentLayer
    {
        private int _dispatchId;
        /// <summary>
        /// Both action fields are replaced by new instances on every decode, chosen by the type
        /// byte.
        /// </summary>
        private ILegAction _legAction;
        private ICompetedAction _completedLegAction;

        /// <summary>
        /// The dispatch id of the leg this action belongs to
        /// </summary>
        public int DispatchId
        {
            get { return _dispatchId; }
            set { _dispatchId = value; }
        }

        /// <summary>
        /// The leg action to execute
        /// </summary>
        public ILegAction LegAction
        {
            get { return _legAction; }
            set { _legAction = value; }
        }

        /// <summary>
        /// The completed leg action
        /// </summary>
        public ICompetedAction CompletedLegAction
        {
            get { return _completedLegAction; }
            set { _completedLegAction = value; }
        }

        private int _odometer;

        /// <summary>
        /// Odometer reading in metres
        /// </summary>
        public int Odometer
        {
            get { return _odometer; }
            set { _odometer = value; }
        }

        private int _totalFuel;

        /// <summary>
        /// Total fuel reading in litres * 1000
        /// </summary>
        public int TotalFuel
        {
            get { return _totalFuel; }
            set { _totalFuel = value; }
        }

        /// <summary>
        /// Builds an empty version 1 segment for encoding, with every field at its default.
        /// </summary>
        public UpdateLegActionSegment()
        {
            Version = 1;
            Type = (int)LogisticsSegmentTypes.UpdateLegAction;
        }

        /// <summary>
        /// Reinterprets an already received generic segment as this type. A type mismatch throws
        /// before anything is copied; otherwise Version and Data are taken from the source and
        /// parsed at once, so any exception from parsing surfaces from this constructor.
        /// </summary>
        public UpdateLegActionSegment(SegmentLayer segment)
        {
            if (segment.Type != (int)LogisticsSegmentTypes.UpdateLegAction)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}",
                    LogisticsSegmentTypes.UpdateLegAction, segment.Type));

            Version = segment.Version;
            Type = (int)LogisticsSegmentTypes.UpdateLegAction;
            Data = segment.Data;
            DecodeData();
        }

        /// <summary>
        /// Needs LegAction to be set; its LegActionType goes out as a single byte ahead of its own
        /// encoding so the reader can choose the class to decode with.
        /// </summary>
        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Write4ByteInteger(stream, _dispatchId);
                stream.WriteByte((byte)_legAction.LegActionType);
                _legAction.Encode(stream);

                // The completed action is written only when one is set and the leg action status
                // is Complete or CompleteWithChanges. DecodeData applies the same status test to
                // decide whether to read it, so the two must stay in step. For example, a leg
                // action with any other status writes no completed bytes even when
                // CompletedLegAction is set, and the odometer follows directly.
                if (_completedLegAction != null)
                {
                    if (_legAction.Status == LegActionStatus.Complete || _legAction.Status == LegActionStatus.CompleteWithChanges)
                    {
                        _completedLegAction.Encode(stream);
                    }
                }

                // Odometer and fuel always come last, so their offset depends on whether the
                // completed action was written.
                Write4ByteInteger(stream, _odometer);
                Write4ByteInteger(stream, _totalFuel);

                // Data holds the newly encoded body before base.GetBytes is called to produce the
                // returned bytes.
                Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }

        public override int Decode(byte[] payload)
        {
            // base.Decode runs first and its returned index is passed back unchanged; DecodeData
            // then parses Data on its own.
            int index = base.Decode(payload);
            DecodeData();
            return index;
        }

        private void DecodeData()
        {
            // Parsing starts at zero because it reads Data, which holds only this segment's body.
            int index = 0;
            _dispatchId = Read4ByteInteger(Data, ref index);
            LegActionTypes legActionType = (LegActionTypes)Data[index++];

            // Each type maps to a pair of classes whose Decode layouts must match what the sender
            // encoded. Some types share classes and carry the type themselves: Questions and
            // OutOfSequence pass it to the question actions, and Pickup and Deliver set it on the
            // items actions. Many types pair a plain LegAction with a specialised completed
            // action; for Ticket, the completed action reads a ticket list id, ticket id, fare and
            // ticket type after the base fields.
            switch (legActionType)
            {
                case LegActionTypes.PalletPickup:
                    _legAction = new PalletsPickupAction();
                    _completedLegAction = new PalletsPickupCompletedAction();
                    break;
                case LegActionTypes.PalletDelivery:
                    _legAction = new PalletsDeliveryAction();
                    _completedLegAction = new PalletsDeliveryCompletedAction();
                    break;
                case LegActionTypes.PalletQuestions:
                    _legAction = new PalletsQuestionAction();
                    _completedLegAction = new PalletsQuestionCompletedAction();
                    break;
                case LegActionTypes.Questions:
                case LegActionTypes.OutOfSequence:
                    _legAction = new QuestionAction(legActionType); 
                    _completedLegAction = new QuestionCompletedAction(legActionType);
                    break;
                case LegActionTypes.BinPickup:
                    _legAction = new BinPickupAction();
                    _completedLegAction = new BinPickupCompletedAction();
                    break;
                case LegActionTypes.Recovery:
                    _legAction = new RecoveryLegAction();
                    _completedLegAction = new RecoveryCompletedLegAction();
                    break;
                case LegActionTypes.PassengerStop:
                    _legAction = new PassengerStopLegAction();
                    _completedLegAction = new PassengerStopCompletedLegAction();
                    break;
                // Coupling and Decoupling use the base classes for both halves, with the type set
                // on each.
                case LegActionTypes.Coupling:
                case LegActionTypes.Decoupling:
                    _legAction = new LegAction() { LegActionType = legActionType };
                    _completedLegAction = new CompletedAction() { LegActionType = legActionType };
                    break;
                case LegActionTypes.BinPickupDrop:
                    _legAction = new LegAction() { LegActionType = legActionType };
                    _completedLegAction = new BinDropCompletedAction();
                    break;
                case LegActionTypes.BinTransferStation:
                    _legAction = new LegAction() { LegActionType = legActionType };
                    _completedLegAction = new BinTransferStationCompletedAction();
                    break;
                case LegActionTypes.TagLocation:
                    _legAction = new LegAction() { LegActionType = legActionType };
                    _completedLegAction = new TagLocationCompletedAction();
                    break;
                case LegActionTypes.Pickup:
                case LegActionTypes.Deliver:
                    _legAction = new ItemsLegAction() { LegActionType = legActionType };
                    _completedLegAction = new ItemsCompletedLegAction() { LegActionType = legActionType };
                    break;
                // TrailerLegAction adds a four-byte trailer id after the base leg action fields;
                // the completed half is a base CompletedAction.
                case LegActionTypes.AddTrailer:
                case LegActionTypes.DropTrailer:
                    _legAction = new TrailerLegAction() { LegActionType = legActionType };
                    _completedLegAction = new CompletedAction() { LegActionType = legActionType };
                    break;
                case LegActionTypes.Service:
                    _legAction = new ServiceLegAction();
                    _completedLegAction = new ServiceCompletedLegAction();
                    break;
                case LegActionTypes.Mass:
                    _legAction = new LegAction() { LegActionType = legActionType };
                    _completedLegAction = new MassCompletedLegAction();
                    break;
                case LegActionTypes.Alert:
                    _legAction = new AlertLegAction();
                    _completedLegAction = new CompletedAction() { LegActionType = legActionType };
                    break;
                case LegActionTypes.Container:
                    _legAction = new ContainerLegAction();
                    _completedLegAction = new CompletedAction() { LegActionType = legActionType };
                    break;
                case LegActionTypes.Photo:
                    _legAction = new LegAction() { LegActionType = legActionType };
                    _completedLegAction = new PhotoCompletedLegAction();
                    break;
                case LegActionTypes.Ticket:
                    _legAction = new LegAction() { LegActionType = legActionType };
                    _completedLegAction = new TicketCompletedLegAction();
                    break;
                case LegActionTypes.ConcreteLoad:
                    _legAction = new ProductLegAction() { LegActionType = legActionType };
                    _completedLegAction = new ProductsCompletedLegAction();
                    break;
                case LegActionTypes.ConcretePour:
                    _legAction = new ProductLegAction() { LegActionType = legActionType };
                    _completedLegAction = new ProductsCompletedLegAction();
                    break;
                case LegActionTypes.PalletTransfer:
                    _legAction = new LegAction() { LegActionType = legActionType };
                    _completedLegAction = new PalletTransferCompletedAction();
                    break;
                case LegActionTypes.AddAsset:
                case LegActionTypes.DropAsset:
                    _legAction = new TrackableAssetLegAction() { LegActionType = legActionType };
                    _completedLegAction = new TrackableAssetCompletedLegAction() { LegActionType = legActionType };
                    break;
            }

            // The leg action is decoded first because its Status decides whether completed action
            // bytes follow.
            _legAction.Decode(Data, ref index);

            if (_legAction.Status == LegActionStatus.Complete || _legAction.Status == LegActionStatus.CompleteWithChanges)
            {
                _completedLegAction.Decode(Data, ref index);
            }
            else
            {
                // For any other status, the instance built by the switch is discarded and
                // CompletedLegAction reads as null.
                _completedLegAction = null;
            }

            // These two reads continue from wherever the previous reads left the index, matching
            // the order used in GetBytes.
            _odometer = Read4ByteInteger(Data, ref index);
            _totalFuel = Read4ByteInteger(Data, ref index);
        }

    }
}
