using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Network
{
    /// <summary>
    /// The device's Wi-Fi as this app drives it: the networks it configured, the one it activates
    /// (in progress until WifiConnected), and a radio lock count. No radio scan exists here, so the
    /// networks in range are the configured ones while Wi-Fi is enabled.
    /// </summary>
    public class WifiService : IWifiService
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(WifiService));
        private readonly object _sync = new object();
        private readonly List<HotSpot> _networks = new List<HotSpot>();
        /// <summary>
        /// At most one of these is non-null: activating clears _current, and completing moves
        /// _pending into it.
        /// </summary>
        private HotSpot _pending, _current;
        private bool _enabled = true;
        /// <summary>
        /// Ids start at 1 and only grow, so an id is never reused, even after its network is
        /// removed.
        /// </summary>
        private int _nextId = 1, _locks;

        public event EventHandler AvailableNetworksChanged;

        public bool IsConnectionInProgress { get { lock (_sync) return _pending != null; } }

        public void StartScan()
        {
            SetWifiEnable(true);
            AvailableNetworksChanged?.Invoke(this, EventArgs.Empty);
        }

        public List<HotSpot> GetAllWifiInfo() { lock (_sync) return _networks.ToList(); }

        public List<HotSpot> GetWifiInfo() { lock (_sync) return _enabled ? _networks.ToList() : new List<HotSpot>(); }

        public void SetWifiEnable(bool enabled)
        {
            lock (_sync)
            {
                _enabled = enabled;
                if (!enabled) _pending = _current = null;
            }
        }

        public HotSpot GetConnectioninfo() { lock (_sync) return _current; }

        public void RemoveAllNetworks()
        {
            lock (_sync) { _networks.Clear(); _pending = _current = null; }
        }

        public void RemoveNetwork(int networkId)
        {
            lock (_sync)
            {
                _networks.RemoveAll(n => n.NetworkId == networkId);
                if (_pending?.NetworkId == networkId) _pending = null;
                if (_current?.NetworkId == networkId) _current = null;
            }
        }

        public int AddConnection(HotSpot config)
        {
            lock (_sync)
            {
                // A config whose SSID is already known takes the existing id and replaces that
                // entry, which moves to the end of the list. A new SSID takes the next id. The
                // passed config's NetworkId is always overwritten.
                var known = _networks.FirstOrDefault(n => n.SSID == config.SSID);
                config.NetworkId = known != null ? known.NetworkId : _nextId++;
                _networks.Remove(known);
                _networks.Add(config);
                return config.NetworkId;
            }
        }

        public void ActivateConnection(HotSpot config)
        {
            _log.InfoFormat("Connecting to {0}", config.SSID);
            lock (_sync) { _pending = config; _current = null; }
        }

        public void Disconnect() { lock (_sync) _pending = _current = null; }

        public void WifiConnected()
        {
            lock (_sync)
            {
                // With nothing pending, the current network stays as it was.
                if (_pending != null) _current = _pending;
                _pending = null;
            }
        }

        public HotSpot CreateHotSpot(string ssid, int networkId)
        {
            // An id already stored returns that entry and ignores ssid. Otherwise a new HotSpot is
            // returned without being stored.
            lock (_sync) return _networks.FirstOrDefault(n => n.NetworkId == networkId) ?? new HotSpot { SSID = ssid, NetworkId = networkId };
        }

        public void AcquireLock() { lock (_sync) _locks++; }

        /// <summary>
        /// Releasing at zero does nothing, so the count never goes negative.
        /// </summary>
        public void ReleaseLock() { lock (_sync) if (_locks > 0) _locks--; }
    }
}
