using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Message
{
	/// <summary>
	/// A free-text message from the driver, about a safe journey plan when SjpId is above 0.
	/// </summary>
	public class MessageSendSegment : SegmentLayer
	{
		public MessageSendSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.MessageSend;
		}

		public MessageSendSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.MessageSend)
		{
		}

		public string Message { get; set; }
		public int SjpId { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			WriteString(ms, Message);
			Write4ByteInteger(ms, SjpId);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			Message = ReadString(d, ref i);
			SjpId = Read4ByteInteger(d, ref i);
		}
	}
}
