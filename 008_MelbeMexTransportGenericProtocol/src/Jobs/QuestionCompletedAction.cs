using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// Represents a series of question answers
	/// </summary>
	public class QuestionCompletedAction : CompletedAction
	{
		private int _versionNumber = 1;

		/// <summary>
		/// Defaults to action id 0 with an empty answer list so Decode has an instance to fill.
		/// </summary>
		public QuestionCompletedAction()
			: this(0, new Lists.AnsweredQuestions(), LegActionTypes.Questions)
		{
		}

		public QuestionCompletedAction(int actionId, Lists.AnsweredQuestions answers)
			: this(actionId, answers, LegActionTypes.Questions)
		{
		}

		public QuestionCompletedAction(LegActionTypes actionType)
			: this(0, new Lists.AnsweredQuestions(), actionType)
		{
		}

		public QuestionCompletedAction(int actionId, Lists.AnsweredQuestions answers, LegActionTypes actionType)
			: base(actionType, actionId)
		{
			AnsweredQuestions = answers;
		}

		private Lists.AnsweredQuestions _answeredQuestions;

		/// <summary>
		/// Gets the list of answered questions.
		/// </summary>
		public Lists.AnsweredQuestions AnsweredQuestions
		{
			get { return _answeredQuestions; }
			set { _answeredQuestions = value; }
		}

		/// <summary>
		/// Encodes the action into the stream.
		/// </summary>
		/// <param name="stream"></param>
		public override void Encode(MemoryStream stream)
		{
			// The body goes to a scratch stream so its byte length can be written as a prefix
			// ahead of it.
			using (MemoryStream ms = new MemoryStream())
			{
				//Append the base
				base.Encode(ms);

				//Append stuff
				AnsweredQuestions.Encode(ms);

				//Write version
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				//Write size
				BaseLayer.WriteMoreFlag(stream, (int)ms.Length);
				//Write the buffer
				BaseLayer.CopyStream(ms, stream);
			}
		}

		/// <summary>
		/// Decodes the action from the data at the index.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="index"></param>
		public override void Decode(byte[] data, ref int index)
		{
			int version = BaseLayer.ReadMoreFlag(data, ref index);
			// If a newer sender appends fields, the reader skips the body bytes it did not consume
			// by comparing size with what it read.
			int size = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);

			AnsweredQuestions.Decode(data, ref index);

			//Compute our size
			int length = (index - start);

			//If there is a size marker beyond what we consumed
			if (size > length)
			{
				//Advance to the next item
				index += (size - length);
			}
		}
	}
}
