/*
 * Stores, per profile, the chosen distance and speed setting, the currency and the mute state, as
 * one SQLite row.
 */
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	public class StatusModelData
	{
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public DistanceSpeed DistanceSetting { get; set; }
        public Currency Currency { get; set; }

        public bool IsMuteOn { get; set; }

	}
}
