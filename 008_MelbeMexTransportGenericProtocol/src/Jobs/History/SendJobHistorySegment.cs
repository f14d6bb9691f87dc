using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.History
{
	/// <summary>
	/// The jobs of a driver between two times, answering RequestJobHistorySegment.
	/// Body: driver, start, end, job count, then each job as in CreateJobSegment (type byte, job).
	/// </summary>
	public class SendJobHistorySegment : SegmentLayer
	{
		public SendJobHistorySegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.SendJobHistory;
		}

		public SendJobHistorySegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.SendJobHistory)
		{
		}

		public int DriverId { get; set; }
		public DateTime StartTime { get; set; }
		public DateTime EndTime { get; set; }
		public List<IJob> Jobs { get; set; } = new List<IJob>();

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, DriverId);
			WriteDateTime(ms, StartTime);
			WriteDateTime(ms, EndTime);
			WriteMoreFlag(ms, Jobs.Count);
			foreach (IJob job in Jobs)
			{
				ms.WriteByte((byte)job.JobType);
				job.Encode(ms);
			}
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			DriverId = Read4ByteInteger(d, ref i);
			StartTime = ReadDateTime(d, ref i);
			EndTime = ReadDateTime(d, ref i);
			Jobs = new List<IJob>();
			for (int n = ReadMoreFlag(d, ref i); n > 0; n--)
			{
				IJob job = CreateJobSegment.CreateJob((JobTypes)d[i++]);
				job.Decode(d, ref i);
				Jobs.Add(job);
			}
		}
	}
}
