using System;
using MelbeMex.Sys.Comms;

namespace MelbeMex.Sys.IO.Nec
{
	/// <summary>
	/// A NEC link: SendPacket queues a packet to be sent with the given number of retries (0 = one try);
	/// PacketReceived gives each packet from the unit, AckPacketReceived each sent packet the unit acknowledged.
	/// </summary>
	public interface INECComs : ICommsService, IDisposable
	{
		NECPacket SendPacket(NECPacket necPacket, int retries);
		event PacketHandler PacketReceived;
		event PacketHandler AckPacketReceived;
		CommsCounters Counters { get; }
		void Start();
		int RetryTimeout { get; set; }
	}
}
