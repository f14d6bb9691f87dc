using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    /// <summary>
    /// List item naming a defect type list and a question list by id. Each id is sent as a 4-byte
    /// integer after the base ListItem fields.
    /// </summary>
    public class DefectTemplateItem : ListItem
    {
        private int _versionNumber = 1; // Current DefectTemplateItem Version Number

        private int _defectTypeListID;
        private int _questionListId;
        
        #region Getters & Setters
        public int DefectTypeListID
        {
            get { return _defectTypeListID; }
            set { _defectTypeListID = value; }
        }

        public int QuestionListId
        {
            get { return _questionListId; }
            set { _questionListId = value; }
        }
	    #endregion
    
        #region IPacketEncode Members

        /// <summary>
        /// Decoding binary data into a DefectTemplateItem object
        /// </summary>
        /// <see cref="MelbeMex.Transport.GenericProtocol.IPacketEncode.Decode"/>
        public override void Decode(byte[] data, ref int index)
        {
            // The version is not checked; both ids are always read.
            BaseLayer.ReadMoreFlag(data, ref index); // Version number - Leave this off until we actually have a reason to use it
            int payloadLength = BaseLayer.ReadMoreFlag(data, ref index);
            int originalIndex = index; // Get the index AFTER we have read in the version number and data length
            /** Decode Code **/
            base.Decode(data, ref index);

            // Read in the order Encode writes them. Swapping the two would mix up the ids without
            // raising any error.
            this.DefectTypeListID = BaseLayer.Read4ByteInteger(data, ref index);
            this.QuestionListId = BaseLayer.Read4ByteInteger(data, ref index);

            if (payloadLength > (index - originalIndex)) // If we have not decoded in the entire payload, increment our index by the difference
            {
                index += ((int)payloadLength - (index - originalIndex));
            }
        }

        /// <summary>
        /// Encoding DefectTemplateItem object into binary data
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
                BaseLayer.Write4ByteInteger(memStream, this.DefectTypeListID);
                BaseLayer.Write4ByteInteger(memStream, this.QuestionListId);
                /** END OF NEXT BIT OF CODE **/
                BaseLayer.WriteMoreFlag(stream, _versionNumber); // Write out the version number

                // The decoder uses this length to skip trailing bytes it does not know, so it must
                // cover the whole body.
                BaseLayer.WriteMoreFlag(stream, (int)memStream.Length); // Write out the payload length

                BaseLayer.CopyStream(memStream, stream); // Write out the data
            }
        }

        #endregion
    }
}
