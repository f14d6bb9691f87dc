using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.PreDefinedFunction
{
	/// <summary>
	/// The result of a predefined function.
	/// </summary>
	public class PreDefinedFunctionResultSegment : SegmentLayer
	{
		public PreDefinedFunctionResultSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.PreDefinedFunctionResult;
		}

		public PreDefinedFunctionResultSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.PreDefinedFunctionResult)
		{
		}

		public PredefinedFunction Function { get; set; }
		public bool Complete { get; set; }
		public byte[] Result { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			// Function is cast to one byte, so only values 0–255 survive the round trip.
			ms.WriteByte((byte)Function);
			WriteBool(ms, Complete);
			// A null Result goes out as a zero length with no bytes after it.
			WriteMoreFlag(ms, Result == null ? 0 : Result.Length); if (Result != null) ms.Write(Result, 0, Result.Length);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			Function = (PredefinedFunction)d[i++];
			Complete = ReadBool(d, ref i);
			// This always creates an array, so a null Result on the sending side comes back as an
			// empty array, not null.
			Result = new byte[ReadMoreFlag(d, ref i)]; Array.Copy(d, i, Result, 0, Result.Length); i += Result.Length;
		}
	}
}
