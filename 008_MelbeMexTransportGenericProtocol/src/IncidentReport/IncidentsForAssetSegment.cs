using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport
{
	/// <summary>
	/// The incidents of one asset (by unique key, or by fleet and vehicle when the key is 0), answering RequestIncidentsForAssetSegment.
	/// Body: asset unique key, fleet, vehicle, incident count, incidents.
	/// </summary>
	public class IncidentsForAssetSegment : SegmentLayer
	{
		public IncidentsForAssetSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.SendIncidentsForAsset;
		}

		public IncidentsForAssetSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.SendIncidentsForAsset)
		{
		}

		public int AssetUniqueKey { get; set; }
		public int SlaveFleetId { get; set; }
		public int SlaveVehicleId { get; set; }
		public List<IncidentItem> IncidentItems { get; set; } = new List<IncidentItem>();

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, AssetUniqueKey);
			Write4ByteInteger(ms, SlaveFleetId);
			Write4ByteInteger(ms, SlaveVehicleId);
			WriteMoreFlag(ms, IncidentItems.Count);
			foreach (IncidentItem item in IncidentItems)
				item.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			AssetUniqueKey = Read4ByteInteger(d, ref i);
			SlaveFleetId = Read4ByteInteger(d, ref i);
			SlaveVehicleId = Read4ByteInteger(d, ref i);
			IncidentItems = new List<IncidentItem>();
			for (int n = ReadMoreFlag(d, ref i); n > 0; n--)
			{
				IncidentItem item = new IncidentItem();
				item.Decode(d, ref i);
				IncidentItems.Add(item);
			}
		}
	}
}
