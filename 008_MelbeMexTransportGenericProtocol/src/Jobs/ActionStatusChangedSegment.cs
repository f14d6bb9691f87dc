using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// The status of a leg action changed on the unit.
	/// </summary>
	public class ActionStatusChangedSegment : SegmentLayer
	{
		public ActionStatusChangedSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.JobLegActionStatusChanged;
		}

		public ActionStatusChangedSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.JobLegActionStatusChanged)
		{
		}

		public int JobDispatchId { get; set; }
		public int LegId { get; set; }
		public int ActionId { get; set; }
		public LegActionTypes ActionType { get; set; }
		public LegActionStatus ActionStatus { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, JobDispatchId);
			Write4ByteInteger(ms, LegId);
			Write4ByteInteger(ms, ActionId);
			// Each enum goes out as a single byte, so values above 255 would lose their high bits.
			ms.WriteByte((byte)ActionType);
			ms.WriteByte((byte)ActionStatus);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			JobDispatchId = Read4ByteInteger(d, ref i);
			LegId = Read4ByteInteger(d, ref i);
			ActionId = Read4ByteInteger(d, ref i);
			// Read back one byte each, in the order written: type, then status.
			ActionType = (LegActionTypes)d[i++];
			ActionStatus = (LegActionStatus)d[i++];
		}
	}
}
