using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets
{
	/// <summary>
	/// The pallets picked up, with the lists they were chosen from and the answers for rejected pallets.
	/// Wire form: version, length, the CompletedAction body, then PalletListId, DivisionListId, DivisionId, DelayReasonId, Pallets, RejectedAnswers.
	/// </summary>
	public class PalletsPickupCompletedAction : CompletedAction
	{
		private int _versionNumber = 1;

		public ListId PalletListId { get; set; } = new ListId();
		public ListId DivisionListId { get; set; } = new ListId();
		public int DivisionId { get; set; }
		public int DelayReasonId { get; set; }
		public List<PalletLoad> Pallets { get; set; } = new List<PalletLoad>();
		/// <summary>
		/// This is null by default. Null is written as a false flag with no body.
		/// </summary>
		public AnsweredQuestions RejectedAnswers { get; set; }

		public PalletsPickupCompletedAction()
		{
			LegActionType = LegActionTypes.PalletPickup;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			// Both list ids are decoded in place, and Encode calls them directly, so neither may
			// be null.
			PalletListId.Decode(data, ref index);
			DivisionListId.Decode(data, ref index);
			DivisionId = BaseLayer.Read4ByteInteger(data, ref index);
			DelayReasonId = BaseLayer.Read4ByteInteger(data, ref index);
			Pallets = PalletLoad.ReadList(data, ref index);
			// A true flag is followed by an AnsweredQuestions body. A false flag leaves
			// RejectedAnswers as it was before Decode.
			if (BaseLayer.ReadBool(data, ref index))
			{
				RejectedAnswers = new AnsweredQuestions();
				RejectedAnswers.Decode(data, ref index);
			}
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				PalletListId.Encode(payload);
				DivisionListId.Encode(payload);
				BaseLayer.Write4ByteInteger(payload, DivisionId);
				BaseLayer.Write4ByteInteger(payload, DelayReasonId);
				PalletLoad.WriteList(payload, Pallets);
				BaseLayer.WriteBool(payload, RejectedAnswers != null);
				if (RejectedAnswers != null)
					RejectedAnswers.Encode(payload);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
