namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
    /// <summary>
    /// Register BarcodeEvent action
    /// </summary>
    public enum RegisterBarcodeEventAction
    {
        /// <summary>
        /// Numeric values are part of the shell protocol; do not renumber.
        /// </summary>
        UnRegister = 0,
        Register = 1,
    }
}
