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
			// The version is read and ignored.
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			// Presence flag: when false, no AnsweredQuestions body follows.
			if (BaseLayer.ReadBool(data, ref index))
			{
				AnsweredQuestions = new AnsweredQuestions();
				AnsweredQuestions.Decode(data, ref index);
			}
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				// The CompletedJobAction body sits inside the length-prefixed payload, so a reader
				// can skip the whole action by its length.
				base.Encode(payload);
				BaseLayer.WriteBool(payload, AnsweredQuestions != null);
				if (AnsweredQuestions != null)
					AnsweredQuestions.Encode(payload);

				// Version and length go before the buffered body, whose size is only known once it
				// is written.
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
