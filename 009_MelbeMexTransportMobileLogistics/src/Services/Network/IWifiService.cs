namespace MelbeMex.Transport.Mobile.Logistics.Services.Network
{
    using System.Collections.Generic;
    using Data;
    using System;

    /// <summary>
    /// Wraps the device wifi radio; AddConnection returns a network id that RemoveNetwork and
    /// CreateHotSpot expect.
    /// </summary>
    public interface IWifiService
    {
        /// <summary>
        /// This is usually raised on the UI thread.
        /// </summary>
        event EventHandler AvailableNetworksChanged;

        /// <summary>
        /// equivalent to turning on wifi
        /// </summary>
        void StartScan();

        /// <summary>
        /// Get all the network configuration on the device
        /// </summary>
        /// <returns>A list of all configured NetworkConfigs on the device</returns>
        List<HotSpot> GetAllWifiInfo();

        /// <summary>
        /// Turn on or off to save battery when not required.
        /// </summary>
        /// <param name="enabled">Enable the wifi</param>
        void SetWifiEnable(bool enabled);

        /// <summary>
        /// Get connection info for the current connection
        /// </summary>
        /// <returns>The network connection status</returns>
        HotSpot GetConnectioninfo();

        /// <summary>
        /// Get a list of wifi networks available. The device part of the service will 
        /// request a refresh if the cached value is too old, according to the following table
        /// 
        /// Location active  | Wifi enabled | Cache duration
        ///         Y        |       Y      |      5s
        ///         N        |       Y      |      30s
        ///         -        |       N      |      Infinity
        /// so if the device is moving quickly we might need to call scan result, hence the rquestrefresh
        /// flag
        /// </summary>
        /// <returns>A List of ScanResult</returns>
        List<HotSpot> GetWifiInfo();

        /// <summary>
        /// Clears every configured network on the device, not only those this app added.
        /// </summary>
        void RemoveAllNetworks();

        /// <summary>
        /// The id is the one returned by AddConnection.
        /// </summary>
        void RemoveNetwork(int networkId);

        // connection related operations
        /// <summary>
        /// Adds the specified network to the device.
        /// </summary>
        /// <returns>The add config.</returns>
        /// <param name="config">Config.</param>
        int AddConnection(HotSpot config);

        /// <summary>
        /// The config should already be added, so that it has a network id.
        /// </summary>
        void ActivateConnection(HotSpot config);

        void Disconnect();

        /// <summary>
        /// Tell the service that we're actually on the right wifi
        /// </summary>
        void WifiConnected();

        /// <summary>
        /// Guards against starting a second connection while one is in progress.
        /// </summary>
        bool IsConnectionInProgress { get; }

        HotSpot CreateHotSpot(string ssid, int networkId);

        /// <summary>
        /// Pair each AcquireLock with ReleaseLock, or the lock stays held.
        /// </summary>
        void AcquireLock();

        void ReleaseLock();
    }
}
