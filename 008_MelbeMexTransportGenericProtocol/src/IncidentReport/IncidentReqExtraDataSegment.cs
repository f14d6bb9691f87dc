using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport
{
	/// <summary>
	/// A request for the extra data (answers) of an incident.
	/// Body: incident id.
	/// </summary>
	public class IncidentReqExtraDataSegment : SegmentLayer
	{
		public IncidentReqExtraDataSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.IncidentReqExtraData;
		}

		public IncidentReqExtraDataSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.IncidentReqExtraData)
		{
		}

		public int IncidentId { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, IncidentId);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			IncidentId = Read4ByteInteger(d, ref i);
		}
	}
}
