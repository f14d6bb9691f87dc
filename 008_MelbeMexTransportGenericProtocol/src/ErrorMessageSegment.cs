using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// An error the base reports about something the unit sent.
	/// </summary>
	public class ErrorMessageSegment : SegmentLayer
	{
		public ErrorMessageSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.ErrorMessage;
		}

		public ErrorMessageSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.ErrorMessage)
		{
		}

		public LogisticsErrorCodes ErrorCode { get; set; }
		public string ErrorMessage { get; set; }
		public byte[] AssociatedData { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			// The error code goes out as a full 4-byte integer, not a MoreFlag.
			Write4ByteInteger(ms, (int)ErrorCode);
			WriteString(ms, ErrorMessage);
			// A null AssociatedData goes out as length 0 with no bytes.
			WriteMoreFlag(ms, AssociatedData == null ? 0 : AssociatedData.Length); if (AssociatedData != null) ms.Write(AssociatedData, 0, AssociatedData.Length);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			ErrorCode = (LogisticsErrorCodes)Read4ByteInteger(d, ref i);
			ErrorMessage = ReadString(d, ref i);
			// Always yields an array, empty for length 0, so a null sent comes back as an empty
			// array.
			AssociatedData = new byte[ReadMoreFlag(d, ref i)]; Array.Copy(d, i, AssociatedData, 0, AssociatedData.Length); i += AssociatedData.Length;
		}
	}
}
