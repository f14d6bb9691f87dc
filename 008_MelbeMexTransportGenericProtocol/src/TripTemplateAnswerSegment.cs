using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// The answers to the items of a pre-trip or post-trip template: pre-trip flag, count, answers.
	/// </summary>
	public class TripTemplateAnswerSegment : SegmentLayer
	{
		public TripTemplateAnswerSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.TripTemplateAnswer;
		}

		public TripTemplateAnswerSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.TripTemplateAnswer)
		{
		}

		public bool PreTrip { get; set; }
		private List<TripTemplateItemAnswer> _answers = new List<TripTemplateItemAnswer>();
		public List<TripTemplateItemAnswer> Answers { get { return _answers; } set { _answers = value ?? new List<TripTemplateItemAnswer>(); } }

		protected override bool EncodeFields(MemoryStream ms)
		{
			WriteBool(ms, PreTrip);
			WriteMoreFlag(ms, Answers.Count);
			foreach (TripTemplateItemAnswer answer in Answers)
				answer.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			PreTrip = ReadBool(d, ref i);
			int count = ReadMoreFlag(d, ref i);
			_answers = new List<TripTemplateItemAnswer>();
			for (int n = 0; n < count; n++)
			{
				TripTemplateItemAnswer answer = new TripTemplateItemAnswer();
				answer.Decode(d, ref i);
				_answers.Add(answer);
			}
		}
	}
}
