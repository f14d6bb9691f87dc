using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// Represents an type of action that contains a series of questions.
	/// </summary>
	public class QuestionAction : LegAction
	{
		/// <summary>
		/// Bumped to 2 when the optional validation block was added; Decode only reads that block
		/// when the incoming version is 2 or more.
		/// </summary>
		private int _versionNumber = 2;
		public QuestionAction()
			: this(LegActionTypes.Questions)
		{
		}

		public QuestionAction(LegActionTypes actionType)
		{
			LegActionType = actionType;
			QuestionListId = new Lists.ListId();
		}

		private Lists.ListId _questionListId;

		/// <summary>
		/// Gets or sets the question list id.
		/// </summary>
		public Lists.ListId QuestionListId
		{
			get { return _questionListId; }
			set { _questionListId = value; }
		}

		private Common.QuestionGroupValidation _validation;

		/// <summary>
		/// Optional validation settings for this question group.
		/// </summary>
		public Common.QuestionGroupValidation Validation
		{
			get { return _validation; }
			set { _validation = value; }
		}

		/// <summary>
		/// Encodes the action into the stream.
		/// </summary>
		/// <param name="stream"></param>
		public override void Encode(MemoryStream stream)
		{
			// The body is built in a scratch stream first so its length is known before the
			// version and size prefixes are written to the real stream.
			using (MemoryStream ms = new MemoryStream())
			{
				base.Encode(ms);

				//Append stuff
				QuestionListId.Encode(ms);

				// A presence flag precedes the validation block, so a null Validation is encoded
				// as a single false rather than being skipped.
				if (_validation != null)
				{
					//Write true and encode the details
					BaseLayer.WriteBool(ms, true);

					//Append validation
					_validation.Encode(ms);
				}
				else
				{
					//Write false
					BaseLayer.WriteBool(ms, false);
				}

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
			// Size counts only the body bytes after the two prefixes, so a newer sender's extra
			// trailing fields can be skipped.
			int size = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);

			QuestionListId.Decode(data, ref index);

			//Defaults to null
			_validation = null;

			//Older versions dont have this information
			if (version >= 2 && BaseLayer.ReadBool(data, ref index))
			{
				_validation = new Common.QuestionGroupValidation();
				_validation.Decode(data, ref index);
			}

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
