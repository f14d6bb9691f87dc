namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery
{
	public class DeliveryJob : Job
	{
		public DeliveryJob()
		{
			JobType = JobTypes.Delivery;
		}
	}
}
