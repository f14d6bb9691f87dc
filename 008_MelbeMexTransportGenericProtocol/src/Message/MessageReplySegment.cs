using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Message
{
	/// <summary>
	/// The reply of the driver to a message from the base.
	/// </summary>
	public class MessageReplySegment : SegmentLayer
	{
		public MessageReplySegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.MessageReply;
		}

		public MessageReplySegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.MessageReply)
		{
		}

		public int MessageId { get; set; }
		public string Message { get; set; }

		/// <summary>
		/// The id goes before the text, and DecodeFields reads them in that order, so reordering
		/// either method alone scrambles the fields.
		/// </summary>
		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, MessageId);
			WriteString(ms, Message);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			MessageId = Read4ByteInteger(d, ref i);
			Message = ReadString(d, ref i);
		}
	}
}
