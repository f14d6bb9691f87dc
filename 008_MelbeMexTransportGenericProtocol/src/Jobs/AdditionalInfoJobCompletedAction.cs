using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// The answers the driver gave for additional information.
	/// Wire form: version, length, the CompletedJobAction body, then AnsweredQuestions.
	/// </summary>
	public class AdditionalInfoJobCompletedAction : CompletedJobAction
	{
		private int _versionNumber = 1;

		public AnsweredQuestions AnsweredQuestions { get; set; }

		public AdditionalInfoJobCompletedAction()
		{
			JobActionType = JobActionTypes.AdditionalInfo;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			AnsweredQuestions = ReadAnswers(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream m = new MemoryStream())
			{
				base.Encode(m);
				WriteAnswers(m, AnsweredQuestions);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)m.Length);
				BaseLayer.CopyStream(m, stream);
			}
		}

		private static AnsweredQuestions ReadAnswers(byte[] data, ref int index)
		{
			if (!BaseLayer.ReadBool(data, ref index))
				return null;
			AnsweredQuestions answers = new AnsweredQuestions();
			answers.Decode(data, ref index);
			return answers;
		}

		private static void WriteAnswers(MemoryStream m, AnsweredQuestions answers)
		{
			BaseLayer.WriteBool(m, answers != null);
			if (answers != null)
				answers.Encode(m);
		}
	}
}
