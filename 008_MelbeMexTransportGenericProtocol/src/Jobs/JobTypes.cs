namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// The kind of a job; sent as one byte and selects the job class.
	/// </summary>
	public enum JobTypes
	{
		Trailer = 1,
		Bus = 2,
		Bin = 3,
		Concrete = 4,
		ContainerBulk = 5,
		AbBulkRun = 6,
		Bed = 7,
		Container = 12,
		ContainerPickup = 13,
		ContractorDelivery = MultiWindowPickupContainer,
		Delivery = 15,
		DeliveryJobTemplate = 16,
		General = Simple, // one job type: JobsViewModel selects its only leg, MainActivity shows it (SimpleLegDetails)
		Generic = 18,
		JobTypeAddressInformationRequired = 19,
		JobTypeContainerDelivery = 20,
		JobTypeContainerPickup = 21,
		MultiWindowPickupContainer = 23,
		PalletJobTemplate = 24,
		Pallets = 25,
		PalletsWithDelivery = 26,
		Passenger = 27,
		Pickup = 30,
		Recovery = 33,
		Service = 34,
		Simple = Bed,
		Pallet = Pallets,
		BusJob = Bus,
		BusRun = Bus,
		BusStop = Bus,
		BusJobPassenger = Passenger,
		PassengerTrip = Passenger,
		Passsenger = Passenger,
		JobTypePassengerPickup = Passenger,
		PointToPoint = Delivery,
		ShellDelivery = Delivery,
		Products = Concrete,
	}
}
