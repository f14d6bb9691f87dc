using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// Ends a group of job changes.
	/// </summary>
	public class JobEndTransactionSegment : SegmentLayer
	{
		public JobEndTransactionSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.JobEndTransaction;
		}

		public JobEndTransactionSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.JobEndTransaction)
		{
		}

		public int DispatchId { get; set; }

		/// <summary>
		/// Only the 4 byte dispatch id, the same body as JobStartTransactionSegment. The segment
		/// type tells the two apart.
		/// </summary>
		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, DispatchId);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			DispatchId = Read4ByteInteger(d, ref i);
		}
	}
}
