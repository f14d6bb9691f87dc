/*
 * Adds a sequence number to AddressItem. The AddressItem block is nested inside this class's own
 * version and length header, followed by the sequence as a 4-byte integer. Decode reads them in
 * the same order and skips any bytes the length covers beyond the parsed fields.
 */
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	public class PassengerStopItem : AddressItem
	{
		private int _versionNumber = 1;
		private int _sequence;

		public int Sequence {
			get { return _sequence; }
			set { _sequence = value;}
		}

		/// <summary>
		/// With this constructor the sequence stays at 0 until it is set or decoded.
		/// </summary>
		public PassengerStopItem() : base() { }

		public PassengerStopItem(int id, string name, string address, string note, double latitude, double longitude, int radius, int sequence) :
			base(id, name, address, note, latitude, longitude, radius)
		{
			this._sequence = sequence;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			// The sequence is read after the whole AddressItem block, matching the order Encode
			// uses.
			this._sequence = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(System.IO.MemoryStream stream)
		{
			using (MemoryStream tmpStream = new MemoryStream())
			{					
				base.Encode(tmpStream);
				BaseLayer.Write4ByteInteger(tmpStream, _sequence);
				// The version and length go to the outer stream before the body, and the length
				// includes the nested base block.
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)tmpStream.Length);
				BaseLayer.CopyStream(tmpStream, stream);
			}
		}	
	
	}
}
