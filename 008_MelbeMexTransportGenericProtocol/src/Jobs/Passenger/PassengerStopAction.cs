namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger
{
	/// <summary>
	/// The values are pinned explicitly, so reordering the members does not change what is sent.
	/// </summary>
	public enum PassengerStopAction
	{
		Unknown = 0,

		Board = 1,

		Disembark = 2,

		Absent = 3
	}
}
