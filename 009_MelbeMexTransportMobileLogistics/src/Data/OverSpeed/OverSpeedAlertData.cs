/*
 * Records one overspeed event for a profile and driver. It holds the zone limit and tolerance, GPS
 * and ECM speeds in knots both at the alert and at the peak, and a duration. The row is saved to
 * SQLite through a static helper.
 */
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Data.Mass;
using MelbeMex.Transport.Mobile.Logistics.Services;
using System;

namespace MelbeMex.Transport.Mobile.Logistics.Data.OverSpeed
{
    public class OverSpeedAlertData
    {
        /// <summary>
        /// Id stays 0 until the insert assigns it.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public int DriverId { get; set; }
        public OverspeedAlertTypes BreachType  { get; set; }
        public float ZoneSpeedLimitKnots { get; set; }
        public int ZoneToleranceSeconds { get; set; }
        public DateTime Time { get; set; }
        public float CurrentGpsSpeedKnots { get; set; }
        public float CurrentEcmSpeedKnots { get; set; }
        public float MaxGpsSpeedKnots { get; set; }
        public float MaxEcmSpeedKnots { get; set; }
        public DateTime MaxSpeedTime { get; set; }
        public int Duration { get; set; }

        public static void InsertOverSpeedData(OverSpeedAlertData data)
        {
            // The insert is not awaited, so this returns before the row is written.
            Database.GetConnection().InsertAsync(data);            
        }
    }
}
