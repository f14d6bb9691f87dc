/*
 * Pallet transfer kinds; None is -1, so TransferOn is 0 and the count runs to FreeFloatReturn at
 * 13.
 */
namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets
{
	public enum PalletTransferTypes
	{
		None = -1,

		TransferOn = 0,

		TransferOff,

		ExchangeOff,

		ExchangeOn,

		Direct,

		Dehire,

		Issue,
		OnSite,
		OffSite,
		NearSite,
		Customer,
		Freefloat,
		FreeFloatOffSite,
		FreeFloatReturn,
	}
}
