namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// Leg actions are not keeped when the device is finished at depart and keep Leg Id and Leg Action Id inside this object.
	/// </summary>
	public interface ICompetedAction : IPacketEncode
	{
		/// <summary>
		/// Leg Action Type
		/// </summary>
		LegActionTypes LegActionType { get; }

		/// <summary>
		/// Leg Action Id.
		/// </summary>
		int LegActionId { get; }
	}

	/// <summary>
	/// Job-action counterpart of ICompetedAction. It keeps only the type and the id once the full
	/// job action is no longer held.
	/// </summary>
	public interface ICompletedJobAction : IPacketEncode
	{
		/// <summary>
		/// Job Action Type.
		/// </summary>
		JobActionTypes JobActionType { get; }

		/// <summary>
		/// Job Action Id.
		/// </summary>
		int JobActionId { get; }
	}
}
