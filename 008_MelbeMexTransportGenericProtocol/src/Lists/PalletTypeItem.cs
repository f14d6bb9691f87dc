/*
 * Adds a weight to ListItem. The ListItem block is nested inside this class's own version and
 * length header, followed by the weight as a 4-byte integer.
 */
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	public class PalletTypeItem : ListItem
	{
		private int _versionNumber = 1;
		private int _weight;

		public int Weight
		{
			get { return _weight; }
			set { _weight = value; }
		}

		public PalletTypeItem() : base() { }

		public PalletTypeItem(int id, string name, int weight) :
			base(id, name)
		{
			_weight = weight;
		}


		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			// The reading order must match Encode: the base block first, then the weight.
			base.Decode(data, ref index);
			this._weight = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(System.IO.MemoryStream stream)
		{
			using (MemoryStream tmpStream = new MemoryStream())
			{
				base.Encode(tmpStream);

				BaseLayer.Write4ByteInteger(tmpStream, _weight);

				// The outer header is written only after the body is complete, so its length
				// covers both the base block and the weight.
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)tmpStream.Length);
				BaseLayer.CopyStream(tmpStream, stream);
			}
		}
	}
}
