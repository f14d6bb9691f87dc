/*
 * Holds the alert text, auto-dismiss time and spoken message for one kind of overspeed breach
 * under a profile, stored as one SQLite row.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.OverSpeed
{
    public class OverSpeedAlertConfig
    {
        [AutoIncrement, PrimaryKey]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public OverspeedAlertTypes BreachType { get; set; }
        public string AlertMessage { get; set; }
        public int AutoDismissTimeSeconds { get; set; }
        public bool SpeakAlert { get; set; }
        public string SpeakMessage { get; set; }
    }
}
