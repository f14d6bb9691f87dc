namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
    /// <summary>
    /// String delimiters for BaseLayer.WriteString/ReadString in the shell packets.
    /// </summary>
    public static class StringType
    {
        public const byte StringNullTerminated = 0;
    }
}
