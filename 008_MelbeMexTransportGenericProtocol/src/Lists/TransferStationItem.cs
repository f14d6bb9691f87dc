using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// A transfer station: an address with the lists of waste types and materials taken there.
	/// Wire form: version, length, AddressItem body, waste type list id, material list id.
	/// </summary>
	public class TransferStationItem : AddressItem
	{
		private const int _versionNumber = 1;

		public ListId WasteTypeListId { get; set; } = new ListId();
		public ListId MaterialListId { get; set; } = new ListId();

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			WasteTypeListId = new ListId();
			WasteTypeListId.Decode(data, ref index);
			MaterialListId = new ListId();
			MaterialListId.Decode(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				(WasteTypeListId ?? new ListId()).Encode(payload);
				(MaterialListId ?? new ListId()).Encode(payload);
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
