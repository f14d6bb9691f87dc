using System;

namespace MelbeMex.Sys.Comms
{
	/// <summary>
	/// The state of a comms link.
	/// </summary>
	public interface ICommsService
	{
		bool HasCommsReceivedData { get; }
		bool IsCommsInterrupted { get; }
		DateTime LastPacketSent { get; }
		DateTime LastPacketReceived { get; }
		event CommsPacketSentOrReceived OnPacketSentOrRecieved;
		event CommsDelegate OnCommsInterrupted;
		event CommsDelegate OnCommsReconnected;
	}
}
