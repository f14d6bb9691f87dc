/*
 * Stores one rule break applied to a driver: its points, name, time, location, expiry and optional
 * reason code.
 */
using System;
using SQLite;

using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;

namespace MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints{
    [System.Diagnostics.DebuggerDisplay("{Name} {Points} Points")]
    public class RuleBreakData
    {
        [PrimaryKey,AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// SaveDeductions sets this to the owning DriverDeductions row's Id before inserting.
        /// </summary>
        public int DriverDeductionsId { get; set;}
        public int RuleId { get; set;}
        public int Points { get; set;}
        public string Name { get; set;}
        public DateTime Time { get; set; }
        public string Location { get; set; }
        public DateTime Expires { get; set; }
        public int? ReasonCode { get; set; }
    }

}
