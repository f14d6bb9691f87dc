using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Message
{
	/// <summary>
	/// Tells the base a message reached the unit.
	/// </summary>
	public class MessageReceivedSegment : SegmentLayer
	{
		public MessageReceivedSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.MessageReceived;
		}

		public MessageReceivedSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.MessageReceived)
		{
		}

		public int MessageId { get; set; }

		/// <summary>
		/// The body is only the 4-byte message id, and DecodeFields reads it back with the same
		/// width, so both sides must change together.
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
