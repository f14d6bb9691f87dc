namespace MelbeMex.Sys.IO.Serial
{
	/// <summary>
	/// Bytes received on a serial link.
	/// </summary>
	public delegate void SerialIORxHandler(ISerialIO sender, byte[] data);
}
