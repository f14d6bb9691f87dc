/*
 * Stores a per-profile flag telling whether the M16 speed limit is required.
 */
using SQLite;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints{
    public class DriverPointsData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public bool M16SpeedLimitRequired{ get; set; }
    }
}
