/*
 * Stores one satellite packet type per profile, as a SQLite row keyed by an auto-assigned id.
 */
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class SatelliteData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public MCCPacketType PacketType { get; set; }
    }
}
