/*
 * Serializes a point-of-interest entry as an address entry plus a description, framed as version,
 * body length, then body. Decode mirrors Encode's order and uses the length to skip bytes beyond
 * the fields it knows.
 */
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	public class PoiListItem: AddressItem
    {
        #region members
        /// <summary>
        /// Written as the version header by Encode; Decode reads the incoming version but does not
        /// store it here.
        /// </summary>
        private int _version;
        private string _description;

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
        #endregion
        #region constructors
        public PoiListItem()
        {
            _version = 1;
        }

        public PoiListItem(int id, string name, string address, string note, double latitude, double longitude, int radius, string description)
            : base(id, name, address, note, latitude, longitude, radius)
        {
            _description = description;
        }     
        #endregion
        #region helper methods
        public override void Decode(byte[] data, ref int index)
        {
            BaseLayer.ReadMoreFlag(data, ref index);
            var length = BaseLayer.ReadMoreFlag(data, ref index);
            var startingPos = index;
            base.Decode(data, ref index);
            _description = BaseLayer.ReadString(data, ref index, (byte)18);
            var dataRead = index - startingPos;
            if (length > dataRead)                               // added for future versions
            {
                index += (length - dataRead);
            }
        }
        /// <summary>
        /// The base fields and the description are encoded first into a scratch stream, so the
        /// length header written before them equals tempStream.Length.
        /// </summary>
        public override void Encode(MemoryStream stream)
        {
            using (var tempStream = new MemoryStream())
            {
                base.Encode(tempStream);
                BaseLayer.WriteString(tempStream, _description, (byte)18);


                BaseLayer.WriteMoreFlag(stream, _version);
                BaseLayer.WriteMoreFlag(stream, (int)tempStream.Length);
                BaseLayer.CopyStream(tempStream, stream);
            }

        }
        #endregion
    }
}
