using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// The base deletes legs of a job.
	/// </summary>
	public class DeleteLegsSegment : SegmentLayer
	{
		public DeleteLegsSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.DeleteLeg;
		}

		public DeleteLegsSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.DeleteLeg)
		{
		}

		public int AllocationId { get; set; }
		public int DispatchId { get; set; }
		private List<int> _legIds = new List<int>();
		/// <summary>
		/// Null becomes an empty list, so LegIds.Count in EncodeFields never throws.
		/// </summary>
		public List<int> LegIds { get { return _legIds; } set { _legIds = value ?? new List<int>(); } }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, AllocationId);
			Write4ByteInteger(ms, DispatchId);
			// A MoreFlag count, then each leg id as 4 bytes.
			WriteMoreFlag(ms, LegIds.Count); foreach (int item in LegIds) Write4ByteInteger(ms, item);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			AllocationId = Read4ByteInteger(d, ref i);
			DispatchId = Read4ByteInteger(d, ref i);
			// Cleared before reading so a reused segment holds only the decoded ids.
			LegIds.Clear(); for (int c = ReadMoreFlag(d, ref i); c > 0; c--) LegIds.Add(Read4ByteInteger(d, ref i));
		}
	}
}
