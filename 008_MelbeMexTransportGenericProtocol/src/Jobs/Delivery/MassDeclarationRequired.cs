/*
 * Options for requiring a mass declaration, counted from No at 0; Full, Single and Maximum follow
 * at 5 to 7.
 */
namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery
{
	public enum MassDeclarationRequired
	{
		No,						// 0

		Optional,               // 1

		OnPickupRequired,		// 2

		OnDeliveryRequired,		// 3

		RequiredAtEveryLeg,		// 4 Required at every leg.
		Full,
		Single,
		Maximum,
	}
}
