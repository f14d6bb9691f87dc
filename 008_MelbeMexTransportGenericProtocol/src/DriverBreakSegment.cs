using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// The driver started or ended a break or non-driving work.
	/// </summary>
	public class DriverBreakSegment : SegmentLayer
	{
		public DriverBreakSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.DriverBreak;
		}

		public DriverBreakSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.DriverBreak)
		{
		}

		public bool StartBreak { get; set; }
		public BreakType BreakType { get; set; }
		public int Odometer { get; set; }
		public int TotalFuel { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			// Order here (flag, type byte, odometer, fuel) must match DecodeFields exactly.
			WriteBool(ms, StartBreak);
			ms.WriteByte((byte)BreakType);
			Write4ByteInteger(ms, Odometer);
			Write4ByteInteger(ms, TotalFuel);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			StartBreak = ReadBool(d, ref i);
			// The break type is one byte, cast without a range check.
			BreakType = (BreakType)d[i++];
			Odometer = Read4ByteInteger(d, ref i);
			TotalFuel = Read4ByteInteger(d, ref i);
		}
	}
}
