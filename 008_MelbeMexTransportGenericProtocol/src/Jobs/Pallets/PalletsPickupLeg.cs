namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets
{
	public class PalletsPickupLeg : Leg
	{
		public PalletsPickupLeg()
		{
			LegType = LegTypes.PalletsPickup;
		}
	}
}
