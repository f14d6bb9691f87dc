using System;
using MelbeMex.Transport.GenericProtocol.OldProtocol;

namespace MelbeMex.Transport.GenericProtocol
{
	/// <summary>
	/// Reads a received MCC datagram in either protocol and builds acknowledgements.
	/// </summary>
	public static class MccPackets
	{
		/// <summary>
		/// An MccLayer when the datagram starts with 0x05, an old-protocol MCCPacket when it starts with SOH.
		/// </summary>
		public static IMccPacket DecodeMccPacket(byte[] data)
		{
			if (data == null || data.Length == 0)
				throw new ArgumentException("empty MCC packet");
			if (data[0] == MCCPacket.SOH)
			{
				MCCPacket old = MCCPacket.Parse(data);
				if (old.IsInvalid)
					throw new Exception("Invalid MCC packet");
				return old;
			}
			var packet = new MccLayer();
			packet.Decode(data);
			return packet;
		}

		public static IMccPacket CreateMccAckPacket(int channel, UnitKey unitKey, int sequenceNumber)
		{
			return new MccLayer
			{
				Type = (int)MccPacketType.MCC_INTERNODE_ACK,
				Channel = channel,
				UnitId = unitKey.UnitId,
				SerialNumber = unitKey.SerialNumber,
				Hardware = unitKey.Hardware,
				SequenceNumber = sequenceNumber
			};
		}
	}
}
