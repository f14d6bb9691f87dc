using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney
{
	/// <summary>
	/// One task of a safe journey plan: a description and where it takes place.
	/// Wire form: version, length, sequence, description, flags (1 list item, 2 additional address, 4 ad hoc address,
	/// 8 address), then the values that are set.
	/// </summary>
	public class SafeJourneyTask : IPacketEncode
	{
		private const int _versionNumber = 1;

		public int Sequence { get; set; }
		public string Description { get; set; }
		public int? AddressListItemId { get; set; }
		public int? AdditionalAddressId { get; set; }
		public int? AddressAdHocId { get; set; }
		public SafeJourneyPlanAddress Address { get; set; }

		public void Decode(byte[] data, ref int index)
		{
			// The version number is read and ignored; only the length that follows is used, to
			// find where this task ends.
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			Sequence = BaseLayer.Read4ByteInteger(data, ref index);
			Description = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
			int flags = BaseLayer.ReadMoreFlag(data, ref index);
			AddressListItemId = (flags & 1) != 0 ? (int?)BaseLayer.Read4ByteInteger(data, ref index) : null;
			AdditionalAddressId = (flags & 2) != 0 ? (int?)BaseLayer.Read4ByteInteger(data, ref index) : null;
			AddressAdHocId = (flags & 4) != 0 ? (int?)BaseLayer.Read4ByteInteger(data, ref index) : null;
			Address = null;
			if ((flags & 8) != 0)
			{
				Address = new SafeJourneyPlanAddress();
				Address.Decode(data, ref index);
			}
			// Skips bytes beyond the known fields. For example, a length of 20 with 14 bytes
			// parsed moves the index on by 6, so the next item starts in the right place. A
			// smaller length does not rewind the index.
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		/// <summary>
		/// The payload is built in its own stream first, because its length has to be written ahead
		/// of it.
		/// </summary>
		public void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				BaseLayer.Write4ByteInteger(payload, Sequence);
				BaseLayer.WriteString(payload, Description, BaseLayer.MessageForwardStringOptions);
				// These flag bits must match the order of the writes below and the bit tests in
				// Decode.
				BaseLayer.WriteMoreFlag(payload, (AddressListItemId.HasValue ? 1 : 0) | (AdditionalAddressId.HasValue ? 2 : 0)
					| (AddressAdHocId.HasValue ? 4 : 0) | (Address != null ? 8 : 0));
				if (AddressListItemId.HasValue)
					BaseLayer.Write4ByteInteger(payload, AddressListItemId.Value);
				if (AdditionalAddressId.HasValue)
					BaseLayer.Write4ByteInteger(payload, AdditionalAddressId.Value);
				if (AddressAdHocId.HasValue)
					BaseLayer.Write4ByteInteger(payload, AddressAdHocId.Value);
				if (Address != null)
					Address.Encode(payload);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
