using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney
{
	/// <summary>
	/// An event of a safe journey plan (declared, completed...), with the answers when there are any.
	/// </summary>
	public class SafeJourneySimpleEventSegment : SegmentLayer
	{
		public SafeJourneySimpleEventSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.SafeJourneySimpleEvent;
		}

		public SafeJourneySimpleEventSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.SafeJourneySimpleEvent)
		{
		}

		public int SjpId { get; set; }
		public SafeJourneyEventType EventType { get; set; }
		public AnsweredQuestions Answers { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, SjpId);
			ms.WriteByte((byte)EventType);
			// A presence bool goes before the answers; false means no answer bytes follow.
			WriteBool(ms, Answers != null); if (Answers != null) Answers.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			SjpId = Read4ByteInteger(d, ref i);
			EventType = (SafeJourneyEventType)d[i++];
			// Answers is cleared first, so a missing block leaves null rather than a stale value.
			Answers = null; if (ReadBool(d, ref i)) { Answers = new AnsweredQuestions(); Answers.Decode(d, ref i); }
		}
	}
}
