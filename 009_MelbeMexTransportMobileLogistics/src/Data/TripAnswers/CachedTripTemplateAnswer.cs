using System;
using System.Collections.Generic;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers
{
    /// <summary>
    /// Also a SQLite table. Answers is not a column; item answers are stored as
    /// CachedTripTemplateItemAnswerRow rows keyed by this Id.
    /// </summary>
    [Serializable]
    public class CachedTripTemplateAnswer
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public DateTime Timestamp { get; set; }

        // is this the driver (null), a checkin/checkout, a defect/inspection
        // can use this to determine whether seek all pre-trip or
        // step through templates.
        public bool PreTrip { get; set; }

        // driver currently on duty at time of this item
        public int DriverID { get; set; }
        /// <summary>
        /// The driver's name is stored with the id so it can be shown without a lookup.
        /// </summary>
        public string DriverName { get; set; }


        // templates can have multiple items, each one represents an
        // instance of some question/checklist/driver/checkin etc.

        [Ignore]
        public List<CachedTripTemplateItemAnswer> Answers { get; set; }

    }
}
