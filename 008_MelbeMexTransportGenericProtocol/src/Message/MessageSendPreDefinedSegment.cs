using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Message
{
	/// <summary>
	/// A predefined message picked by the driver: the list and the message id in it.
	/// </summary>
	public class MessageSendPreDefinedSegment : SegmentLayer
	{
		public MessageSendPreDefinedSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.MessageSendPreDefined;
		}

		public MessageSendPreDefinedSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.MessageSendPreDefined)
		{
		}

		private ListId _predefinedListId = new ListId();
		/// <summary>
		/// The setter turns null into a fresh ListId, so EncodeFields can always call
		/// PredefinedListId.Encode without a null check.
		/// </summary>
		public ListId PredefinedListId { get { return _predefinedListId; } set { _predefinedListId = value ?? new ListId(); } }
		public int MessageId { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			PredefinedListId.Encode(ms);
			Write4ByteInteger(ms, MessageId);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			// Decodes into the existing ListId instead of replacing it, so code holding the old
			// reference sees the new values.
			PredefinedListId.Decode(d, ref i);
			MessageId = Read4ByteInteger(d, ref i);
		}
	}
}
