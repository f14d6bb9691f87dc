namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
    /// <summary>
    /// Avaiable requested actions
    /// </summary>
    public enum RequestedState
    {
        /// <summary>
        /// Values are sent over the shell API; keep them stable.
        /// </summary>
        Ignition = 0,
        IsDriverLoggedIn = 1,
        MDTState = 2,
    }
}
