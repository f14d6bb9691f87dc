using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Message
{
	/// <summary>
	/// Tells the base the driver has read a message.
	/// </summary>
	public class MessageReadSegment : SegmentLayer
	{
		public MessageReadSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.MessageRead;
		}

		public MessageReadSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.MessageRead)
		{
		}

		public int MessageId { get; set; }

		/// <summary>
		/// The body is only the 4-byte message id, and DecodeFields reads it back with the same
		/// width, so the two methods must change together.
		/// </summary>
		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, MessageId);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			MessageId = Read4ByteInteger(d, ref i);
		}
	}
}
