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
			Pallets = ReadPallets(data, ref index);
			DivisionName = BaseLayer.ReadString(data, ref index, 18);
			TotalWeightKg = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream m = new MemoryStream())
			{
				base.Encode(m);
				BaseLayer.WriteBool(m, SkipPalletQuestions);
				BaseLayer.Write4ByteInteger(m, DivisionId);
				WritePallets(m, Pallets);
				BaseLayer.WriteString(m, DivisionName, 18);
				BaseLayer.Write4ByteInteger(m, TotalWeightKg);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)m.Length);
				BaseLayer.CopyStream(m, stream);
			}
		}

		private static List<PalletLoad> ReadPallets(byte[] data, ref int index)
		{
			List<PalletLoad> pallets = new List<PalletLoad>();
			int count = BaseLayer.Read2ByteInteger(data, ref index);
			for (int i = 0; i < count; i++)
			{
				PalletLoad palletLoad = new PalletLoad();
				palletLoad.Decode(data, ref index);
				pallets.Add(palletLoad);
			}
			return pallets;
		}

		private static void WritePallets(MemoryStream m, List<PalletLoad> pallets)
		{
			BaseLayer.Write2ByteInteger(m, pallets.Count);
			foreach (PalletLoad palletLoad in pallets)
				palletLoad.Encode(m);
		}
	}
}
