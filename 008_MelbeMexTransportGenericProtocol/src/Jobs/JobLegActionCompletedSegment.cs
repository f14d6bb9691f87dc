using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// A leg action the driver completed, with its results.
	/// </summary>
	public class JobLegActionCompletedSegment : SegmentLayer
	{
		public JobLegActionCompletedSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.JobLegActionComplete;
		}

		public JobLegActionCompletedSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.JobLegActionComplete)
		{
		}

		public int JobDispatchId { get; set; }
		public int LegId { get; set; }
		public ICompetedAction CompletedAction { get; set; }
		public int Odometer { get; set; }
		public int TotalFuel { get; set; }
		/// <summary>
		/// The completed-action class of each leg action type, as a leg decodes them; the generic class for a type a leg has none for.
		/// </summary>
		public static ICompetedAction CreateCompletedAction(LegActionTypes type)
		{
			return Leg.CreateCompletedAction(type) ?? new CompletedAction() { LegActionType = type };
		}

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, JobDispatchId);
			Write4ByteInteger(ms, LegId);
			ms.WriteByte((byte)CompletedAction.LegActionType);
			CompletedAction.Encode(ms);
			Write4ByteInteger(ms, Odometer);
			Write4ByteInteger(ms, TotalFuel);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			JobDispatchId = Read4ByteInteger(d, ref i);
			LegId = Read4ByteInteger(d, ref i);
			CompletedAction = JobLegActionCompletedSegment.CreateCompletedAction((LegActionTypes)d[i++]);
			CompletedAction.Decode(d, ref i);
			Odometer = Read4ByteInteger(d, ref i);
			TotalFuel = Read4ByteInteger(d, ref i);
		}
	}
}
