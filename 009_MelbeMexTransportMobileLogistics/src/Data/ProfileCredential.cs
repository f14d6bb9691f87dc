/*
 * Stores a password against a key string as one SQLite row with an auto-assigned id.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	public class ProfileCredential
	{
        [PrimaryKey, AutoIncrement]
		public int Id { get; set; }

        public string Key { get; set; }

        public string Password { get; set; }

	    public ProfileCredential() { }
	}
}
