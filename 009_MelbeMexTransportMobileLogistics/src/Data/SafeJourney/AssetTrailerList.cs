/*
 * Records, per profile and fleet, which trailer asset list id and version is held, as one SQLite
 * row.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney
{
    public class AssetTrailerList
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public int FleetID { get; set; }
        public int ListID { get; set; }
        public int ListVersion { get; set; }
    }
}
