using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.PreDefinedFunction
{
	/// <summary>
	/// The base starts or stops a predefined function on the unit.
	/// </summary>
	public class PreDefinedFunctionSegment : SegmentLayer
	{
		public PreDefinedFunctionSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.PreDefinedFunction;
		}

		public PreDefinedFunctionSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.PreDefinedFunction)
		{
		}

		public PredefinedFunction Function { get; set; }
		public bool Start { get; set; }
		public byte[] Parameters { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			// Function is cast to one byte, so only values 0–255 survive the round trip.
			ms.WriteByte((byte)Function);
			WriteBool(ms, Start);
			// Null Parameters go out as a zero length with no bytes after it.
			WriteMoreFlag(ms, Parameters == null ? 0 : Parameters.Length); if (Parameters != null) ms.Write(Parameters, 0, Parameters.Length);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			Function = (PredefinedFunction)d[i++];
			Start = ReadBool(d, ref i);
			// This always creates an array, so null Parameters on the sending side come back as an
			// empty array, not null.
			Parameters = new byte[ReadMoreFlag(d, ref i)]; Array.Copy(d, i, Parameters, 0, Parameters.Length); i += Parameters.Length;
		}
	}
}
