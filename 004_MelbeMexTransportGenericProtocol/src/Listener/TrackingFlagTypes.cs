namespace MelbeMex.Transport.GenericProtocol.Listener
{
	/// <summary>
	/// Kinds of tracking flag a tracking report carries.
	/// </summary>
	public enum TrackingFlagTypes
	{
		LoginStatus,
	}
}
