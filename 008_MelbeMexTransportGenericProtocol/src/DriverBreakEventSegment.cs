using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// A break event: a missed or an early-finished break.
	/// </summary>
	public class DriverBreakEventSegment : SegmentLayer
	{
		public DriverBreakEventSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.DriverBreakEvent;
		}

		public DriverBreakEventSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.DriverBreakEvent)
		{
		}

		public BreakEventType BreakType { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			// One byte: enum values above 255 keep only their low 8 bits.
			ms.WriteByte((byte)BreakType);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			// The byte is cast without a check, so an unknown value becomes an undefined
			// BreakEventType.
			BreakType = (BreakEventType)d[i++];
		}
	}
}
