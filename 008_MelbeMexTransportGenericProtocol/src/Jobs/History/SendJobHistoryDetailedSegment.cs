using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.History
{
	/// <summary>
	/// One job in full, answering RequestJobHistoryDetailedSegment.
	/// Body: dispatch id, job type byte, job.
	/// </summary>
	public class SendJobHistoryDetailedSegment : SegmentLayer
	{
		public SendJobHistoryDetailedSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.SendJobHistoryDetailed;
		}

		public SendJobHistoryDetailedSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.SendJobHistoryDetailed)
		{
		}

		public int DispatchId { get; set; }
		/// <summary>
		/// Starts as a plain Job so Encode has a job to write before one is assigned.
		/// </summary>
		public IJob Job { get; set; } = new Job();

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, DispatchId);
			// The job type goes before the job because the decoder must pick the class before it
			// reads the job's own bytes.
			ms.WriteByte((byte)Job.JobType);
			Job.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			DispatchId = Read4ByteInteger(d, ref i);
			Job = CreateJobSegment.CreateJob((JobTypes)d[i++]);
			Job.Decode(d, ref i);
		}
	}
}
