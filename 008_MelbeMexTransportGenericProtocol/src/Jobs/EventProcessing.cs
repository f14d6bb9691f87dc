namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// Event that triggers when the status of job/leg/leg action changes.
	/// </summary>
	public delegate void JobEvent(IJob job);
	/// <summary>
	/// Leg-level counterpart of JobEvent. The handler receives the leg whose status changed.
	/// </summary>
	public delegate void LegEvent(ILeg leg);
	/// <summary>
	/// Raised with the leg action whose status changed.
	/// </summary>
	public delegate void LegActionEvent(ILegAction legAction);
	/// <summary>
	/// Raised with the job action whose status changed.
	/// </summary>
	public delegate void JobActionEvent(IJobAction jobAction);
}
