using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	#region QuestionsCompletedJobAction
	/// <summary>
	/// Defines a question completed job action.
	/// </summary>
	public class QuestionsCompletedJobAction : CompletedJobAction
	{
		#region Members
		private int _versionNumber = 1;
		#endregion

		#region Properties
		private Lists.AnsweredQuestions _answeredQuestions;

		/// <summary>
		/// Gets or sets the answered questions.
		/// </summary>
		public Lists.AnsweredQuestions AnsweredQuestions
		{
			get { return _answeredQuestions; }
			set { _answeredQuestions = value; }
		}
		#endregion

		#region Methods 
		/// <summary>
		/// Encodes the item.
		/// </summary>
		/// <param name="stream"></param>
		public override void Encode(MemoryStream stream)
		{
			// The body is buffered so its length is known when the size prefix is written ahead of
			// it.
			using (MemoryStream ms = new MemoryStream())
			{
				//Append the base
				base.Encode(ms);

				//Append stuff
				_answeredQuestions.Encode(ms);

				//Write version
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				//Write size
				BaseLayer.WriteMoreFlag(stream, (int)ms.Length);
				//Write the buffer
				BaseLayer.CopyStream(ms, stream);
			}
		}

		/// <summary>
		/// Decodes the item.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="index"></param>
		public override void Decode(byte[] data, ref int index)
		{
			int version = BaseLayer.ReadMoreFlag(data, ref index);
			int size = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);

			// This writes into the existing answer list, so the constructor that takes answers
			// must not be passed null.
			_answeredQuestions.Decode(data, ref index);

			//Compute our size
			int length = (index - start);

			//If there is a size marker beyond what we consumed
			if (size > length)
			{
				//Advance to the next item
				index += (size - length);
			}
		}
		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of the class.
		/// </summary>
		public QuestionsCompletedJobAction()
		{
			// Decode fills this instance in place, so it must exist before Decode is called.
			_answeredQuestions = new Lists.AnsweredQuestions();
		}

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        public QuestionsCompletedJobAction(int actionId,
                                           Lists.AnsweredQuestions answers,
                                           JobActionTypes jobActionType)
            : base(jobActionType, actionId)
        {
            _answeredQuestions = answers;
        }
		#endregion
	}
	#endregion
}
