namespace MelbeMex.Transport.GenericProtocol.Listener
{
	/// <summary>
	/// Why a tracking report was sent.
	/// </summary>
	public enum ReasonCodes
	{
		Timer,
	}
}
