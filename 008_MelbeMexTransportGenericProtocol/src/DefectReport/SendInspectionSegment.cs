using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.DefectReport
{
	/// <summary>
	/// An inspection the driver did of the vehicle or of an asset.
	/// Body: the inspection.
	/// </summary>
	public class SendInspectionSegment : SegmentLayer
	{
		public SendInspectionSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.SendInspection;
		}

		public SendInspectionSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.SendInspection)
		{
		}

		public Inspection Inspection { get; set; } = new Inspection();

		protected override bool EncodeFields(MemoryStream ms)
		{
			(Inspection ?? new Inspection()).Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			Inspection = new Inspection();
			Inspection.Decode(d, ref i);
		}
	}
}
