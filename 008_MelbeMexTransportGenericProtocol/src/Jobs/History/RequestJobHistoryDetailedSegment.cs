using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.History
{
	/// <summary>
	/// Asks for the full record of one past job.
	/// </summary>
	public class RequestJobHistoryDetailedSegment : SegmentLayer
	{
		public RequestJobHistoryDetailedSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.RequestJobHistoryDetailed;
		}

		public RequestJobHistoryDetailedSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.RequestJobHistoryDetailed)
		{
		}

		public int DispatchId { get; set; }

		/// <summary>
		/// The body is only the 4 byte dispatch id, and DecodeFields must read exactly that.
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
