/*
 * SQLite row for one incident log entry; the event type is stored as the short EventTypeShort and
 * exposed through the ignored EventType cast.
 */
using System;
using SQLite;
using MelbeMex.Transport.GenericProtocol.Logistics;

namespace MelbeMex.Transport.Mobile.Logistics.Data.IncidentReport
{
    public class IncidentLog
    {
        [AutoIncrement, PrimaryKey]
        public int Id { get; set; }

        /// <summary>
        /// Nullable, unlike IncidentId, so an entry can be saved without this value.
        /// </summary>
        public int? IncidentTableId { get; set; }

        public int ProfileId { get; set; }
        public int IncidentId { get; set; }

        public short EventTypeShort { get; set; }
        [Ignore]
        public EventType EventType 
        { 
            get=>(EventType)EventTypeShort; 
            set=>EventTypeShort=(short)value;
        }
        public DateTime TimeStamp { get; set; }
        public string User { get; set; }
        public string Description { get; set; }
    }
}
