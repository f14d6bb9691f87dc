namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Service
{
	public class ServiceJob : Job
	{
		public ServiceJob()
		{
			JobType = JobTypes.Service;
		}
	}
}
