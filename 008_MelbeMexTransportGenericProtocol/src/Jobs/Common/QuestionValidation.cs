using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common
{
    /// <summary>
    /// Defines the answer to a question.
    /// </summary>
    public class QuestionValidation: IPacketEncode
    {
        private string _questionExtRef;

        /// <summary>
        /// External Reference for this question
        /// </summary>
        public string QuestionExtRef
        {
            get { return _questionExtRef; }
            set { _questionExtRef = value; }
        }

        private string _answer;

        /// <summary>
        /// The supplied answer
        /// </summary>
        public string Answer
        {
            get { return _answer; }
            set { _answer = value; }
        }

        private string _overrideCode;

        /// <summary>
        /// The code that we use to query against according to our supplied answer
        /// </summary>
        public string OverrideCode
        {
            get { return _overrideCode; }
            set { _overrideCode = value; }
        }
        

        private string _errorMessage;

        /// <summary>
        /// When our answer is no good, this is the meaningful error message
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }
        private int versionNumber = 1;

        /// <summary>
        /// Decode the contents
        /// </summary>
        public void Decode(byte[] data, ref int index)
        {
            // read version
            int packetVersion = BaseLayer.ReadMoreFlag(data, ref index);

            // read our structure size
            int structureSize = BaseLayer.ReadMoreFlag(data, ref index);

            // The byte count starts after the headers, because the written size covers only the
            // four strings.
            int startIndex = index;

            // The four strings come in a fixed order with no presence flags. All four are always
            // written, so a reader expects all four.
            _questionExtRef = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            _answer = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            _overrideCode = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            _errorMessage = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);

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
            // The body is built first so its length can go in the size header that comes before
            // it.
            using (MemoryStream localStream = new MemoryStream())
            {
                BaseLayer.WriteString(localStream, _questionExtRef, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(localStream, _answer, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(localStream, _overrideCode, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(localStream, _errorMessage, BaseLayer.NO_MAX_LENGTH);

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
