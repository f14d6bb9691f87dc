namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
    /// <summary>
    /// Register SMS Event action
    /// </summary>
    public enum RegisterSMSEventAction
    {
        /// <summary>
        /// Numeric values are part of the shell protocol; do not renumber.
        /// </summary>
        UnRegister = 0,
        Register = 1,
    }
}
