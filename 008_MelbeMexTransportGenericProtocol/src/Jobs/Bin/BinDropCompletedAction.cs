using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bin
{
    /// <summary>
    /// A completed action for picking up a bin
    /// </summary>
    public class BinDropCompletedAction : CompletedAction
    {
        private string _docketNumber;

        /// <summary>
        /// The Docket number at this leg
        /// </summary>
        public string DocketNumber
        {
            get { return _docketNumber; }
            set { _docketNumber = value; }
        }

		int _versionNumber = 1;

        /// <summary>
        /// Default constructor
        /// </summary>
        public BinDropCompletedAction() : base()
        {
            LegActionType = LegActionTypes.BinPickupDrop;
            // The docket starts as an empty string, so a new instance encodes an empty docket.
            _docketNumber = string.Empty;
        }

        /// <summary>
        /// Decode the contents
        /// </summary>
        public override void Decode(byte[] data, ref int index)
        {
            // read version
            int packetVersion = BaseLayer.ReadMoreFlag(data, ref index);

            // read our structure size
            int structureSize = BaseLayer.ReadMoreFlag(data, ref index);

            // The byte count starts after the headers and includes the base class fields.
            int startIndex = index;

            // base class
            base.Decode(data, ref index);

            // The docket comes after all of the base class fields, matching Encode.
            _docketNumber = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);

            // Calculate how many bytes we read
            int actualRead = index - startIndex;

            // Based on a provided size, we need to skip an bytes that are in the packet
            // that we don't know about!
            if (structureSize > actualRead)
            {
                index += (structureSize - actualRead);
            }
        }

        /// <summary>
        /// Encode our packet
        /// </summary>
        public override void Encode(MemoryStream stream)
        {
            using (MemoryStream localStream = new MemoryStream())
            {                
                base.Encode(localStream);

                BaseLayer.WriteString(localStream, _docketNumber, BaseLayer.NO_MAX_LENGTH);

                // Write the version of the packet
                BaseLayer.WriteMoreFlag(stream, _versionNumber);

                // Write in our size.
                // When we get decoded, if we've got extra bytes we want to know about
                // them, so we skip over them correctly!
                BaseLayer.WriteMoreFlag(stream, (int)localStream.Length);
                BaseLayer.CopyStream(localStream, stream);
            }
        }
    }
}
