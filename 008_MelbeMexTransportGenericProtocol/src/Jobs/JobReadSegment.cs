using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// The driver has read a job.
	/// </summary>
	public class JobReadSegment : SegmentLayer
	{
		public JobReadSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.JobRead;
		}

		public JobReadSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.JobRead)
		{
		}

		public int JobDispatchId { get; set; }

		/// <summary>
		/// The body is only the job's 4 byte dispatch id, and DecodeFields reads it back.
		/// </summary>
		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, JobDispatchId);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			JobDispatchId = Read4ByteInteger(d, ref i);
		}
	}
}
