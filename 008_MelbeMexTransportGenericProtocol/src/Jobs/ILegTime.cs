using System;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// The times of a leg (see LegTime); DateTime.MinValue when not set.
	/// </summary>
	public interface ILegTime : IPacketEncode
	{
		DateTime ArriveTime { get; set; }
		DateTime DepartTime { get; set; }
		DateTime DeliveryWindowStart { get; set; }
		DateTime DeliveryWindowEnd { get; set; }
	}
}
