using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// The base cancels a job; Message, when not empty, is shown to the driver.
	/// </summary>
	public class CancelJobSegment : SegmentLayer
	{
		public CancelJobSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.CancelJob;
		}

		public CancelJobSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.CancelJob)
		{
		}

		public int AllocationId { get; set; }
		public int DispatchId { get; set; }
		public string Message { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, AllocationId);
			Write4ByteInteger(ms, DispatchId);
			// Unlike the other segments here, the message uses the default WriteString overload.
			// The ReadString call in DecodeFields must stay the matching overload.
			WriteString(ms, Message);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			AllocationId = Read4ByteInteger(d, ref i);
			DispatchId = Read4ByteInteger(d, ref i);
			Message = ReadString(d, ref i);
		}
	}
}
