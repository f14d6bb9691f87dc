/*
 * Stores a missed call's number, time and new flag per profile. Name is left out of the table, so
 * it is null on a loaded row until set.
 */
using System;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.Phone
{
	public class MissedCall
	{
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public string Number { get; set; }
        public DateTime CallDateTime { get; set; }
        public bool New { get; set; }

	    [Ignore]
	    public string Name { get; set; }

	}
}
