/*
 * Stores a profile's break reminder setting: a TimeBefore value and whether to play an audio
 * alert.
 */
using SQLite;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Data.Fatigue{
    public class BreakAlertReminder
    {
        [PrimaryKey,AutoIncrement]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public int TimeBefore { get; set; }
        public bool AudioAlert { get; set; }
    }
}
