/*
 * Serializes a person entry as an address entry plus a first and last name, framed by a version
 * number and a body length. Encode builds the body in a scratch stream so its length is known,
 * then writes the version, the length and the body to the output. Decode reads the same header,
 * lets the base class consume its part, reads the two names, and skips any trailing bytes the
 * length covers.
 */
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    public class PersonItem: AddressItem
    {
        #region members
        private string _firstName;
        private string _lastName;
        private int _versionNumber = 1;

        public string FirstName
        {
            set { _firstName = value; }
            get { return _firstName; }
        }
        public string LastName
        {
            set { _lastName = value; }
            get { return _lastName; }
        }
        #endregion
        #region constructor
        public PersonItem()
        {
        }

        public PersonItem(int id, string name, string address, string note, double latitude, double longitude, int radius, string firstName, string lastName, string externalRef)
            : base(id, name, address, note, latitude, longitude, radius)
        {
            _firstName = firstName;
            _lastName = lastName;
            ExternalRef = externalRef;
        }

        /// <summary>
        /// Expects index to point at the version header, and returns with index past the whole body
        /// as stated by the length header. For example, a length of 40 with 32 bytes consumed moves
        /// index 8 bytes further.
        /// </summary>
        public override void Decode(byte[] data, ref int index)
        {
            BaseLayer.ReadMoreFlag(data, ref index);             // version
            var length = BaseLayer.ReadMoreFlag(data, ref index); // length
            var startingPos = index;
            base.Decode(data, ref index);
            _firstName = BaseLayer.ReadString(data, ref index, (byte)18);
            _lastName = BaseLayer.ReadString(data, ref index, (byte)18);
            var dataRead = index - startingPos;
            if (length > dataRead)                               // added for future versions
            {
                index += (length - dataRead);
            }
        }
        public override void Encode(MemoryStream stream)
        {
            using (var tempStream = new MemoryStream())
            {
                base.Encode(tempStream);
                BaseLayer.WriteString(tempStream, _firstName, (byte)18);
                BaseLayer.WriteString(tempStream, _lastName, (byte)18);

                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)tempStream.Length);
                BaseLayer.CopyStream(tempStream, stream);
            }
        }
        #endregion
    }
}
