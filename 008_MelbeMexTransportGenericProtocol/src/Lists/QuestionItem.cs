using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// One question of a question list: its answer type, the list its answers come from, the lists asked after a
	/// Yes or a No, and how it is shown. Wire form: version, length, ListItem, then the fields below.
	/// </summary>
	public class QuestionItem : ListItem
	{
		private int _versionNumber = 1;

		public QuestionItem()
		{
			// A new question has empty list ids and is mandatory until told otherwise.
			ListId = new ListId();
			YesQuestionList = new ListId();
			NoQuestionList = new ListId();
			IsMandatory = true;
		}

		public QuestionItem(int id, string name, QuestionTypes questionType) : this()
		{
			ItemId = id;
			Name = name;
			QuestionType = questionType;
		}

		public QuestionTypes QuestionType { get; set; }
		public ListId ListId { get; set; }
		public ListId YesQuestionList { get; set; }
		public ListId NoQuestionList { get; set; }
		public string ShortName { get; set; }
		public string DefaultValue { get; set; }
		public string IncorrectAnswerMessage { get; set; }
		public bool IsMandatory { get; set; }
		public bool MultiSelect { get; set; }
		/// <summary>Whether the answer is checked against CorrectAnswer (a check list: against every item being picked).</summary>
		public bool IsAnswerChecked { get; set; }
		public bool IsCheckList { get; set; }
		public string CorrectAnswer { get; set; }

		/// <summary>
		/// True when the answer matches CorrectAnswer, case and surrounding blanks aside.
		/// </summary>
		public bool CheckAnswerCorrect(string answer)
		{
			// A null answer counts as correct only when no correct answer is set, whether that is
			// null or empty.
			if (answer == null)
				return string.IsNullOrEmpty(CorrectAnswer);
			// Blanks and case are ignored, so " Yes " matches "yes".
			return string.Equals(answer.Trim(), (CorrectAnswer ?? string.Empty).Trim(), System.StringComparison.OrdinalIgnoreCase);
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			// The ListItem fields sit inside this item's length, so parsedLength includes them.
			base.Decode(data, ref index);
			QuestionType = (QuestionTypes)BaseLayer.ReadMoreFlag(data, ref index);
			ListId = new ListId();
			ListId.Decode(data, ref index);
			YesQuestionList = new ListId();
			YesQuestionList.Decode(data, ref index);
			NoQuestionList = new ListId();
			NoQuestionList.Decode(data, ref index);
			ShortName = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			DefaultValue = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			IncorrectAnswerMessage = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			// These four flags must stay in the same order as in Encode.
			IsMandatory = BaseLayer.ReadBool(data, ref index);
			MultiSelect = BaseLayer.ReadBool(data, ref index);
			IsAnswerChecked = BaseLayer.ReadBool(data, ref index);
			IsCheckList = BaseLayer.ReadBool(data, ref index);
			// CorrectAnswer is the last field. Anything a newer writer adds after it is skipped by
			// the length check below.
			CorrectAnswer = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				// Null ids are sent as empty ListIds, so decoding always yields non-null ids.
				BaseLayer.WriteMoreFlag(payload, (int)QuestionType);
				(ListId ?? new ListId()).Encode(payload);
				(YesQuestionList ?? new ListId()).Encode(payload);
				(NoQuestionList ?? new ListId()).Encode(payload);
				BaseLayer.WriteString(payload, ShortName, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteString(payload, DefaultValue, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteString(payload, IncorrectAnswerMessage, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteBool(payload, IsMandatory);
				BaseLayer.WriteBool(payload, MultiSelect);
				BaseLayer.WriteBool(payload, IsAnswerChecked);
				BaseLayer.WriteBool(payload, IsCheckList);
				BaseLayer.WriteString(payload, CorrectAnswer, BaseLayer.NO_MAX_LENGTH);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
