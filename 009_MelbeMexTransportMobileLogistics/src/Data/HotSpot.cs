/*
 * Holds the details of a Wi-Fi hot spot in memory: title, unit serial number, SSID, version, IP
 * address and port, fleet id, PIN, pre-shared key and network id.
 */
using System;
using System.Net;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class HotSpot
    {
        public String Title { get; set; }

        public String UnitSerialNumber { get; set; }

        public String SSID { get; set; }

        public int Verison { get; set; }
        
        public IPAddress IPAddress { get; set; }

        public UInt16 Port { get; set; }

        public UInt16 FleetID { get; set; }

        public String PIN { get; set; }

        public String PreSharedKey { get; set; }

        public Int32 NetworkId { get; set; }
    }
}
