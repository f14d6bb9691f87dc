namespace MelbeMex.Transport.GenericProtocol
{
	/// <summary>
	/// Extended field kinds of the protocol. A string of standard length is written with the standard delimiter (18).
	/// </summary>
	public enum ExtendedTypes
	{
		UTF8StringStandardLength = 18,
	}
}
