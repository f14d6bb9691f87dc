namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// The kind of a job; sent as one byte and selects the job class.
	/// </summary>
	public enum JobTypes
	{
		Pallet = 0,
		Trailer = 1,
		Bus = 2,
		Bin = 3,
		Concrete = 4,
		ContainerBulk = 5,
		AbBulkRun = 6,
		Bed = 7,
		BusJob = 8,
		BusJobPassenger = 9,
		BusRun = 10,
		BusStop = 11,
		Container = 12,
		ContainerPickup = 13,
		ContractorDelivery = 14,
		Delivery = 15,
		DeliveryJobTemplate = 16,
		General = Simple, // one job type: JobsViewModel selects its only leg, MainActivity shows it (SimpleLegDetails)
		Generic = 18,
		JobTypeAddressInformationRequired = 19,
		JobTypeContainerDelivery = 20,
		JobTypeContainerPickup = 21,
		JobTypePassengerPickup = 22,
		MultiWindowPickupContainer = 23,
		PalletJobTemplate = 24,
		Pallets = 25,
		PalletsWithDelivery = 26,
		Passenger = 27,
		PassengerTrip = 28,
		Passsenger = 29,
		Pickup = 30,
		PointToPoint = 31,
		Products = 32,
		Recovery = 33,
		Service = 34,
		ShellDelivery = 35,
		Simple = Bed,
	}
}
