using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// A list of points of interest and the category (list and item) they belong to.
	/// Wire form: version, length, List, category list id, category item id, category item unique key.
	/// </summary>
	public class PoiList : List
	{
		private const int _versionNumber = 1;

		public PoiList() : base(ListTypes.Poi) { }

		public ListId CategoryListId { get; set; } = new ListId();
		public int CategoryListItemId { get; set; }
		public int CategoryListItemUniqueKey { get; set; }

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			CategoryListId = new ListId();
			CategoryListId.Decode(data, ref index);
			CategoryListItemId = BaseLayer.Read4ByteInteger(data, ref index);
			CategoryListItemUniqueKey = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				(CategoryListId ?? new ListId()).Encode(payload);
				BaseLayer.Write4ByteInteger(payload, CategoryListItemId);
				BaseLayer.Write4ByteInteger(payload, CategoryListItemUniqueKey);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
