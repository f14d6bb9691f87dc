namespace MelbeMex.Sys.Comms
{
	/// <summary>
	/// A packet went out (sent = true) or came in (sent = false).
	/// </summary>
	public delegate void CommsPacketSentOrReceived(bool sent);
}
