/*
 * Serializes a question list: the base list data plus a signature-required flag and a one-byte
 * question list type, framed by a version number and body length. Both constructors tie the base
 * list to ListTypes.Questions and default the question list type to Generic.
 */
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    public class QuestionList : List
    {
        #region members
        private bool _signatureRequired;
        private QuestionListTypes _questionListType;
        private int _versionNumber = 1;

        public bool SignatureRequired
        {
            get { return _signatureRequired; }
            set { _signatureRequired = value; }
        }
        public QuestionListTypes QuestionListType
        {
            get { return _questionListType; }
            set { _questionListType = value; }
        }
        #endregion
        #region constructors
        public QuestionList()
            : base(ListTypes.Questions)
        {
            _questionListType = QuestionListTypes.Generic;
        }

        public QuestionList(bool signatureRequired)
            : base(ListTypes.Questions)
        {
            _signatureRequired = signatureRequired;
            _questionListType = QuestionListTypes.Generic;
        }
        #endregion
        #region helper methods
        public override void Decode(byte[] data, ref int index)
        {
            BaseLayer.ReadMoreFlag(data, ref index);       // version
            var length = BaseLayer.ReadMoreFlag(data, ref index); // length
            var startingPos = index;
            base.Decode(data, ref index);
            _signatureRequired = BaseLayer.ReadBool(data, ref index);
            // The type is stored as a single raw byte and cast directly, so a byte with no
            // matching name still becomes an enum value.
            _questionListType = (QuestionListTypes)data[index++];
            var dataRead = index - startingPos;
            if (length > dataRead)                               // added for future versions
            {
                index += (length - dataRead);
            }
        }

        public override void Encode(MemoryStream stream)
        {
            // Encode writes the version and length headers ahead of the body, so the body is
            // assembled in a scratch stream to learn its length first.
            using (var tempStream = new MemoryStream())
            {
                base.Encode(tempStream);
                BaseLayer.WriteBool(tempStream, _signatureRequired);
                // The enum is cut to one byte, so only values from 0 to 255 survive the round trip
                // through Decode.
                tempStream.WriteByte((byte)_questionListType);

                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)tempStream.Length);
                BaseLayer.CopyStream(tempStream, stream);
            }

        }
        #endregion
    }
}
