using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common
{
    /// <summary>
    /// Defines the way in which a group of questions will be validated
    /// </summary>
    public class QuestionGroupValidation: IPacketEncode
    {
        /// <summary>
        /// Tell the driver to drive the toostream output from now until we know this leg has completed
        /// </summary>
		public static readonly int DRIVE_OUTPUT_UNTIL_LEG_IS_COMPLETE;

        private QuestionGroupResultTypes _resultType;

        /// <summary>
        /// The type of result to use for the Toostream(s)
        /// </summary>
        public QuestionGroupResultTypes ResultType
        {
            get { return _resultType; }
            set { _resultType = value; }
        }

        private int _resultTimeLength;

        /// <summary>
        /// How long until Toostream 2 activates, after Toostream 1 would typically finishes outputting.
        /// </summary>
        public int ResultTimeLength
        {
            get { return _resultTimeLength; }
            set { _resultTimeLength = value; }
        }

        private List<QuestionValidation> _validations;

        /// <summary>
        /// A list of question validations
        /// </summary>
        public List<QuestionValidation> Validations
        {
            get { return _validations; }
            set { _validations = value; }
        }
        private int versionNumber = 1;

        /// <summary>
        /// Default constructor
        /// </summary>
        public QuestionGroupValidation()
        {
            // The list is ready for Decode to fill and for Encode to count.
            _validations = new List<QuestionValidation>();
        }

        /// <summary>
        /// Decode the contents
        /// </summary>
        public void Decode(byte[] data, ref int index)
        {
            // read version
            int packetVersion = BaseLayer.ReadMoreFlag(data, ref index);

            // read our structure size
            int structureSize = BaseLayer.ReadMoreFlag(data, ref index);

            int startIndex = index;

            // The result type takes one byte, so QuestionGroupResultTypes values must stay within
            // 0 to 255.
            _resultType = (QuestionGroupResultTypes)data[index++];
            _resultTimeLength = BaseLayer.Read4ByteInteger(data, ref index);

            // A two-byte count of validations. Each one carries its own version and size header.
            int count = BaseLayer.Read2ByteInteger(data, ref index);
            // Cleared so that decoding into a reused instance does not accumulate validations.
            _validations.Clear();
            for (int i = 0; i < count; i++)
            {
                QuestionValidation val = new QuestionValidation();
                val.Decode(data, ref index);

                _validations.Add(val);
            }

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
        public void Encode(MemoryStream stream)
        {
            using (MemoryStream localStream = new MemoryStream())
            {
                // The write order must mirror Decode: result type byte, four-byte time length,
                // two-byte count, then the validations.
                localStream.WriteByte((byte)_resultType);
                BaseLayer.Write4ByteInteger(localStream, _resultTimeLength);

                BaseLayer.Write2ByteInteger(localStream, _validations.Count);
                foreach (QuestionValidation val in _validations)
                {
                    val.Encode(localStream);
                }

                // Write the version of the packet
                BaseLayer.WriteMoreFlag(stream, versionNumber);

                // Write in our size.
                // When we get decoded, if we've got extra bytes we want to know about
                // them, so we skip over them correctly!
                BaseLayer.WriteMoreFlag(stream, (int)localStream.Length);
                BaseLayer.CopyStream(localStream, stream);
            }
        }
    }
}
