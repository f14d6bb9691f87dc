/*
 * Holds audio playback states numbered from 1, connection states, and the handler for profile
 * connection changes.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Network
{
    public enum Audio_State
    {
        Started = 1,
        Playing = 2,
        Finished = 3
    }

    public enum ConnectionState
    {
        Connected,
        Connecting,
        Disconnected
    }

    public delegate void CurrentProfileConnectionChangedEventHandler(bool isConnected);
}
