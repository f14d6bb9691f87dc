using System;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    /// <summary>
    /// Represents a new or updated item on the vehicle usage checklist
    /// </summary>
    public class VehicleUsageData
    {
        /// <summary>
        /// One row per checklist item in use, stamped with the time its use began.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }
        public int UsageItemUniqueKey { get; set; }
        public DateTime UsageStartTime { get; set; }
    }
}
