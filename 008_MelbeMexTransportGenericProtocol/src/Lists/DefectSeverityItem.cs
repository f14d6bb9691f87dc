using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    /// <summary>
    /// Severity Item for Defect Severity List
    /// </summary>
    public class DefectSeverityItem : ListItem
    {
        private int _versionNumber = 1; // Current Defect Severity Item Version Number

        private byte _severityLevel;

        private Boolean _stopWork;

        private string _instructions;

        #region Getters & Setters
        public byte SeverityLevel
        {
            get { return _severityLevel; }
            set { _severityLevel = value; }
        }

        public bool StopWork
        {
            get { return _stopWork; }
            set { _stopWork = value; }
        }

        public string Instructions
        {
            get { return _instructions; }
            set { _instructions = value; }
        }
        #endregion


        #region IPacketEncode Members

        /// <summary>
        /// Decoding binary data into an object
        /// </summary>
        /// <see cref="MelbeMex.Transport.GenericProtocol.IPacketEncode.Decode"/>
        public override void Decode(byte[] data, ref int index)
        {
            // The version is read but not used, so every version is decoded with the same layout.
            // Newer trailing fields are skipped through the payload length.
            BaseLayer.ReadMoreFlag(data, ref index); // Version number - Leave this off until we actually have a reason to use it
            int payloadLength = BaseLayer.ReadMoreFlag(data, ref index);
            int originalIndex = index; // Get the index AFTER we have read in the version number and data length
                                       /** Decode Code **/
            base.Decode(data, ref index);

            // After the base ListItem fields the order is severity byte, stop-work flag,
            // instructions. Encode must write the same order.
            _severityLevel = data[index++];

            _stopWork = BaseLayer.ReadBool(data, ref index);

            _instructions = BaseLayer.ReadString(data, ref index);

            // Example: payloadLength 20 with 17 bytes consumed moves index on by 3.
            if (payloadLength > (index - originalIndex)) // If we have not decoded in the entire payload, increment our index by the difference
            {
                index += ((int)payloadLength - (index - originalIndex));
            }
        }

        /// <summary>
        /// Encoding object into binary data
        /// </summary>
        /// <see cref="MelbeMex.Transport.GenericProtocol.IPacketEncode.Encode"/>
        public override void Encode(MemoryStream stream)
        {
            // Using a temporary memory stream so that we can buffer the bytes and determine
            // their length for the binary to decode.
            using (MemoryStream memStream = new MemoryStream())
            {
                // Standard encoding code
                base.Encode(memStream);

                /** PUT THE NEXT BIT OF CODE HERE **/
                memStream.WriteByte(_severityLevel);

                BaseLayer.WriteBool(memStream, _stopWork);

                BaseLayer.WriteString(memStream, _instructions);

                /** END OF NEXT BIT OF CODE **/
                BaseLayer.WriteMoreFlag(stream, _versionNumber); // Write out the version number

                // The length covers only the buffered body, not the version and length fields
                // themselves.
                BaseLayer.WriteMoreFlag(stream, (int)memStream.Length); // Write out the payload length

                BaseLayer.CopyStream(memStream, stream); // Write out the data
            }
        }

        #endregion
    }
}
