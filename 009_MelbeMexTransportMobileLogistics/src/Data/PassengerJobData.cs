/*
 * Stores the passenger number recorded for a job under a profile, as one SQLite row.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class PassengerJobData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int JobId { get; set; }
        public int ProfileId { get; set; }

        public int PassengerNumber { get; set; }
    }
}
