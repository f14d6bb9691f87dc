/*
 * Stores, per profile, whether tracking continues while logged out, as one SQLite row.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	public class TrackingModelData
	{
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public bool TrackWhenLoggedOut { get; set; }

	}
}
