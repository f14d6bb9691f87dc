namespace MelbeMex.Sys.Comms
{
	/// <summary>
	/// A comms state change (interrupted, reconnected).
	/// </summary>
	public delegate void CommsDelegate();
}
