namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// One thing to do for the whole job (see JobAction).
	/// </summary>
	public interface IJobAction : IPacketEncode
	{
		JobActionTypes JobActionType { get; set; }
		int DispatchId { get; set; }
		int JobActionId { get; set; }
		int JobActionNumber { get; set; }
		string Title { get; set; }
		string Notes { get; set; }
		JobActionStatus Status { get; set; }
		string ExternalReference { get; set; }
		event JobActionEvent OnJobActionStatusChanged;
	}
}
