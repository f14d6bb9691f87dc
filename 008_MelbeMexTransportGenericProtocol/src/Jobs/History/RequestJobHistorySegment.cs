using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.History
{
	/// <summary>
	/// Asks for the jobs of a driver between two times.
	/// </summary>
	public class RequestJobHistorySegment : SegmentLayer
	{
		public RequestJobHistorySegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.RequestJobHistory;
		}

		public RequestJobHistorySegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.RequestJobHistory)
		{
		}

		public int DriverId { get; set; }
		public DateTime StartTime { get; set; }
		public DateTime EndTime { get; set; }

		/// <summary>
		/// Driver id, then start time, then end time. DecodeFields reads the same order, so both
		/// sides must change together.
		/// </summary>
		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, DriverId);
			WriteDateTime(ms, StartTime);
			WriteDateTime(ms, EndTime);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			DriverId = Read4ByteInteger(d, ref i);
			StartTime = ReadDateTime(d, ref i);
			EndTime = ReadDateTime(d, ref i);
		}
	}
}
