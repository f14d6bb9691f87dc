using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// Defects and incidents that changed at the base; each replaces the unit's copy or is added.
	/// Body: defect count, defects, incident count, incidents.
	/// </summary>
	public class EventRefreshSegment : SegmentLayer
	{
		public EventRefreshSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.EventRefresh;
		}

		public EventRefreshSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.EventRefresh)
		{
		}

		public List<DefectItem> DefectItems { get; set; } = new List<DefectItem>();
		public List<IncidentItem> IncidentItems { get; set; } = new List<IncidentItem>();

		protected override bool EncodeFields(MemoryStream ms)
		{
			// All defects come before all incidents, each group preceded by its count.
			WriteMoreFlag(ms, DefectItems.Count);
			foreach (DefectItem item in DefectItems)
				item.Encode(ms);
			WriteMoreFlag(ms, IncidentItems.Count);
			foreach (IncidentItem item in IncidentItems)
				item.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			// Both lists are replaced rather than appended to, so decoding twice does not
			// duplicate items.
			DefectItems = new List<DefectItem>();
			for (int n = ReadMoreFlag(d, ref i); n > 0; n--)
			{
				DefectItem item = new DefectItem();
				// Each item reads its own version and length and advances the index past itself.
				item.Decode(d, ref i);
				DefectItems.Add(item);
			}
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
