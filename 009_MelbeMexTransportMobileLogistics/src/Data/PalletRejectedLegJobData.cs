/*
 * Links a job under a profile to the leg id returned as rejected, stored as one SQLite row.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class PalletRejectedLegJobData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int JobId { get; set; }
        public int ProfileId { get; set; }
        public int ReturnedRejectedLegId { get; set; }
    }
}
