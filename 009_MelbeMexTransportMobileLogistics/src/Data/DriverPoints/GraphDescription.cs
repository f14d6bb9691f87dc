/*
 * Describes one graph by its ids and title, together with the labels drawn on it.
 */
using System.Collections.Generic;
using SQLite;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints{
    public class GraphDescription
    {
        [PrimaryKey,AutoIncrement]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public int GraphsId { get; set; }
        public int GraphId { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// Not a column, so a loaded row has this null until the labels are attached.
        /// </summary>
        [Ignore]
        public List<GraphLabelDescription> DataLabels { get; set; }        
    }
}
