using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset
{
	/// <summary>
	/// The associations the base holds for the unit, up to LastAssociationId.
	/// </summary>
	public class AssociationRefreshSegment : SegmentLayer
	{
		public AssociationRefreshSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.AssociationRefresh;
		}

		public AssociationRefreshSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.AssociationRefresh)
		{
		}

		public int LastAssociationId { get; set; }
		private List<AssociationSyncItem> _currentAssociations = new List<AssociationSyncItem>();
		public List<AssociationSyncItem> CurrentAssociations { get { return _currentAssociations; } set { _currentAssociations = value ?? new List<AssociationSyncItem>(); } }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, LastAssociationId);
			WriteMoreFlag(ms, CurrentAssociations.Count); foreach (var item in CurrentAssociations) item.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			LastAssociationId = Read4ByteInteger(d, ref i);
			CurrentAssociations.Clear(); for (int c = ReadMoreFlag(d, ref i); c > 0; c--) { var item = new AssociationSyncItem(); item.Decode(d, ref i); CurrentAssociations.Add(item); }
		}
	}
}
