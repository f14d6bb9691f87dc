using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets
{
	/// <summary>
	/// Questions about the pallets of a leg, with whether proof of delivery and a delay reason are needed.
	/// Wire form: version, length, the QuestionAction body, then PodRequired, DelayReasonRequired.
	/// </summary>
	public class PalletsQuestionAction : QuestionAction
	{
		private int _versionNumber = 1;

		public bool PodRequired { get; set; }
		public bool DelayReasonRequired { get; set; }

		public PalletsQuestionAction() : base(LegActionTypes.PalletQuestions)
		{
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			PodRequired = BaseLayer.ReadBool(data, ref index);
			DelayReasonRequired = BaseLayer.ReadBool(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				BaseLayer.WriteBool(payload, PodRequired);
				BaseLayer.WriteBool(payload, DelayReasonRequired);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
