using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// The answers of a pre-trip or post-trip check.
	/// </summary>
	public class TripAnswerSegment : SegmentLayer
	{
		public TripAnswerSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.TripAnswers;
		}

		public TripAnswerSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.TripAnswers)
		{
		}

		public bool PreTrip { get; set; }
		private AnsweredQuestions _answers = new AnsweredQuestions();
		public AnsweredQuestions Answers { get { return _answers; } set { _answers = value ?? new AnsweredQuestions(); } }

		protected override bool EncodeFields(MemoryStream ms)
		{
			WriteBool(ms, PreTrip);
			Answers.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			PreTrip = ReadBool(d, ref i);
			Answers.Decode(d, ref i);
		}
	}
}
