/*
 * Stores one profile's cached login as a SQLite row: user name, password, driver name and id, load
 * type and login time. Flags record logged-in state, pre-trip status and free dialling.
 */
using SQLite;
using System;
namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	public class CachedLogin
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }

		public int ProfileId { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public DateTime LoginTime { get; set; }
		public string DriverName { get; set; }
		public int DriverId { get; set; }
		public string LoadType { get; set; }
		public bool NewPreTrip { get; set; }
		public bool AllowFreeDial { get; set; }
		public bool IsLoggedIn { get; set; }
		public bool AwaitingPreTrip { get; set; }
	}
}
