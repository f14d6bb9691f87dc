/*
 * Callback carrying a keep-alive interval in seconds, used by
 * IMccDataHandler.OnKeepAliveSecondsChanged.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    public delegate void KeepAliveSecondsChanged(int seconds);
}
