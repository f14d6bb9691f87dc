/*
 * Records, per profile, that a job has a user-created leg, by job id and leg id.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class UserCreatedLegsData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int JobId { get; set; }
        public int ProfileId { get; set; }
        public int UserCreatedLegId { get; set; }
    }
}
