using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets
{
	/// <summary>
	/// Pick up pallets: the loads to collect and the division they belong to.
	/// Wire form: version, length, the LegAction body, then SkipPalletQuestions, DivisionId, Pallets, DivisionName, TotalWeightKg.
	/// </summary>
	public class PalletsPickupAction : LegAction
	{
		private int _versionNumber = 1;

		public bool SkipPalletQuestions { get; set; }
		public int DivisionId { get; set; }
		public List<PalletLoad> Pallets { get; set; } = new List<PalletLoad>();
		public string DivisionName { get; set; } = string.Empty;
		public int TotalWeightKg { get; set; }

		public PalletsPickupAction()
		{
			// PalletsPickupCompletedAction uses the same PalletPickup type.
			LegActionType = LegActionTypes.PalletPickup;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			SkipPalletQuestions = BaseLayer.ReadBool(data, ref index);
			DivisionId = BaseLayer.Read4ByteInteger(data, ref index);
			// Pallets is replaced by the decoded list, not appended to; ReadList and WriteList set
			// the list form.
			Pallets = PalletLoad.ReadList(data, ref index);
			DivisionName = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			TotalWeightKg = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				BaseLayer.WriteBool(payload, SkipPalletQuestions);
				BaseLayer.Write4ByteInteger(payload, DivisionId);
				PalletLoad.WriteList(payload, Pallets);
				// DivisionName and TotalWeightKg come after Pallets on the wire; Decode reads them
				// in this same order.
				BaseLayer.WriteString(payload, DivisionName, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.Write4ByteInteger(payload, TotalWeightKg);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
