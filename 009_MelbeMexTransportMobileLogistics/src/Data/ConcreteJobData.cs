using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class ConcreteJobData
    {  
        /// <summary>
        /// The primary key that allows us to have a dynamic version of the job
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int JobId { get; set; }
        public int ProfileId { get; set; }
        public int ProductType { get; set; }
        public int ProductCount { get; set; }
        public int ProductListId { get; set; }
        public int ProductListVersion { get; set; }
    }

    public class ContainerJobData
    {
        /// <summary>
        /// The primary key that allows us to have a dynamic version of the job
        /// </summary>
        [PrimaryKey]
        public int JobId { get; set; }

        public int ProfileId { get; set; }

        public bool ContainersConfirmed { get; set; }
    }

    /// <summary>
    /// Keyed by Id so that one job can hold one row per leg.
    /// </summary>
    public class MultiPickupContainerJobData
    {
        /// <summary>
        /// The primary key that allows us to have a dynamic version of the job
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int JobId { get; set; }

        public int ProfileId { get; set; }

        public int LegId { get; set; }

        public bool ContainersConfirmed { get; set; }
    }

	public class ContainerData
	{
		/// <summary>
		/// The primary key that allows us to have a dynamic version of the job
		/// </summary>
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }

		public int JobId { get; set; }

		public int ProfileId { get; set; }

		public string Container { get; set; }
	}
}
