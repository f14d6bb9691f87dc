namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets
{
	public class PalletsDeliveryLeg : Leg
	{
		public PalletsDeliveryLeg()
		{
			LegType = LegTypes.PalletsDelivery;
		}
	}
}
