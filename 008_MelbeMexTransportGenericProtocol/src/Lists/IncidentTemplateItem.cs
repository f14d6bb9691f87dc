using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    /// <summary>
    /// Version 1: Added Version Number, Payload Length
    /// Version 2: Added Associated type
    /// </summary>
    public class IncidentTemplateItem : ListItem
    {
        // Version 2: Added Association Type
        // Version 1: Added Version Number, Payload length

        private int _versionNumber = 2;

        #region Getters & Setters

        private int _questionListId;
        private string _instructions;
        private AssociationType _associationType;

        public int QuestionListId
        {
            get { return _questionListId; }
            set { _questionListId = value; }
        }

        public string Instructions
        {
            get { return _instructions; }
            set { _instructions = value; }
        }

        public AssociationType AssociationType
        {
            get { return _associationType; }
            set { _associationType = value; }
        }

        #endregion

        #region IPacketEncode Members

        /// <summary>
        /// Decoding binary data into an object
        /// </summary>
        /// <see cref="MelbeMex.Transport.GenericProtocol.IPacketEncode.Decode"/>
        public override void Decode(byte[] data, ref int index)
        {
            // The version decides whether the association type is present.
            int versionNumber = BaseLayer.ReadMoreFlag(data, ref index); // Version number
            int payloadLength = BaseLayer.ReadMoreFlag(data, ref index);
            int originalIndex = index; // Get the index AFTER we have read in the version number and data length

            /** Decode Code **/
            base.Decode(data, ref index);

            this.QuestionListId = BaseLayer.Read4ByteInteger(data, ref index);
            // Encode passes the same 18 to WriteString. Both sides must agree or every following
            // field shifts.
            this.Instructions = BaseLayer.ReadString(data, ref index, 18);

            if (versionNumber >= 2)
            {
                // Sent as a more-flag integer holding the byte value of the enum; Encode casts
                // through byte the same way.
                _associationType = (AssociationType)(byte)BaseLayer.ReadMoreFlag(data, ref index);
            }
            else
            {
                // Version 1 items carry no association, so they are treated as Vehicle.
                _associationType = AssociationType.Vehicle;
            }
        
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
                BaseLayer.Write4ByteInteger(memStream, this.QuestionListId);
                BaseLayer.WriteString(memStream, this.Instructions, 18);
                // Always written, since this encoder sends version 2.
                BaseLayer.WriteMoreFlag(memStream, (int)(byte)this.AssociationType);
                /** END OF NEXT BIT OF CODE **/

                BaseLayer.WriteMoreFlag(stream, _versionNumber); // Write out the version number

                // Example: a body of 25 bytes writes 25 here. A reader that consumes only 21 skips
                // the remaining 4.
                BaseLayer.WriteMoreFlag(stream, (int)memStream.Length); // Write out the payload length

                BaseLayer.CopyStream(memStream, stream); // Write out the data
            }
        }

        #endregion
    }
}
