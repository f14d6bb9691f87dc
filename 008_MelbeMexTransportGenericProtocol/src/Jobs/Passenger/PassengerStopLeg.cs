/*
 * Serialises a passenger stop leg and its per-passenger action in the same length-prefixed,
 * versioned layout. Encode writes the base fields and its own into a scratch stream, then the
 * version, the length and the scratch bytes. Decode reads the header, the base fields and its own,
 * then skips any unread bytes of the block. The leg carries a counted list of PassengerListItem,
 * each encoding itself in turn. The action carries two list references, two ids and a one-byte
 * stop action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger
{
    /// <summary>
    /// A stop leg with a stop id and a counted list of passenger lists. It is not completed
    /// automatically when all of its actions finish.
    /// </summary>
    public class PassengerStopLeg : Leg
    {
        #region Properties

        private int _passengerStopId;

        public int PassengerStopId
        {
            get
            {
                return _passengerStopId;
            }
            set
            {
                _passengerStopId = value;
            }
        }

        private List<PassengerListItem> _passengerLists;

        public List<PassengerListItem> PassengerLists
        {
            get
            {
                return _passengerLists;
            }
            set
            {
                _passengerLists = value;
            }
        }

        #endregion

        /// <summary>
        /// Only version 1 fields exist, so Decode reads them without version checks and relies on
        /// the length skip to pass over anything a newer sender appends.
        /// </summary>
        private int _versionNumber = 1;

        public PassengerStopLeg()
            : base()
        {
            LegType = LegTypes.PassengerStop;

            _passengerLists = new List<PassengerListItem>();

            // Set after base() has run, so it overrides whatever value the base constructor
            // leaves.
            CompleteLegWhenAllActionsAreComplete = false;
        }

        public override void Decode(byte[] data, ref int index)
        {
            int version = BaseLayer.ReadMoreFlag(data, ref index);
            int remainingLength = BaseLayer.ReadMoreFlag(data, ref index);
            int startOfClass = index;
            base.Decode(data, ref index);

            _passengerStopId = BaseLayer.Read4ByteInteger(data, ref index);

            // A 2-byte count, then that many PassengerListItem blocks. The list is cleared first,
            // so a repeat decode replaces its contents.
            int passengerListCount = BaseLayer.Read2ByteInteger(data, ref index);
            _passengerLists.Clear();
            for (int i = 0; i < passengerListCount; i++)
            {
                PassengerListItem passengerListItem = new PassengerListItem();
                passengerListItem.Decode(data, ref index);
                _passengerLists.Add(passengerListItem);
            }

            // Steps over trailing bytes a newer sender may have added.
            int len = index - startOfClass;
            if (remainingLength > len)
            {
                index += remainingLength - len;
            }
        }

        public override void Encode(MemoryStream stream)
        {
            using (MemoryStream m = new MemoryStream())
            {
                // Base fields are written into the scratch stream so that the length header covers
                // them.
                base.Encode(m);

                BaseLayer.Write4ByteInteger(m, _passengerStopId);

                BaseLayer.Write2ByteInteger(m, _passengerLists.Count);
                foreach (PassengerListItem passengerListItem in _passengerLists)
                {
                    passengerListItem.Encode(m);
                }

                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)m.Length);
                BaseLayer.CopyStream(m, stream);
            }
        }
    }

    /// <summary>
    /// Action for one passenger at a stop: passenger and organisation references with their ids,
    /// and the stop action to take.
    /// </summary>
    public class PassengerStopLegAction : LegAction
    {
        #region Properties

        private ListId _passengerListId;

        public ListId PassengerListId
        {
            get
            {
                return _passengerListId;
            }
            set
            {
                _passengerListId = value;
            }
        }

        private int _passengerId;

        public int PassengerId
        {
            get
            {
                return _passengerId;
            }
            set
            {
                _passengerId = value;
            }
        }

        private ListId _organisationListId;

        public ListId OrganisationListId
        {
            get
            {
                return _organisationListId;
            }
            set
            {
                _organisationListId = value;
            }
        }

        private int _organisationId;

        public int OrganisationId
        {
            get
            {
                return _organisationId;
            }
            set
            {
                _organisationId = value;
            }
        }

        private PassengerStopAction _passengerStopAction;

        public PassengerStopAction PassengerStopAction
        {
            get
            {
                return _passengerStopAction;
            }
            set
            {
                _passengerStopAction = value;
            }
        }

        #endregion

        private int _versionNumber = 1;

        public PassengerStopLegAction()
            : base()
        {
            LegActionType = LegActionTypes.PassengerStop;

            _passengerListId = new ListId();
            // -1 is the id value until it is assigned or decoded.
            _passengerId = -1;
            _organisationListId = new ListId();
            _organisationId = -1;
        }

        public override void Decode(byte[] data, ref int index)
        {
            int version = BaseLayer.ReadMoreFlag(data, ref index);
            int remainingLength = BaseLayer.ReadMoreFlag(data, ref index);
            int startOfClass = index;
            base.Decode(data, ref index);

            _passengerListId.Decode(data, ref index);
            _passengerId = BaseLayer.Read4ByteInteger(data, ref index);
            _organisationListId.Decode(data, ref index);
            _organisationId = BaseLayer.Read4ByteInteger(data, ref index);
            // The stop action travels as one byte. Encode casts the enum to byte, so only
            // underlying values 0 to 255 round-trip.
            _passengerStopAction = (PassengerStopAction)data[index++];

            int len = index - startOfClass;
            if (remainingLength > len)
            {
                index += remainingLength - len;
            }
        }

        public override void Encode(MemoryStream stream)
        {
            using (MemoryStream m = new MemoryStream())
            {
                base.Encode(m);

                _passengerListId.Encode(m);
                BaseLayer.Write4ByteInteger(m, _passengerId);
                _organisationListId.Encode(m);
                BaseLayer.Write4ByteInteger(m, _organisationId);
                m.WriteByte((byte)_passengerStopAction);

                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)m.Length);
                BaseLayer.CopyStream(m, stream);
            }
        }
    }
}
