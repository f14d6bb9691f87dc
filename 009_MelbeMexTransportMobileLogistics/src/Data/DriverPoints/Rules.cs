/*
 * Stores a versioned group of rules for a profile.
 */
using System.Collections.Generic;
using SQLite;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints{
    public class Rules
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public int GroupId { get; set; }
        public int GroupMajorVersion { get; set; }
        public int GroupMinorVersion { get; set; }

        /// <summary>
        /// Not a column, so a loaded row has this null until the rules are attached.
        /// </summary>
        [Ignore]
        public List<RuleData> DriverRules { get; set; }
    }
}
