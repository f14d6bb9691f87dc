namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger
{
	public class PassengerJob : Job
	{
		public PassengerJob()
		{
			JobType = JobTypes.Passenger;
		}
	}
}
