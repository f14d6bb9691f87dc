using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// The status of a job action changed on the unit.
	/// </summary>
	public class JobActionStatusChangedSegment : SegmentLayer
	{
		public JobActionStatusChangedSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.JobActionStatusChanged;
		}

		public JobActionStatusChangedSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.JobActionStatusChanged)
		{
		}

		public int JobDispatchId { get; set; }
		public int ActionId { get; set; }
		public JobActionTypes ActionType { get; set; }
		public JobActionStatus ActionStatus { get; set; }

		/// <summary>
		/// Dispatch id and action id take 4 bytes each, then type and status take one byte each.
		/// Enum values above 255 would be cut by the byte cast, and DecodeFields must keep this
		/// order.
		/// </summary>
		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, JobDispatchId);
			Write4ByteInteger(ms, ActionId);
			ms.WriteByte((byte)ActionType);
			ms.WriteByte((byte)ActionStatus);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			JobDispatchId = Read4ByteInteger(d, ref i);
			ActionId = Read4ByteInteger(d, ref i);
			ActionType = (JobActionTypes)d[i++];
			ActionStatus = (JobActionStatus)d[i++];
		}
	}
}
