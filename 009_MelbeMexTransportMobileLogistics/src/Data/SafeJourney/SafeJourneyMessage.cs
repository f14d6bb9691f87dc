using System;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney
{
    public class SafeJourneyMessage
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        /// <summary>
        /// Links the message to SafeJourneyPlan.SjpId.
        /// </summary>
        public int SjpId { get; set; }
        public string Message { get; set; }
        public bool Sent { get; set; } // indicates message has error in communications. DI sent ok.
        public DateTime TimeStamp { get; set; }

    }
}
