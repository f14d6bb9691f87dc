using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.DefectReport
{
	/// <summary>
	/// The base's answer to a defect the unit created: the unit's id for it and the defect id the base gave it.
	/// Body: unit created id, defect id.
	/// </summary>
	public class UnitCreatedDefectAckSegment : SegmentLayer
	{
		public UnitCreatedDefectAckSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.UnitCreatedDefectAck;
		}

		public UnitCreatedDefectAckSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.UnitCreatedDefectAck)
		{
		}

		public int UnitCreatedId { get; set; }
		public int DefectId { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, UnitCreatedId);
			Write4ByteInteger(ms, DefectId);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			UnitCreatedId = Read4ByteInteger(d, ref i);
			DefectId = Read4ByteInteger(d, ref i);
		}
	}
}
