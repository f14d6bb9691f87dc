namespace MelbeMex.Transport.GenericProtocol
{
	/// <summary>
	/// What a DeviceLayer carries (its Type): 1 is a keep alive (DeviceLayer.KEEP_ALIVE_TYPE), 2 a message of segments.
	/// </summary>
	public enum ProtocolCommand : byte
	{
		KeepAlive = 1,
		SendMesg = 2,
	}
}
