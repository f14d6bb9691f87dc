using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    /// <summary>
    /// Defect Type Item for Defect Type Lists
    /// </summary>
    public class DefectTypeItem : ListItem
    {
        /// <summary>
        /// Version 2 added the severity id and version 3 the nullable inspectable flag. Decode
        /// reads only what the sent version carries.
        /// </summary>
        private int _versionNumber = 3; // Current Defect Type Item Version Number

        private int _parentItemUniqueID;
        private int _severityItemUniqueID;
        private Boolean? _inspectable;

        #region Getters & Setters
        public int ParentItemUniqueID
        {
            get { return _parentItemUniqueID; }
            set { _parentItemUniqueID = value; }
        }

        public int SeverityItemUniqueID
        {
            get { return _severityItemUniqueID; }
            set { _severityItemUniqueID = value; }
        }

        public bool? Inspectable
        {
            get { return _inspectable; }
            set { _inspectable = value; }
        }

        #endregion


        #region IPacketEncode Members

        /// <summary>
        /// Decoding binary data into an object
        /// </summary>
        /// <see cref="MelbeMex.Transport.GenericProtocol.IPacketEncode.Decode"/>
        public override void Decode(byte[] data, ref int index)
        {
            // Unlike most items here, the version read decides which fields are present.
            int versionNumber = BaseLayer.ReadMoreFlag(data, ref index); // Version number - Leave this off until we actually have a reason to use it
            int payloadLength = BaseLayer.ReadMoreFlag(data, ref index);
            int originalIndex = index; // Get the index AFTER we have read in the version number and data length

            /** Decode Code **/
            base.Decode(data, ref index);

            _parentItemUniqueID = BaseLayer.Read4ByteInteger(data, ref index);

            // For a version 1 item the severity id is not read and keeps whatever value this
            // instance already held. The same applies to Inspectable below version 3.
            if (versionNumber > 1)
            {
                _severityItemUniqueID = BaseLayer.Read4ByteInteger(data, ref index);
            }

            if (versionNumber >= 3)
            {
                _inspectable = BaseLayer.ReadNullableBool(data, ref index);
            }

            if (payloadLength > (index - originalIndex)) // If we have not decoded in the entire payload, increment our index by the difference
            {
                index += ((int)payloadLength - (index - originalIndex));
            }
        }

        /// <summary>
        /// Encoding DefectTypeItem object into binary data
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
                BaseLayer.Write4ByteInteger(memStream, _parentItemUniqueID);

                // With _versionNumber at 3 both blocks are always written. The checks mirror the
                // decoder, so lowering the version drops the matching fields.
                if (_versionNumber > 1)
                {
                    BaseLayer.Write4ByteInteger(memStream, _severityItemUniqueID);
                }

                if (_versionNumber >= 3)
                {
                    BaseLayer.WriteNullableBool(memStream, _inspectable);
                }

                /** END OF NEXT BIT OF CODE **/
                BaseLayer.WriteMoreFlag(stream, _versionNumber); // Write out the version number

                BaseLayer.WriteMoreFlag(stream, (int)memStream.Length); // Write out the payload length

                BaseLayer.CopyStream(memStream, stream); // Write out the data
            }
        }

        #endregion
    }
}
