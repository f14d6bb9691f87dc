// Stand-in for the MCC server's UDP link: MccLayer datagrams, acks and stop-and-wait resends (see Program.cs).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Stubs.MccServer
{
	/// <summary>
	/// Listens on one UDP endpoint for the unit, acks every data packet with its sequence number and unit key,
	/// joins split packets and hands each whole DeviceLayer on; sends the operator's packets one at a time,
	/// each resent every 5 s until the unit acks it (3 sends at most).
	/// </summary>
	public class MccLink
	{
		public const int MaxPacketSize = 700;
		private readonly UdpClient _udp;
		private readonly object _lock = new object();
		private readonly Queue<MccLayer> _queue = new Queue<MccLayer>();
		private readonly List<MccLayer> _parts = new List<MccLayer>();
		private DateTime _lastSend;
		private int _sends, _sequence, _lastInbound = -1;

		public IPEndPoint Unit { get; private set; }
		public UnitKey UnitKey { get; private set; }
		public event Action<int, DeviceLayer> Received;

		public MccLink(IPEndPoint listen)
		{
			_udp = new UdpClient(listen);
			new Thread(ReceiveLoop) { IsBackground = true }.Start();
			new Thread(ResendLoop) { IsBackground = true }.Start();
		}

		public void Send(int channel, List<SegmentLayer> segments)
		{
			if (UnitKey == null)
			{
				Console.WriteLine("no unit has spoken yet: nothing sent");
				return;
			}
			var dev = new DeviceLayer { Type = (int)ProtocolCommand.SendMesg, UnitId = UnitKey.UnitId, SerialNumber = UnitKey.SerialNumber,
				Hardware = UnitKey.Hardware, StandardDeviceFlag = true, Segments = segments };
			var mcc = new MccLayer { Type = (int)MccPacketType.MCC_INTERNODE_DATA, Channel = channel, UnitId = UnitKey.UnitId,
				SerialNumber = UnitKey.SerialNumber, Hardware = UnitKey.Hardware, Data = dev.GetBytes() };
			lock (_lock)
			{
				foreach (var part in mcc.Payload.Length > MaxPacketSize ? MccLayer.SplitMccPacket(mcc, MaxPacketSize) : new[] { mcc })
				{
					_sequence = _sequence % 65535 + 1;
					part.SequenceNumber = _sequence;
					_queue.Enqueue(part);
				}
				if (_sends == 0)
					SendHead();
			}
		}

		private void SendHead()
		{
			if (_queue.Count == 0)
			{
				_sends = 0;
				return;
			}
			MccLayer head = _queue.Peek();
			byte[] bytes = head.GetBytes();
			_udp.Send(bytes, bytes.Length, Unit);
			_sends++;
			_lastSend = DateTime.Now;
			Console.WriteLine("> seq {0} channel {1} part {2}/{3} ({4} bytes){5}", head.SequenceNumber, head.Channel, head.PacketNumber,
				head.PacketTotal, bytes.Length, _sends > 1 ? " resend " + _sends : "");
		}

		private void ResendLoop()
		{
			while (true)
			{
				Thread.Sleep(500);
				lock (_lock)
				{
					if (_queue.Count == 0 || (DateTime.Now - _lastSend).TotalSeconds < 5)
						continue;
					if (_sends >= 3)
					{
						Console.WriteLine("no ack for seq {0} after 3 sends: dropped", _queue.Dequeue().SequenceNumber);
						_sends = 0;
					}
					SendHead();
				}
			}
		}

		private void ReceiveLoop()
		{
			while (true)
			{
				IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
				byte[] data = _udp.Receive(ref from);
				try
				{
					var packet = MccPackets.DecodeMccPacket(data) as MccLayer;
					if (packet == null)
					{
						Console.WriteLine("< {0} bytes in the old protocol from {1}: ignored", data.Length, from);
						continue;
					}
					Unit = from;
					UnitKey = packet.CreateUnitKey();
					if (packet.PacketType == MccPacketType.MCC_INTERNODE_ACK)
					{
						lock (_lock)
						{
							if (_queue.Count > 0 && _queue.Peek().SequenceNumber == packet.SequenceNumber)
							{
								Console.WriteLine("< ack seq {0}", _queue.Dequeue().SequenceNumber);
								_sends = 0;
								SendHead();
							}
							else
								Console.WriteLine("< ack seq {0} (not awaited)", packet.SequenceNumber);
						}
						continue;
					}
					if (packet.PacketType != MccPacketType.MCC_INTERNODE_DATA)
					{
						Console.WriteLine("< packet type {0} from {1}: ignored", packet.PacketType, UnitKey);
						continue;
					}
					byte[] ack = MccPackets.CreateMccAckPacket(packet.Channel, UnitKey, packet.SequenceNumber).ToByteArray;
					_udp.Send(ack, ack.Length, from);
					if (packet.SequenceNumber == _lastInbound && packet.SequenceNumber != 0)
						continue;
					_lastInbound = packet.SequenceNumber;
					Console.WriteLine("< seq {0} channel {1} part {2}/{3} from unit {4} at {5}", packet.SequenceNumber, packet.Channel,
						packet.PacketNumber, packet.PacketTotal, UnitKey, from);
					if (packet.PacketTotal > 1)
					{
						if (packet.PacketNumber == 1)
							_parts.Clear();
						_parts.Add(packet);
						if (packet.PacketNumber != packet.PacketTotal)
							continue;
						packet = MccLayer.ReformMccPacket(_parts.ToArray());
						_parts.Clear();
					}
					var dev = new DeviceLayer();
					dev.Decode(packet.Payload);
					if (Received != null)
						Received(packet.Channel, dev);
				}
				catch (Exception ex)
				{
					Console.WriteLine("< {0} bytes from {1} not understood: {2}", data.Length, from, ex.Message);
				}
			}
		}
	}
}
