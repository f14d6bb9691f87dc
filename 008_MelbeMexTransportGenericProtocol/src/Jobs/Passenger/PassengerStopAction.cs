/*
 * Actions for a passenger at a stop, with explicit values that skip 4.
 */
namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger
{
	public enum PassengerStopAction
	{
		Unknown = 0,

		Board = 1,

		Disembark = 2,

		Absent = 3,
		Unspecified = 5,
		Attend = 6,
		PresentShow = 7,
		AbsentShow = 8,
		CancelledNotShow = 9,
		NotDone = 10,
		Completed = 11,
		NotSentToServer = 12,
		/// <summary>
		/// Aliases share values, so None equals Unspecified at 5, not Unknown at 0.
		/// </summary>
		Boarded = Board,
		Disembarked = Disembark,
		None = Unspecified,
	}
}
