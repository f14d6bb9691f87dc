using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Network
{
    /// <summary>
    /// Watches the device's network interfaces every few seconds. Wi-Fi is the local link to the
    /// in-cab units (an operational LAN, Wi-Fi or loopback interface); mobile is a cellular (PPP/WWAN)
    /// link. The current profile counts as connected while the local link is up.
    /// </summary>
    public class ReachabilityService : IReachabilityService
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(ReachabilityService));
        private readonly Timer _timer;
        private bool _isCurrentProfileConnected;

        public event ReachabilityChangedEventHandler ReachabilityChanged;
        public event CurrentProfileConnectionChangedEventHandler CurrentProfileConnectionChanged;

        public NetworkStatus MobileNetworkStatus { get; private set; } = NetworkStatus.Unknown;
        public NetworkStatus WifiNetworkStatus { get; private set; } = NetworkStatus.Unknown;
        public string CurrentWifi { get; private set; }

        public bool IsCurrentProfileConnected
        {
            get { return _isCurrentProfileConnected; }
        }

        public ReachabilityService() : this(5000)
        {
        }

        public ReachabilityService(int pollMilliseconds)
        {
            // Both checks run once before the timer exists, so the properties hold real values
            // when the constructor returns. Any events raised here reach no handler yet. The first
            // timed check comes one full period later.
            RefreshWifi();
            UpdateMobileNetworkStatus();
            // The timer calls back on a thread-pool thread, so both events are raised there, not
            // on the thread that built the service.
            _timer = new Timer(_ => { RefreshWifi(); UpdateMobileNetworkStatus(); }, null, pollMilliseconds, pollMilliseconds);
        }

        public void OnChange(ReachabilityChangedArgs e)
        {
            ReachabilityChanged?.Invoke(this, e);
        }

        public bool UpdateMobileNetworkStatus()
        {
            // Any up PPP or WWAN interface counts as mobile; none gives Disconnected.
            var mobile = Interfaces().Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Ppp || n.NetworkInterfaceType == NetworkInterfaceType.Wwanpp || n.NetworkInterfaceType == NetworkInterfaceType.Wwanpp2);
            return SetStatus(NetworkStatusType.InternetConnection, mobile ? NetworkStatus.Connected : NetworkStatus.Disconnected);
        }

        public bool UpdateWifiNetworkStatus()
        {
            // Wi-Fi or Ethernet wins over loopback. Interfaces() keeps loopback even when it is
            // not up, so while the device lists one, the local link reads Connected.
            var local = Interfaces().FirstOrDefault(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || n.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        ?? Interfaces().FirstOrDefault(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            // This holds the interface name, not an SSID. It is null when no interface matched.
            CurrentWifi = local?.Name;
            return SetStatus(NetworkStatusType.LocalWifiConnection, local != null ? NetworkStatus.Connected : NetworkStatus.Disconnected);
        }

        public void RefreshWifi()
        {
            UpdateWifiNetworkStatus();
            bool connected = WifiNetworkStatus == NetworkStatus.Connected;
            // Only a change from the last known value raises the event. The field starts false, so
            // an initial disconnected state raises nothing.
            if (connected != _isCurrentProfileConnected)
            {
                _isCurrentProfileConnected = connected;
                _log.InfoFormat("Current profile connection {0}", connected ? "up" : "down");
                CurrentProfileConnectionChanged?.Invoke(connected);
            }
        }

        /// <summary>
        /// Returns true only when the stored status changed. It is stored before the event, so
        /// handlers read the new value. Both statuses start Unknown, so the first check always
        /// reports a change.
        /// </summary>
        private bool SetStatus(NetworkStatusType type, NetworkStatus status)
        {
            bool wifi = type == NetworkStatusType.LocalWifiConnection;
            if ((wifi ? WifiNetworkStatus : MobileNetworkStatus) == status)
                return false;
            if (wifi) WifiNetworkStatus = status; else MobileNetworkStatus = status;
            OnChange(new ReachabilityChangedArgs(type, status));
            return true;
        }

        private static NetworkInterface[] Interfaces()
        {
            try
            {
                // If listing fails, no interfaces are returned and both links read Disconnected.
                return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback).ToArray();
            }
            catch (NetworkInformationException)
            {
                return new NetworkInterface[0];
            }
        }
    }
}
