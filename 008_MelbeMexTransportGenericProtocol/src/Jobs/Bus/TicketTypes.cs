/*
 * Bus ticket kinds counted from Unknown at -1; the last three alias Single, Multi and Period.
 */
namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus
{
	public enum TicketTypes
	{
		Unknown = -1,

		Single,

		Multi,

		Period,
		NotSet,
		Prepaid,
		SingleTrip = Single,
		MultiTrip = Multi,
		TimePeriod = Period,
	}
}
