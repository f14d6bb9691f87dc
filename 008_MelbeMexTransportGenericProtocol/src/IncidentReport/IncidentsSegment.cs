using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport
{
	/// <summary>
	/// The incidents of the vehicle and its assets; they replace the ones the unit holds.
	/// Body: incident count, incidents.
	/// </summary>
	public class IncidentsSegment : SegmentLayer
	{
		public IncidentsSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.Incidents;
		}

		public IncidentsSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.Incidents)
		{
		}

		public List<IncidentItem> IncidentItems { get; set; } = new List<IncidentItem>();

		protected override bool EncodeFields(MemoryStream ms)
		{
			WriteMoreFlag(ms, IncidentItems.Count);
			foreach (IncidentItem item in IncidentItems)
				item.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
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
