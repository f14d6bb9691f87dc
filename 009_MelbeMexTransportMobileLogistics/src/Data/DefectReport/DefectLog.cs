/*
 * Stores one logged event on a defect, with a timestamp, user and description.
 */
using System;
using SQLite;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics;

namespace MelbeMex.Transport.Mobile.Logistics.Data.DefectReport
{
    public class DefectLog
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set;}

        public int? DefectTableId { get; set; }

        public int ProfileId { get; set; }
        public int DefectId { get; set; }

        public short EventTypeShort { get; set; }

        /// <summary>
        /// Not a column: the event type is stored in EventTypeShort, and each read or write casts
        /// between the enum and the short.
        /// </summary>
        [Ignore]
        public EventType EventType
        {
            get { return (EventType)EventTypeShort; }
            set { EventTypeShort = (short)value; }
        }

        public DateTime TimeStamp { get; set; }
        public string User { get; set; }
        public string Description { get; set; }
    }
}
