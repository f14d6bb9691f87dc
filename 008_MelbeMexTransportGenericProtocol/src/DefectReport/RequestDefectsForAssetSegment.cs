using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.DefectReport
{
	/// <summary>
	/// Asks the base for the defects of an asset, by unique key or by slave fleet and vehicle.
	/// </summary>
	public class RequestDefectsForAssetSegment : SegmentLayer
	{
		public RequestDefectsForAssetSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.RequestDefectsForAsset;
		}

		public RequestDefectsForAssetSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.RequestDefectsForAsset)
		{
		}

		public int AssetUniqueKey { get; set; }
		public int SlaveFleetId { get; set; }
		public int SlaveVehicleId { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, AssetUniqueKey);
			Write4ByteInteger(ms, SlaveFleetId);
			Write4ByteInteger(ms, SlaveVehicleId);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			AssetUniqueKey = Read4ByteInteger(d, ref i);
			SlaveFleetId = Read4ByteInteger(d, ref i);
			SlaveVehicleId = Read4ByteInteger(d, ref i);
		}
	}
}
