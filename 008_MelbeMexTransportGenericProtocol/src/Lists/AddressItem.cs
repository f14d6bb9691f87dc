using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// A list item with a place: address, note, position and radius in metres.
	/// Wire form: version, length, ListItem, address, note, latitude, longitude, radius.
	/// </summary>
	public class AddressItem : ListItem
	{
		private int _versionNumber = 1;
		private string _address;
		private string _note;
		private double _latitude;
		private double _longitude;
		private int _radius;

		public AddressItem() { }

		public AddressItem(int id, string name, string address, string note, double latitude, double longitude, int radius)
			: base(id, name)
		{
			_address = address;
			_note = note;
			_latitude = latitude;
			_longitude = longitude;
			_radius = radius;
		}

		public string Address
		{
			get { return _address; }
			set { _address = value; }
		}

		public string Note
		{
			get { return _note; }
			set { _note = value; }
		}

		public double Latitude
		{
			get { return _latitude; }
			set { _latitude = value; }
		}

		public double Longitude
		{
			get { return _longitude; }
			set { _longitude = value; }
		}

		public int Radius
		{
			get { return _radius; }
			set { _radius = value; }
		}

		/// <summary>
		/// The area of the item: its position and radius.
		/// </summary>
		public Location Location
		{
			// A new Location is built on each read, so changing it never alters this item.
			get { return new Location(_latitude, _longitude, _radius); }
		}

		public override void Decode(byte[] data, ref int index)
		{
			// The version number is read and ignored; only the length decides how far to skip.
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			// The start is taken after the length prefix, so parsedLength counts only the payload
			// that Encode measured.
			int start = index;
			base.Decode(data, ref index);
			_address = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			_note = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			_latitude = BaseLayer.ReadCoordinate(data, ref index);
			_longitude = BaseLayer.ReadCoordinate(data, ref index);
			_radius = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			// Bytes a newer writer appended are skipped so the next field starts in the right
			// place. With length 40 and 32 parsed, index advances 8. A shorter length is never
			// rewound.
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			// The payload is built apart first because its length has to be written before it.
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				BaseLayer.WriteString(payload, _address, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteString(payload, _note, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteCoordinate(payload, _latitude);
				BaseLayer.WriteCoordinate(payload, _longitude);
				BaseLayer.Write4ByteInteger(payload, _radius);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
