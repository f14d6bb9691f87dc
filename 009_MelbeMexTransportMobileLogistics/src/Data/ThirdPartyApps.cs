/*
 * Stores, per profile, an app's name and package name with a flag marking it blocked.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	public class ThirdPartyApps
	{
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public string Name { get; set; }
        public string PackageName { get; set; }
        public bool Blocked { get; set; }

	}
}
