using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// One step of a pre-trip or post-trip template: questions from a list, an asset declaration, an inspection,
	/// a signature, or a Yes/No question that opens an incident from the Yes or the No incident template.
	/// Wire form: version, length, ListItem, template type, item list, Yes and No incident lists and keys.
	/// </summary>
	public class TripTemplateItem : ListItem
	{
		private int _versionNumber = 1;

		public TripTemplateTypes TripTemplateType { get; set; }
		public ListId ItemListId { get; set; } = new ListId();
		public ListId YesIncidentList { get; set; } = new ListId();
		public int YesIncidentUniqueKey { get; set; }
		public ListId NoIncidentList { get; set; } = new ListId();
		public int NoIncidentUniqueKey { get; set; }

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			TripTemplateType = (TripTemplateTypes)data[index++];
			(ItemListId = new ListId()).Decode(data, ref index);
			(YesIncidentList = new ListId()).Decode(data, ref index);
			YesIncidentUniqueKey = BaseLayer.Read4ByteInteger(data, ref index);
			(NoIncidentList = new ListId()).Decode(data, ref index);
			NoIncidentUniqueKey = BaseLayer.Read4ByteInteger(data, ref index);
			if (length > index - start)
				index += length - (index - start);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				payload.WriteByte((byte)TripTemplateType);
				(ItemListId ?? new ListId()).Encode(payload);
				(YesIncidentList ?? new ListId()).Encode(payload);
				BaseLayer.Write4ByteInteger(payload, YesIncidentUniqueKey);
				(NoIncidentList ?? new ListId()).Encode(payload);
				BaseLayer.Write4ByteInteger(payload, NoIncidentUniqueKey);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
