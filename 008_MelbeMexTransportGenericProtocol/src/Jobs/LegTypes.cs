namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// The kind of a leg; sent as one byte and selects the leg class.
	/// </summary>
	public enum LegTypes
	{
		Simple = 0,
		Stop = 1,
		PassengerStop = 2,
		BreakLeg = 3,
		Collection = 4,
		ContainerDeliver = 5,
		ContainerDestination = 6,
		ContainerPickup = 7,
		ContainerWait = 8,
		Delivery = 10,
		Dependent = 12,
		Dispatched = 13,
		Forward = 14,
		Independent = 15,
		Load = 16,
		LoadUnLoadLeg = 17,
		Non = 18,
		NotSet = 19,
		Other = 20,
		Pickup = 23,
		Return = 25,
		Reversed = 26,
		RunIn = 27,
		RunOut = 28,
		StartWait = 29,
		Transfer = 30,
		Undetermined = 31,
		Wait = 32,
		PickupLeg = Pickup,
		PalletsPickup = Pickup,
		DeliveryLeg = Delivery,
		PalletsDelivery = Delivery,
		Deliver = Delivery,
	}
}
