using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// The status of a job changed on the unit.
	/// </summary>
	public class JobStatusChangedSegment : SegmentLayer
	{
		public JobStatusChangedSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.JobStatusChanged;
		}

		public JobStatusChangedSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.JobStatusChanged)
		{
		}

		public int JobDispatchId { get; set; }
		public JobStatus Status { get; set; }

		/// <summary>
		/// Dispatch id, then the status as one byte. A status value above 255 would not survive the
		/// byte cast.
		/// </summary>
		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, JobDispatchId);
			ms.WriteByte((byte)Status);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			JobDispatchId = Read4ByteInteger(d, ref i);
			Status = (JobStatus)d[i++];
		}
	}
}
