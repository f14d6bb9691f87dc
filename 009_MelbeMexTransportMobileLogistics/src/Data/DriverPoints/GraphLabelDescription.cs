/*
 * Describes one graph label: its name, its label type and its colour. The colour is stored as a
 * single integer.
 */
using SQLite;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints{
    public class GraphLabelDescription
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public int GraphId { get; set; }
        public int LabelId { get; set; }
        public string Name { get; set; }
        [Ignore]
        public System.Drawing.Color Colour { get; set; }

        /// <summary>
        /// This is the stored column, while Colour itself is ignored. For example, opaque red
        /// (0xFFFF0000) is stored as -65536 and turned back into a Color when read.
        /// </summary>
        public int ColourArgb
        {
            get { return Colour.ToArgb(); }
            set { Colour = System.Drawing.Color.FromArgb(value); }
        }

        public MelbeMex.Transport.GenericProtocol.DriverPoints.LabelTypes LabelType { get; set; }
    }
}
