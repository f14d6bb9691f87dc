namespace MelbeMex.Sys.IO.Nec
{
	/// <summary>
	/// A NEC packet for the handlers in turn; a handler that consumed it sets handled.
	/// </summary>
	public delegate void PacketHandler(NECPacket necPacket, ref bool handled);
}
