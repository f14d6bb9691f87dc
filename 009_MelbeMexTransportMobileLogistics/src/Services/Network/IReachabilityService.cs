namespace MelbeMex.Transport.Mobile.Logistics.Services.Network
{
    /// <summary>
    /// Raised through IReachabilityService.ReachabilityChanged; args carry the new state.
    /// </summary>
    public delegate void ReachabilityChangedEventHandler(object sender, ReachabilityChangedArgs args);

    /// <summary>
    /// Tracks mobile and wifi status separately; the Update methods report whether anything
    /// changed, so callers can raise events only on a real transition.
    /// </summary>
    public interface IReachabilityService
    {
        /// <summary>
        /// Occurs when [reachability changed].
        /// </summary>
        event ReachabilityChangedEventHandler ReachabilityChanged;

        /// <summary>
        /// Occurs when [current profile connection changed].
        /// </summary>
        event CurrentProfileConnectionChangedEventHandler CurrentProfileConnectionChanged;

        /// <summary>
        /// when called this will raise the ReachabilityChanged event.
        /// Note: this should be be called by child classes so other listeners will also receive the event.
        /// </summary>
        /// <param name="e">The ReachabilityChangedArgs for the event.</param>
        void OnChange(ReachabilityChangedArgs e);

        /// <summary>
        /// Update the Mobile network status.
        /// </summary>
        /// <returns>True if is changed.</returns>
        bool UpdateMobileNetworkStatus();

        /// <summary>
        /// Update the wifi network status.
        /// </summary>
        /// <returns>True if is changed.</returns>
        bool UpdateWifiNetworkStatus();

        /// <summary>
        ///  Returns true if the current profile is connected.
        /// </summary>
        /// <value><c>true</c> if this instance is internet connected; otherwise, <c>false</c>.</value>
        bool IsCurrentProfileConnected { get; }

        /// <summary>
        ///  Returns current Mobile connection status.
        /// </summary>
        /// <value>The current status of the network.</value>
        NetworkStatus MobileNetworkStatus { get; }

        /// <summary>
        /// Returns current WiFi connection status.
        /// </summary>
        /// <value>The wifi network status.</value>
        NetworkStatus WifiNetworkStatus { get; }

        /// <summary>
        /// Return the current wifi name.
        /// </summary>
        string CurrentWifi { get; }

        /// <summary>
        /// Re-reads the wifi state, which CurrentWifi and WifiNetworkStatus then reflect.
        /// </summary>
        void RefreshWifi();
    }

    /// <summary>
    /// Enumeration of Connection status.
    /// </summary>
    public enum NetworkStatus
    {
        /// <summary>
        /// Network is not connection.
        /// </summary>
        Disconnected,

        /// <summary>
        /// Network is connecting.
        /// </summary>
        Connecting,

        /// <summary>
        /// Network is connected
        /// </summary>
        Connected,

        /// <summary>
        /// Network is in unknown state.
        /// </summary>
        Unknown
    }

    /// <summary>
    /// Internet reachability and local wifi are distinct, since a local wifi can be joined without
    /// internet access.
    /// </summary>
    public enum NetworkStatusType
    {
        InternetConnection,
        LocalWifiConnection,
    }
}
