using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// An asset of a trackable asset list, with the defect template its inspections use when it has its own.
	/// Wire form: version, length, ListItem body, defect template unique key (presence byte, value).
	/// </summary>
	public class TrackableAssetListItem : ListItem
	{
		private const int _versionNumber = 1;

		public int? DefectTemplateUniqueKey { get; set; }

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			DefectTemplateUniqueKey = BaseLayer.Read4ByteNullableInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				BaseLayer.Write4ByteNullableInteger(payload, DefectTemplateUniqueKey);
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
