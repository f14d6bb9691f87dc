using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Message
{
	/// <summary>
	/// An e-mail the driver sends through the base.
	/// </summary>
	public class MessageSendEmailSegment : SegmentLayer
	{
		public MessageSendEmailSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.MessageSendEmail;
		}

		public MessageSendEmailSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.MessageSendEmail)
		{
		}

		public string EmailAddress { get; set; }
		public string Message { get; set; }

		/// <summary>
		/// The address goes before the message, and both are plain strings read back in that order,
		/// so swapping either side swaps the values silently.
		/// </summary>
		protected override bool EncodeFields(MemoryStream ms)
		{
			WriteString(ms, EmailAddress);
			WriteString(ms, Message);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			EmailAddress = ReadString(d, ref i);
			Message = ReadString(d, ref i);
		}
	}
}
