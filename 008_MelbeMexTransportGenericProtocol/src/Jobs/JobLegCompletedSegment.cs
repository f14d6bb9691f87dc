using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// A leg the driver completed, with the results of its actions.
	/// </summary>
	public class JobLegCompletedSegment : SegmentLayer
	{
		public JobLegCompletedSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.JobLegComplete;
		}

		public JobLegCompletedSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.JobLegComplete)
		{
		}

		public int JobDispatchId { get; set; }
		public int LegId { get; set; }
		public LegTypes LegType { get; set; }
		private List<ICompetedAction> _completedActions = new List<ICompetedAction>();
		/// <summary>
		/// A null assignment becomes an empty list, so Encode never meets a null list.
		/// </summary>
		public List<ICompetedAction> CompletedActions { get { return _completedActions; } set { _completedActions = value ?? new List<ICompetedAction>(); } }
		public int Odometer { get; set; }
		public int TotalFuel { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, JobDispatchId);
			Write4ByteInteger(ms, LegId);
			ms.WriteByte((byte)LegType);
			// The count is written with WriteMoreFlag, not in two bytes as in Job. Each action is
			// preceded by its LegActionType byte.
			WriteMoreFlag(ms, CompletedActions.Count);
			foreach (ICompetedAction action in CompletedActions)
			{
				ms.WriteByte((byte)action.LegActionType);
				action.Encode(ms);
			}
			Write4ByteInteger(ms, Odometer);
			Write4ByteInteger(ms, TotalFuel);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			JobDispatchId = Read4ByteInteger(d, ref i);
			LegId = Read4ByteInteger(d, ref i);
			LegType = (LegTypes)d[i++];
			// Clears the current list in place, so a list the caller assigned is emptied and
			// refilled.
			CompletedActions.Clear();
			// A count of zero or less reads no actions.
			for (int c = ReadMoreFlag(d, ref i); c > 0; c--)
			{
				ICompetedAction action = JobLegActionCompletedSegment.CreateCompletedAction((LegActionTypes)d[i++]);
				action.Decode(d, ref i);
				CompletedActions.Add(action);
			}
			Odometer = Read4ByteInteger(d, ref i);
			TotalFuel = Read4ByteInteger(d, ref i);
		}
	}
}
