using System.IO;
using static MelbeMex.Transport.GenericProtocol.BaseLayer;

using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus
{
    /// <summary>
    /// Defines a bus job be specifying a stop list and a ticket list.
    /// </summary>
    public class BusJob : Job
    {
        /// <summary>
        /// Written ahead of the body on every encode so that a newer reader can tell which layout
        /// it received.
        /// </summary>
        private int _versionNumber = 1;

        /// <summary>
        /// The list of stops.
        /// </summary>
        public ListId StopListId
        {
            get { return _stopListId; }
            set { _stopListId = value; }
        }

        /// <summary>
        /// The list of tickets.
        /// </summary>
        public ListId TicketListId
        {
            get { return _ticketListId; }
            set { _ticketListId = value; }
        }

        /// <summary>
        /// Only create manually messages when the driver taps the create button.
        /// </summary>
        public bool CreateManualStops
        {
            get { return _createManualStops; }
            set { _createManualStops = value; }
        }

        /// <summary>
        /// The minimum distance between stops in metres.
        /// </summary>
        public int MinDistanceBetweenStops
        {
            get { return _minDistanceBetweenStops; }
            set { _minDistanceBetweenStops = value; }
        }

        /// <summary>
        /// The arrival radius to use for the stops in this job in metres
        /// </summary>
        public int DefaultRadiusForStop
        {
            get { return _defaultRadius; }
            set { _defaultRadius = value; }
        }

        private ListId _stopListId;
        private ListId _ticketListId;
        private bool _createManualStops;
        private int _minDistanceBetweenStops;
        private int _defaultRadius;
        private string _singleTicketHeader;

        /// <summary>
        /// The header string to use on the single ticket form when there is a single ticket template
        /// </summary>
        public string SingleTicketHeader
        {
            get { return _singleTicketHeader; }
            set { _singleTicketHeader = value; }
        }

        /// <summary>
        /// Creates an empty job for decoding.
        /// </summary>
        public BusJob()
            : base()
        {
            JobType = JobTypes.Bus;
            // The list ids and header are created up front so that Decode can fill them in place
            // and Encode never meets a null.
            _stopListId = new ListId();
            _ticketListId = new ListId();
            _singleTicketHeader = System.String.Empty;
            // Bus jobs are not closed automatically when their legs finish.
            CompleteJobWhenAllLegsAreComplete = false;
        }

        public override void Decode(byte[] data, ref int index)
        {
            ///// If this version is larger the here will be the size of the the container
            int versionNumberToCheck = ReadMoreFlag(data, ref index);
            // Byte length of the body that follows; used below to skip fields added by a newer
            // writer.
            int headerByteSize = ReadMoreFlag(data, ref index);
            int start = index;

            // The base job fields come first in the body, before any bus-specific fields.
            base.Decode(data, ref index);
            _stopListId.Decode(data, ref index);
            _ticketListId.Decode(data, ref index);
            _createManualStops = ReadBool(data, ref index);
            _minDistanceBetweenStops = Read4ByteInteger(data, ref index);
            _defaultRadius = Read4ByteInteger(data, ref index);
            _singleTicketHeader = ReadString(data, ref index, (byte)ExtendedTypes.UTF8StringStandardLength);
            

            // For example, a 40-byte header where this code reads 34 bytes leaves the index 6
            // bytes further on, at the next record.
            int headerDecoded = index - start;
            if (headerByteSize > headerDecoded)
            {
                //// We have received a larger header then we know about so decode the remaining
                //// and skip over them
                index = index + (headerByteSize - headerDecoded);
            }

            // Runs after the index has been moved to the end of the record, so the job status is
            // checked against the fully decoded fields.
            CheckJobStatus();
        }

        public override void Encode(MemoryStream stream)
        {
            // The body goes into a temporary stream first because its length has to be written
            // before it.
            using (MemoryStream temp = new MemoryStream())
            {
                base.Encode(temp);
                _stopListId.Encode(temp);
                _ticketListId.Encode(temp);
                WriteBool(temp, _createManualStops);
                Write4ByteInteger(temp, _minDistanceBetweenStops);
                Write4ByteInteger(temp, _defaultRadius);
                WriteString(temp, _singleTicketHeader, (byte)ExtendedTypes.UTF8StringStandardLength);
                //// Always force the version number into the job body!
                WriteMoreFlag(stream, _versionNumber);
                // The body length written here must equal the bytes that CopyStream writes next,
                // or readers will skip to the wrong place.
                WriteMoreFlag(stream, (int)temp.Length); //// this should never be greater than an unsigned short
                CopyStream(temp, stream);
            }
        }
    }
}
