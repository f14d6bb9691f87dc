using System.IO;
using static MelbeMex.Transport.GenericProtocol.BaseLayer;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus
{
    /// <summary>
    /// Completed action for ticket leg action.
    /// </summary>
    public class TicketCompletedLegAction : CompletedAction
    {
        private int _versionNumber = 1;
        private ListId _ticketListId;
        private int _ticketId;
        private float _fare;
        private TicketTypes _ticketType;

        /// <summary>
        /// The id of the ticket list the ticket belongs to.
        /// </summary>
        public ListId TicketListId
        {
            get { return _ticketListId; }
            set { _ticketListId = value; }
        }

        /// <summary>
        /// The id of the ticket.
        /// </summary>
        public int TicketId
        {
            get { return _ticketId; }
            set { _ticketId = value; }
        }

        /// <summary>
        /// The fare for the ticket in cents
        /// </summary>
        public float Fare
        {
            get { return _fare; }
            set { _fare = value; }
        }

        /// <summary>
        /// The type of ticket
        /// </summary>
        public TicketTypes TicketType
        {
            get { return _ticketType; }
            set { _ticketType = value; }
        }

        /// <summary>
        /// Instantiates a ticket completed leg action for decoding.
        /// </summary>
        public TicketCompletedLegAction()
        {
            LegActionType = LegActionTypes.Ticket;
            _ticketListId = new ListId();
            // Starts as Unknown until Decode sets it, so a fresh action does not carry a real
            // ticket type.
            _ticketType = TicketTypes.Unknown;
        }

        public override void Decode(byte[] data, ref int index)
        {
            ///// If this version is larger the here will be the size of the the container
            int versionNumberToCheck = ReadMoreFlag(data, ref index);
            int headerByteSize = ReadMoreFlag(data, ref index);
            int start = index;

            base.Decode(data, ref index);
            _ticketListId.Decode(data, ref index);
            _ticketId = Read4ByteInteger(data, ref index);
            // The fare is sent as a raw float, unlike the costs in the service classes, which are
            // scaled to integers.
            _fare = ReadFloat(data, ref index);
            // The ticket type travels as a single byte, so its values must stay within 0 to 255.
            byte ticketTypeByte = data[index++];
            _ticketType = ticketTypeByte == unchecked((byte)TicketTypes.Unknown) ? TicketTypes.Unknown : (TicketTypes)ticketTypeByte;

            int headerDecoded = index - start;
            if (headerByteSize > headerDecoded)
            {
                //// We have received a larger header then we know about so decode the remaining
                //// and skip over them
                index = index + (headerByteSize - headerDecoded);
            }
        }

        public override void Encode(MemoryStream stream)
        {
            using (MemoryStream temp = new MemoryStream())
            {
                // Field order is base fields, list id, ticket id, fare, then type, mirroring
                // Decode.
                base.Encode(temp);
                _ticketListId.Encode(temp);
                Write4ByteInteger(temp, _ticketId);
                WriteFloat(temp, _fare);
                // Only the low byte of the enum is sent; larger values would be cut off.
                temp.WriteByte((byte) _ticketType);

                //// Always force the version number into the job body!
                WriteMoreFlag(stream, _versionNumber);
                WriteMoreFlag(stream, (int) temp.Length); //// this should never be greater than an unsigned short
                CopyStream(temp, stream);
            }
        }
    }
}
