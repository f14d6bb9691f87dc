using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// A job action the driver completed, with its results.
	/// </summary>
	public class JobActionCompletedSegment : SegmentLayer
	{
		public JobActionCompletedSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.JobActionComplete;
		}

		public JobActionCompletedSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.JobActionComplete)
		{
		}

		public int JobDispatchId { get; set; }
		public ICompletedJobAction CompletedAction { get; set; }
		public int Odometer { get; set; }
		public int TotalFuel { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, JobDispatchId);
			// CompletedAction must be set before encoding. Its type byte goes first so
			// DecodeFields can build the matching class.
			ms.WriteByte((byte)CompletedAction.JobActionType);
			CompletedAction.Encode(ms);
			Write4ByteInteger(ms, Odometer);
			Write4ByteInteger(ms, TotalFuel);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			JobDispatchId = Read4ByteInteger(d, ref i);
			CompletedAction = Job.CreateCompletedJobAction((JobActionTypes)d[i++]);
			CompletedAction.Decode(d, ref i);
			// Odometer and fuel follow the action, so they are read correctly only if the action's
			// Decode consumes exactly its own bytes.
			Odometer = Read4ByteInteger(d, ref i);
			TotalFuel = Read4ByteInteger(d, ref i);
		}
	}
}
