/*
 * Serializes a product entry as the base list item fields plus a float weight, wrapped in a
 * version number and a body length so that a reader can skip fields it does not know.
 */
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    public class ProductItem : ListItem
    {
        #region members
        private float _weight;
        private int _versionNumber = 1;

        public float Weight
        {
            set { _weight = value; }

            get { return _weight; }
        }
        #endregion
        #region constructor
        public ProductItem()
        { }

        public ProductItem(int id, string name, float weight)
            : base(id, name)
        {
            _weight = weight;
        }
        #endregion
        #region helper methods
        public override void Decode(byte[] data, ref int index)
        {
            BaseLayer.ReadMoreFlag(data, ref index);             //version
            var length = BaseLayer.ReadMoreFlag(data, ref index); // length
            var startingPos = index;
            base.Decode(data, ref index);
            // The weight follows the base fields directly; Decode and Encode must keep this order.
            _weight = BaseLayer.ReadFloat(data, ref index);
            var dataRead = index - startingPos;
            // Skips unread bytes counted by the length header: a length of 14 after reading 10
            // moves index 4 further, and a shorter length is ignored.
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
                BaseLayer.WriteFloat(tempStream, _weight);

                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)tempStream.Length);
                BaseLayer.CopyStream(tempStream, stream);
            }

        }
        #endregion
    }
}
