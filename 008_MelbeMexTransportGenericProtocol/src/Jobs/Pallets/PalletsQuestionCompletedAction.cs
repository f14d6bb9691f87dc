using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets
{
	/// <summary>
	/// The answers to the pallet questions of a leg.
	/// Wire form: version, length, the QuestionCompletedAction body, then DelayReasonId, DelayListId, HasDocumentation.
	/// </summary>
	public class PalletsQuestionCompletedAction : QuestionCompletedAction
	{
		private int _versionNumber = 1;

		public int DelayReasonId { get; set; }
		public ListId DelayListId { get; set; } = new ListId();
		public bool HasDocumentation { get; set; }

		/// <summary>
		/// The action type goes through the base constructor rather than being set here.
		/// </summary>
		public PalletsQuestionCompletedAction() : base(LegActionTypes.PalletQuestions)
		{
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			DelayReasonId = BaseLayer.Read4ByteInteger(data, ref index);
			// A fresh ListId is decoded, so a null set by a caller does not affect Decode.
			DelayListId = new ListId();
			DelayListId.Decode(data, ref index);
			HasDocumentation = BaseLayer.ReadBool(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				// The order is DelayReasonId, DelayListId, then HasDocumentation. A null
				// DelayListId is written as a default ListId, so HasDocumentation stays in place.
				BaseLayer.Write4ByteInteger(payload, DelayReasonId);
				(DelayListId ?? new ListId()).Encode(payload);
				BaseLayer.WriteBool(payload, HasDocumentation);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
