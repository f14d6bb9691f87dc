namespace MelbeMex.Sys.IO.Nec
{
	/// <summary>
	/// The first payload byte of a SpecialCommand packet.
	/// </summary>
	public enum SpecialCommandId : byte
	{
		VersionSerialNumber = 0x60,
	}
}
