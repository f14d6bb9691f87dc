using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.DefectReport
{
	/// <summary>
	/// The defects of one asset (by unique key, or by fleet and vehicle when the key is 0), answering RequestDefectsForAssetSegment.
	/// Body: asset unique key, fleet, vehicle, defect count, defects.
	/// </summary>
	public class DefectsForAssetSegment : SegmentLayer
	{
		public DefectsForAssetSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.SendDefectsForAsset;
		}

		public DefectsForAssetSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.SendDefectsForAsset)
		{
		}

		public int AssetUniqueKey { get; set; }
		public int SlaveFleetId { get; set; }
		public int SlaveVehicleId { get; set; }
		public List<DefectItem> DefectItems { get; set; } = new List<DefectItem>();

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, AssetUniqueKey);
			Write4ByteInteger(ms, SlaveFleetId);
			Write4ByteInteger(ms, SlaveVehicleId);
			WriteMoreFlag(ms, DefectItems.Count);
			foreach (DefectItem item in DefectItems)
				item.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			AssetUniqueKey = Read4ByteInteger(d, ref i);
			SlaveFleetId = Read4ByteInteger(d, ref i);
			SlaveVehicleId = Read4ByteInteger(d, ref i);
			DefectItems = new List<DefectItem>();
			for (int n = ReadMoreFlag(d, ref i); n > 0; n--)
			{
				DefectItem item = new DefectItem();
				item.Decode(d, ref i);
				DefectItems.Add(item);
			}
		}
	}
}
