using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    /// <summary>
    /// Version 1 - Added Version Number, Payload Length
    /// </summary>
    public class DefectTypeList : List
    {
        /// <summary>
        /// Version written in the header; Decode reads it but ignores it.
        /// </summary>
        private int _versionNumber = 1;

        private int _defectSeverityListId;

        /// <summary>
        /// Fixes the list type to DefectType for the base List.
        /// </summary>
        public DefectTypeList()
            : base(ListTypes.DefectType)
        {
        }

        public int DefectSeverityListId
        {
            get { return _defectSeverityListId; }
            set { _defectSeverityListId = value; }
        }

        /// <summary>
        /// Decoding binary data into an object
        /// </summary>
        public override void Decode(byte[] data, ref int index)
        {
            BaseLayer.ReadMoreFlag(data, ref index); // Version number
            int payloadLength = BaseLayer.ReadMoreFlag(data, ref index);
            int originalIndex = index; // Get the index AFTER we have read in the version number and data length

            // The base List fields come first, then the severity list id. Encode writes the same
            // order.
            base.Decode(data, ref index);

            _defectSeverityListId = BaseLayer.Read4ByteInteger(data, ref index);

            // Example: payloadLength 30 with 26 bytes consumed skips 4 trailing bytes this decoder
            // does not know.
            if (payloadLength > (index - originalIndex)) // If we have not decoded in the entire payload, increment our index by the difference
            {
                index += ((int)payloadLength - (index - originalIndex));
            }
        }

        /// <summary>
        /// Encoding object into binary data
        /// </summary>
        public override void Encode(MemoryStream stream)
        {
            // Using a temporary memory stream so that we can buffer the bytes and determine
            // their length for the binary to decode.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // Standard encoding code
                base.Encode(memoryStream);

                /** PUT THE NEXT BIT OF CODE HERE **/
                BaseLayer.Write4ByteInteger(memoryStream, _defectSeverityListId);
                /** END OF NEXT BIT OF CODE **/

                BaseLayer.WriteMoreFlag(stream, _versionNumber); // Write out the version number

                BaseLayer.WriteMoreFlag(stream, (int)memoryStream.Length); // Write out the payload length

                BaseLayer.CopyStream(memoryStream, stream); // Write out the data;
            }
        }
    }
}
