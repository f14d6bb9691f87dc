using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// A leg action the driver created, with its results when complete.
	/// </summary>
	public class UnitCreateLegActionSegment : SegmentLayer
	{
		public UnitCreateLegActionSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.UnitCreateLegAction;
		}

		public UnitCreateLegActionSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.UnitCreateLegAction)
		{
		}

		public int DispatchId { get; set; }
		public ILegAction LegAction { get; set; }
		public ICompetedAction CompletedLegAction { get; set; }
		public int Odometer { get; set; }
		public int TotalFuel { get; set; }
		/// <summary>
		/// The leg-action class of each leg action type, as a leg decodes them; the generic class for a type a leg has none for.
		/// </summary>
		public static ILegAction CreateLegAction(LegActionTypes type)
		{
			return Leg.CreateLegAction(type) ?? new LegAction() { LegActionType = type };
		}

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, DispatchId);
			ms.WriteByte((byte)LegAction.LegActionType);
			LegAction.Encode(ms);
			WriteBool(ms, CompletedLegAction != null);
			if (CompletedLegAction != null)
			{
				ms.WriteByte((byte)CompletedLegAction.LegActionType);
				CompletedLegAction.Encode(ms);
			}
			Write4ByteInteger(ms, Odometer);
			Write4ByteInteger(ms, TotalFuel);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			DispatchId = Read4ByteInteger(d, ref i);
			LegAction = CreateLegAction((LegActionTypes)d[i++]);
			LegAction.Decode(d, ref i);
			CompletedLegAction = null;
			if (ReadBool(d, ref i))
			{
				CompletedLegAction = JobLegActionCompletedSegment.CreateCompletedAction((LegActionTypes)d[i++]);
				CompletedLegAction.Decode(d, ref i);
			}
			Odometer = Read4ByteInteger(d, ref i);
			TotalFuel = Read4ByteInteger(d, ref i);
		}
	}
}
