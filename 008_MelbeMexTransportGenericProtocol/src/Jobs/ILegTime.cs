using System;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// The times of a leg (see LegTime): arrive and depart (DateTime.MinValue when not set), delivery window in minutes from midnight (negative when none).
	/// </summary>
	public interface ILegTime : IPacketEncode
	{
		DateTime ArriveTime { get; set; }
		DateTime DepartTime { get; set; }
		int DeliveryWindowStart { get; set; }
		int DeliveryWindowEnd { get; set; }
	}
}
