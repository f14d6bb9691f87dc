using System.IO;
using static MelbeMex.Transport.GenericProtocol.BaseLayer;

using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common;


namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Trailer
{
    /// <summary>
    /// Describes a leg action for add and drop trailers
    /// </summary>
    public class TrailerLegAction : LegAction
    {
        /// <summary>
        /// The ID of the trailer
        /// </summary>
        public int TrailerId
        {
            get { return _trailerId; }
            set { _trailerId = value; }
        }

        private int _trailerId;

        private int _versionNumber = 1;


        /// <summary>
        /// Creates an empty leg action ready for decoding
        /// </summary>
        public TrailerLegAction()
            : base()
        {
            
        }

        public override void Decode(byte[] data, ref int index)
        {
            int versionNumberToCheck = ReadMoreFlag(data, ref index);
            // Size of the body that follows, used below to skip trailing fields from a newer
            // version.
            int headerByteSize = ReadMoreFlag(data, ref index);
            int start = index;

            base.Decode(data, ref index);
            // The trailer id comes after the base leg action fields.
            _trailerId = Read4ByteInteger(data, ref index);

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
                base.Encode(temp);

                // It must come after the base fields to match Decode.
                Write4ByteInteger(temp, _trailerId);

                //// Always force the version number into the job body!
                WriteMoreFlag(stream, _versionNumber);
                // The length written must equal the bytes copied next, so readers can skip fields
                // they do not know.
                WriteMoreFlag(stream, (int)temp.Length); //// this should never be greater than an unsigned short
                CopyStream(temp, stream);
            }
        }
    }
}
