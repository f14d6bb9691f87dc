/*
 * Stores a versioned group of graph descriptions for a profile.
 */
using System.Collections.Generic;
using SQLite;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints{
    public class Graphs
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public int GroupId { get; set; }
        public int GroupVersion { get; set; }

        /// <summary>
        /// Not a column, so a loaded row has this null until the descriptions are attached.
        /// </summary>
        [Ignore]
        public List<GraphDescription> GraphDescriptions { get; set; }        
    }
}
