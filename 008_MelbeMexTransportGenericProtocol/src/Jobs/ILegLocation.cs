namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// Where a leg takes place and who to contact there (see LegLocation).
	/// </summary>
	public interface ILegLocation : IPacketEncode
	{
		string Name { get; set; }
		string Address { get; set; }
		double Latitude { get; set; }
		double Longitude { get; set; }
		int Radius { get; set; }
		string ContactName { get; set; }
		string PhoneNumber { get; set; }
		int EmailAtDistance { get; set; }
		Location Location { get; }
		bool IsEmailSendAtDistance { get; set; }
		bool IsEmailSendOnArrival { get; }
		bool IsEmailSendOnCompletion { get; }
	}
}
