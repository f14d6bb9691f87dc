using System;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	/// <summary>
	/// Data object used to store information about unit and fuel usage on a specific trip
	/// </summary>
	public class TripFuelUsage
	{
        /// <summary>
        /// Fuel used and distance come from end minus start, e.g. FuelStart 80 and FuelEnd 65 give
        /// 15.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// At most one row per profile should have CurrentTrip set; other rows are finished trips.
        /// </summary>
        public int ProfileId { get; set; }

        /// <summary>
		/// The date and time of the start of the trip
		/// </summary>
		public DateTime Start { get; set; }

		/// <summary>
		/// The date and time of the end of the trip
		/// </summary>
		public DateTime End { get; set; }

		/// <summary>
		/// The fuel level at the start of the trip
		/// </summary>
		public int FuelStart { get; set; }

		/// <summary>
		/// The fuel level at the end of the trip
		/// </summary>
		public int FuelEnd { get; set; }

		/// <summary>
		/// The distance recorded from the ECM at the start of the trip
		/// </summary>
		public int DistanceECMStart { get; set; }

		/// <summary>
		/// The distance recorded from the ECM at the end of the trip
		/// </summary>
		public int DistanceECMEnd { get; set; }

		/// <summary>
		/// The distance recorded from the GPS at the start of the trip
		/// </summary>
		public decimal DistanceGPSStart { get; set; }

		/// <summary>
		/// The distance recorded from the GPS at the end of the trip
		/// </summary>
		public decimal DistanceGPSEnd { get; set; }

		/// <summary>
		/// Indicates the status of the trip. Only one trip can be active 
		/// at any given time
		/// </summary>
		public bool CurrentTrip { get; set; }
	}
}
