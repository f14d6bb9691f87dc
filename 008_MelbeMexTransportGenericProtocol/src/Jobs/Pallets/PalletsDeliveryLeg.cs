using System.IO;
using static MelbeMex.Transport.GenericProtocol.BaseLayer;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets
{
	/// <summary>
	/// A delivery leg of a pallet job, possibly the leg the unit adds to return rejected items.
	/// Wire form: as a pickup leg, then the return flag and the exchange pallet order number.
	/// </summary>
	public class PalletsDeliveryLeg : PalletsPickupLeg
	{
		public PalletsDeliveryLeg()
		{
			LegType = LegTypes.Delivery;
			ExchangePalletOrderNo = string.Empty;
		}

		public bool IsReturnRejectedItemsLeg { get; set; }
		public string ExchangePalletOrderNo { get; set; }

		protected override void DecodeMore(byte[] data, ref int index)
		{
			IsReturnRejectedItemsLeg = ReadBool(data, ref index);
			ExchangePalletOrderNo = ReadString(data, ref index, NO_MAX_LENGTH);
		}

		protected override void EncodeMore(MemoryStream stream)
		{
			WriteBool(stream, IsReturnRejectedItemsLeg);
			WriteString(stream, ExchangePalletOrderNo, NO_MAX_LENGTH);
		}
	}
}
