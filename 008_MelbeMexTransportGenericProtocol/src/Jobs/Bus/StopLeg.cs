using System.IO;
using static MelbeMex.Transport.GenericProtocol.BaseLayer;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus
{
    /// <summary>
    /// Creates a leg based on a stop.
    /// </summary>
    public class StopLeg : Leg
    {
	    private int _versionNumber = 1;
			
			
        public int StopId
        {
            get { return _stopId; }
            set { _stopId = value; }
        }

        private int _stopId;

        /// <summary>
        /// Creates an empty container
        /// </summary>
        public StopLeg() : base()
        {
            LegType = LegTypes.Stop;
            // A stop leg is not completed automatically when its actions finish.
            CompleteLegWhenAllActionsAreComplete = false;
        }

        public override void Decode(byte[] data, ref int index)
        {
            ///// If this version is larger the here will be the size of the the container
            int versionNumberToCheck = ReadMoreFlag(data, ref index);
            // The body length is kept so that any trailing fields from a newer version can be
            // skipped.
            int headerByteSize = ReadMoreFlag(data, ref index);
            int start = index;

            base.Decode(data, ref index);
						
            // The stop id is the last field this version knows; anything after it lies within the
            // skip below.
            _stopId = Read4ByteInteger(data, ref index);
						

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
                // The stop id follows the base leg fields; Decode reads them in the same order.
                Write4ByteInteger(temp, _stopId);
				
                //// Always force the version number into the job body!
                WriteMoreFlag(stream, _versionNumber);
                // This length prefix is what allows an older reader to skip over fields added
                // later.
                WriteMoreFlag(stream, (int)temp.Length); //// this should never be greater than an unsigned short
                CopyStream(temp, stream);
            }
        }

    }
}
