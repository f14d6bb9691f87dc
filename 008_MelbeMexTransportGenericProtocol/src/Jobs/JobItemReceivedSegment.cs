using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// Tells the base a job, leg or cancel reached the unit, by its allocation id.
	/// </summary>
	public class JobItemReceivedSegment : SegmentLayer
	{
		public JobItemReceivedSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.JobItemReceived;
		}

		public JobItemReceivedSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.JobItemReceived)
		{
		}

		public int AllocationId { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, AllocationId);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			AllocationId = Read4ByteInteger(d, ref i);
		}
	}
}
