namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Recovery
{
	public class RecoveryJob : Job
	{
		public RecoveryJob()
		{
			JobType = JobTypes.Recovery;
		}
	}
}
