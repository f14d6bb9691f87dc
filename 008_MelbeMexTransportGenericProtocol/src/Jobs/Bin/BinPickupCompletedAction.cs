using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bin
{
	/// <summary>
	/// A bin pick up: the vessels and weight collected, with the docket number.
	/// Wire form: version, length, the CompletedAction body, then Quantity, ActualWeightKg, DocketNumber.
	/// </summary>
	public class BinPickupCompletedAction : CompletedAction
	{
		private int _versionNumber = 1;

		public int Quantity { get; set; }
		public int ActualWeightKg { get; set; }
		public string DocketNumber { get; set; } = string.Empty;

		public BinPickupCompletedAction()
		{
			LegActionType = LegActionTypes.BinPickup;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			Quantity = BaseLayer.Read4ByteInteger(data, ref index);
			ActualWeightKg = BaseLayer.Read4ByteInteger(data, ref index);
			DocketNumber = BaseLayer.ReadString(data, ref index, 18);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream m = new MemoryStream())
			{
				base.Encode(m);
				BaseLayer.Write4ByteInteger(m, Quantity);
				BaseLayer.Write4ByteInteger(m, ActualWeightKg);
				BaseLayer.WriteString(m, DocketNumber, 18);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)m.Length);
				BaseLayer.CopyStream(m, stream);
			}
		}
	}
}
