/*
 * Serializes a phone entry: the base list item fields plus a phone number, written as a body
 * preceded by a version number and the body's byte length, and read back in that same order.
 */
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	public class PhoneItem: ListItem
	{
        #region members
        private string _phoneNumber;
        private int _versionNumber = 1;

        public string PhoneNumber
        {
            set { _phoneNumber = value; }
            get { return _phoneNumber; }
        }
        #endregion
        #region constructor
        public PhoneItem()
        {
        }

        public PhoneItem(int id, string name, string phoneNumber)
            : base(id, name)
        {
            _phoneNumber = phoneNumber;
        }

        public override void Decode(byte[] data, ref int index)
        {
            BaseLayer.ReadMoreFlag(data, ref index); // version
            var length = BaseLayer.ReadMoreFlag(data, ref index);
            var startingPos = index;
            base.Decode(data, ref index);
            _phoneNumber = BaseLayer.ReadString(data, ref index, (byte)18);
            // Counts the bytes consumed by the base fields and the phone number; any excess the
            // length header claims is skipped so that index reaches the next record.
            var dataRead = index - startingPos;
            if (length > dataRead)                               // added for future versions
            {
                index += (length - dataRead);
            }
        }

        public override void Encode(MemoryStream stream)
        {
            // The body goes to a scratch stream first because its length must be written before
            // it.
            using (var tempStream = new MemoryStream())
            {
                base.Encode(tempStream);
                BaseLayer.WriteString(tempStream, _phoneNumber, (byte)18);

                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)tempStream.Length);
                BaseLayer.CopyStream(tempStream, stream);
            }

        }
        #endregion
    }
}
