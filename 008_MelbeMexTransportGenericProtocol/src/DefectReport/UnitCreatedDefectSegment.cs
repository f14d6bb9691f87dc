using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.DefectReport
{
	/// <summary>
	/// A defect the driver reported on the unit; the base answers with UnitCreatedDefectAckSegment.
	/// Body: the defect.
	/// </summary>
	public class UnitCreatedDefectSegment : SegmentLayer
	{
		public UnitCreatedDefectSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.UnitCreatedDefect;
		}

		public UnitCreatedDefectSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.UnitCreatedDefect)
		{
		}

		public UnitCreatedDefect Defect { get; set; } = new UnitCreatedDefect();

		protected override bool EncodeFields(MemoryStream ms)
		{
			(Defect ?? new UnitCreatedDefect()).Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			Defect = new UnitCreatedDefect();
			Defect.Decode(d, ref i);
		}
	}
}
