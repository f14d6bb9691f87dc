using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// Where a leg takes place. EmailFlags (EMailFlag bits) tell when the base wants an email;
	/// EmailAtDistance is the distance in metres for SendAtDistance.
	/// Wire form: version, length, name, address, latitude, longitude, radius, contact, phone, email flags, email distance.
	/// </summary>
	public class LegLocation : ILegLocation
	{
		private int _versionNumber = 1;

		public string Name { get; set; } = string.Empty;
		public string Address { get; set; } = string.Empty;
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public int Radius { get; set; }
		public string ContactName { get; set; } = string.Empty;
		public string PhoneNumber { get; set; } = string.Empty;
		public EMailFlag EmailFlags { get; set; }
		public int EmailAtDistance { get; set; }

		/// <summary>
		/// The area of the leg: a circle of Radius metres around Latitude and Longitude.
		/// </summary>
		public Location Location
		{
			// Builds a new Location on each read, so changing the returned object does not change
			// this leg location.
			get { return new Location(Latitude, Longitude, Radius); }
			// Copies the centre point and radius. Nothing else of the given Location is kept.
			set
			{
				Latitude = value.CentrePoint.Latitude;
				Longitude = value.CentrePoint.Longitude;
				Radius = value.Radius;
			}
		}

		public bool IsEmailSendAtDistance
		{
			get { return (EmailFlags & EMailFlag.SendAtDistance) != 0; }
			// Sets or clears only the SendAtDistance bit and leaves the other flags as they are.
			set { EmailFlags = value ? EmailFlags | EMailFlag.SendAtDistance : EmailFlags & ~EMailFlag.SendAtDistance; }
		}
		public bool IsEmailSendOnArrival { get { return (EmailFlags & EMailFlag.SendOnArrival) != 0; } }
		public bool IsEmailSendOnCompletion { get { return (EmailFlags & EMailFlag.SendOnCompletation) != 0; } }

		public void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			Name = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			Address = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			Latitude = BaseLayer.ReadCoordinate(data, ref index);
			Longitude = BaseLayer.ReadCoordinate(data, ref index);
			Radius = BaseLayer.Read4ByteInteger(data, ref index);
			ContactName = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			PhoneNumber = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			// The flags travel as one byte, so only the low eight bits of EMailFlag survive a
			// round trip.
			EmailFlags = (EMailFlag)data[index++];
			// Read whether or not SendAtDistance is set. It only matters when that bit is set.
			EmailAtDistance = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				BaseLayer.WriteString(payload, Name, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteString(payload, Address, BaseLayer.NO_MAX_LENGTH);
				// Latitude before longitude on both sides, and both go through WriteCoordinate and
				// ReadCoordinate. Decode must keep the same order.
				BaseLayer.WriteCoordinate(payload, Latitude);
				BaseLayer.WriteCoordinate(payload, Longitude);
				BaseLayer.Write4ByteInteger(payload, Radius);
				BaseLayer.WriteString(payload, ContactName, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteString(payload, PhoneNumber, BaseLayer.NO_MAX_LENGTH);
				payload.WriteByte((byte)EmailFlags);
				BaseLayer.Write4ByteInteger(payload, EmailAtDistance);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
