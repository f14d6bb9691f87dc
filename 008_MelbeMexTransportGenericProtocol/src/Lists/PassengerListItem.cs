using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// A passenger list carried by a passenger job or stop, with the organisation it belongs to.
	/// Wire form: version, length, passenger list id, organisation list id, organisation id.
	/// </summary>
	public class PassengerListItem : IPacketEncode
	{
		private int _versionNumber = 1;
		private ListId _passengerListId = new ListId();
		private ListId _organisationListId = new ListId();
		private int _organisationId;

		public ListId PassengerListId
		{
			get { return _passengerListId; }
			// Both ids must be non-null when Encode runs, because these setters accept null.
			set { _passengerListId = value; }
		}

		public ListId OrganisationListId
		{
			get { return _organisationListId; }
			set { _organisationListId = value; }
		}

		public int OrganisationId
		{
			get { return _organisationId; }
			set { _organisationId = value; }
		}

		/// <summary>
		/// The order is passenger list id, then organisation list id, then organisation id, and
		/// Encode writes the same order.
		/// </summary>
		public void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			// Fresh ids are made, so decoding never writes into ListId objects a caller set
			// earlier.
			_passengerListId = new ListId();
			_passengerListId.Decode(data, ref index);
			_organisationListId = new ListId();
			_organisationListId.Decode(data, ref index);
			_organisationId = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			// Trailing bytes from a longer payload are skipped.
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				_passengerListId.Encode(payload);
				_organisationListId.Encode(payload);
				BaseLayer.Write4ByteInteger(payload, _organisationId);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
