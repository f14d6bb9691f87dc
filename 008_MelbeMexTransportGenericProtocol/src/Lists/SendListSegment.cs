using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// A list from the base. A default list replaces the unit's list of its type (for a driver's or fleet's book,
	/// OwnerId names the owner); any other list is a generic one kept by its id.
	/// Body: default flag, owner id, list type, then the list in the form of its class (CreateList).
	/// </summary>
	public class SendListSegment : SegmentLayer
	{
		public SendListSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.SendList;
		}

		public SendListSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.SendList)
		{
		}

		public bool DefaultList { get; set; }
		public int OwnerId { get; set; }
		public IList List { get; set; } = new List();

		/// <summary>
		/// The list class that carries a list of the given type.
		/// </summary>
		public static IList CreateList(ListTypes listType)
		{
			switch (listType)
			{
				case ListTypes.Questions: return new QuestionList();
				case ListTypes.Poi: return new PoiList();
				case ListTypes.TrackableAsset: return new TrackableAssetList();
				case ListTypes.DefectType: return new DefectTypeList();
				default: return new List(listType);
			}
		}

		protected override bool EncodeFields(MemoryStream ms)
		{
			WriteBool(ms, DefaultList);
			Write4ByteInteger(ms, OwnerId);
			ms.WriteByte((byte)List.ListType);
			List.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			DefaultList = ReadBool(d, ref i);
			OwnerId = Read4ByteInteger(d, ref i);
			List = CreateList((ListTypes)d[i++]);
			List.Decode(d, ref i);
		}
	}
}
