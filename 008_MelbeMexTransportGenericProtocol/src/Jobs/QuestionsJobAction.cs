using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	#region QuestionsJobAction
	/// <summary>
	/// Defines a question job action.
	/// </summary>
	public class QuestionsJobAction : JobAction
	{
		#region Members
		private int _versionNumber = 1;
		#endregion

		#region Properties
		private Lists.ListId _questionListId;

		/// <summary>
		/// Gets or sets the question list id.
		/// </summary>
		public Lists.ListId QuestionListId
		{
			get { return _questionListId; }
			set { _questionListId = value; }
		}
		#endregion

		#region Methods 
		/// <summary>
		/// Encodes the item.
		/// </summary>
		/// <param name="stream"></param>
		public override void Encode(MemoryStream stream)
		{
			// The body is buffered so the version and the size of the body can be written before
			// it.
			using (MemoryStream ms = new MemoryStream())
			{
				//Append the base
				base.Encode(ms);

				//Append stuff
				_questionListId.Encode(ms);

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
			// Start is taken after both prefixes because the encoded size covers only the body.
			int start = index;
			base.Decode(data, ref index);

			_questionListId.Decode(data, ref index);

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
		public QuestionsJobAction()
		{
			// The list id is created here because Decode reads into the existing instance instead
			// of replacing it.
			_questionListId = new Lists.ListId();
		}

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        public QuestionsJobAction(JobActionTypes jobActionType)
        {
            _questionListId = new Lists.ListId();
            JobActionType = jobActionType;
        }
		#endregion
	}
	#endregion
}
