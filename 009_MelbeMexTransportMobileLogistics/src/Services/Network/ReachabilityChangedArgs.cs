/*
 * Event arguments that carry a network status type and a network status value together. The
 * constructor sets both, and both stay writable afterwards.
 */
using System;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Network
{
    public class ReachabilityChangedArgs : EventArgs
    {
        public ReachabilityChangedArgs(NetworkStatusType networkStatusType, NetworkStatus networkStatus)
        {
            NetworkStatusType = networkStatusType;
            NetworkStatus = networkStatus;
        }

        public NetworkStatusType NetworkStatusType { get; set; }
        public NetworkStatus NetworkStatus { get; set; }
    }
}
