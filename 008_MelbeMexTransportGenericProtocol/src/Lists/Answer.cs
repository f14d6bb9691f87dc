using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// The answer to one question of a question list, with an optional photo and the answers to
	/// the follow-up questions it opened.
	/// Wire form: version, length, question id, answer, flags (1 photo, 2 conditional answers), then those.
	/// </summary>
	public class Answer : IPacketEncode
	{
		private int _versionNumber = 1;
		private int _questionId;
		private string _questionAnswer;
		private byte[] _photo;
		private AnsweredQuestions _conditionalAnsweredQuestions;

		public Answer()
		{
			_questionAnswer = string.Empty;
			_photo = new byte[0];
		}

		public Answer(int questionId, string questionAnswer) : this()
		{
			_questionId = questionId;
			_questionAnswer = questionAnswer;
		}

		/// <summary>
		/// The photo is cloned so the copies don't share bytes; a null photo becomes an empty
		/// array.
		/// </summary>
		public Answer(Answer answer)
		{
			_questionId = answer._questionId;
			_questionAnswer = answer._questionAnswer;
			_photo = answer._photo == null ? new byte[0] : (byte[])answer._photo.Clone();
			if (answer._conditionalAnsweredQuestions != null)
				_conditionalAnsweredQuestions = new AnsweredQuestions(answer._conditionalAnsweredQuestions);
		}

		public int QuestionId
		{
			get { return _questionId; }
			set { _questionId = value; }
		}

		public string QuestionAnswer
		{
			get { return _questionAnswer; }
			set { _questionAnswer = value; }
		}

		public byte[] Photo
		{
			get { return _photo; }
			set { _photo = value; }
		}

		public AnsweredQuestions ConditionalAnsweredQuestions
		{
			get { return _conditionalAnsweredQuestions; }
			set { _conditionalAnsweredQuestions = value; }
		}

		public void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			_questionId = BaseLayer.Read4ByteInteger(data, ref index);
			_questionAnswer = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			// Bit 1 means a photo follows and bit 2 means conditional answers follow; with 3, the
			// photo comes first.
			int flags = BaseLayer.ReadMoreFlag(data, ref index);
			// Fields are reset before reading, so a reused instance doesn't keep an old photo.
			// With no photo the result is an empty array, not null.
			_photo = new byte[0];
			if ((flags & 1) != 0)
			{
				_photo = new byte[BaseLayer.ReadMoreFlag(data, ref index)];
				// This throws if data holds fewer bytes than the declared photo length.
				Array.Copy(data, index, _photo, 0, _photo.Length);
				index += _photo.Length;
			}
			// Null means the answer opened no follow-up questions.
			_conditionalAnsweredQuestions = null;
			if ((flags & 2) != 0)
			{
				_conditionalAnsweredQuestions = new AnsweredQuestions();
				_conditionalAnsweredQuestions.Decode(data, ref index);
			}
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				// A null photo and an empty one are both sent as "no photo" and come back as an
				// empty array.
				bool hasPhoto = _photo != null && _photo.Length > 0;
				BaseLayer.Write4ByteInteger(payload, _questionId);
				BaseLayer.WriteString(payload, _questionAnswer, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteMoreFlag(payload, (hasPhoto ? 1 : 0) | (_conditionalAnsweredQuestions != null ? 2 : 0));
				if (hasPhoto)
				{
					BaseLayer.WriteMoreFlag(payload, _photo.Length);
					payload.Write(_photo, 0, _photo.Length);
				}
				if (_conditionalAnsweredQuestions != null)
					_conditionalAnsweredQuestions.Encode(payload);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
