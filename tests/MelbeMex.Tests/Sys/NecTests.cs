using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MelbeMex.Sys.IO.Nec;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Threading;
using Xunit;

namespace MelbeMex.Tests.Sys
{
	public class NecTests
	{
		/// <summary>
		/// One end of an in-memory link; Drop decides which outgoing frames are lost.
		/// </summary>
		class PipeIO : ISerialIO
		{
			/// <summary>
			/// Sent keeps every frame, including dropped ones, so tests can count retransmissions.
			/// Delivery to the peer happens synchronously on the sender's thread.
			/// </summary>
			public PipeIO Peer;
			public Func<byte[], bool> Drop = frame => false;
			public List<byte[]> Sent = new List<byte[]>();
			public SerialIORxHandler RxHandler { get; set; }
			public SerialIOErrorHandler ErrorHandler { get; set; }
			public void TxBytes(byte[] data)
			{
				lock (Sent) Sent.Add(data);
				if (!Drop(data) && Peer.RxHandler != null)
					Peer.RxHandler(Peer, data);
			}
			public void Dispose() { }
		}

		static NECComs Comms(ISerialIO io, List<NECPacket> received)
		{
			// The short retry timeout lets a retry finish well inside the 3000 ms waits used
			// below.
			NECComs comms = new NECComs(io, new EventFactory()) { RetryTimeout = 300 };
			// Packets can arrive on another thread, so the list is locked on every access.
			comms.PacketReceived += (NECPacket p, ref bool handled) => { lock (received) received.Add(p); };
			comms.Start();
			return comms;
		}

		static NECPacket Packet(IResetEvent sent, IResetEvent failed)
		{
			return new NECPacket(MessageType.Direct, new byte[] { 0x30, 1, 2 }) { SentEvent = sent, TxFailEvent = failed };
		}

		[Fact]
		public void PacketCrossesTcpLinkAndIsAcked()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			// The app side has to connect before AcceptTcpClient, which blocks until a connection
			// arrives. Stopping the listener afterwards leaves the accepted connection open.
			ISerialIO appSide = new TcpSerialIOFactory("127.0.0.1", port, null).Create(null, null);
			ISerialIO unitSide = new TcpSerialIO(listener.AcceptTcpClient(), null);
			listener.Stop();

			List<NECPacket> atUnit = new List<NECPacket>();
			List<NECPacket> acked = new List<NECPacket>();
			using (NECComs app = Comms(appSide, new List<NECPacket>()))
			using (NECComs unit = Comms(unitSide, atUnit))
			{
				app.AckPacketReceived += (NECPacket p, ref bool handled) => acked.Add(p);
				IResetEvent sent = new EventFactory().CreateAutoResetEvent(false);
				NECPacket packet = Packet(sent, null);
				app.SendPacket(packet, 2);

				Assert.True(sent.WaitOne(3000));
				// TCP delivery happens on another thread, so the unit may not have handled the
				// packet yet when the ack arrives.
				Assert.True(SpinWait.SpinUntil(() => { lock (atUnit) return atUnit.Count > 0; }, 3000));
				NECPacket got = Assert.Single(atUnit);
				Assert.Equal(MessageType.Direct, got.MessageType);
				Assert.Equal(packet.Payload, got.Payload);
				// The ack is matched back to the very instance that was sent.
				Assert.Same(packet, Assert.Single(acked));
				Assert.True(unit.HasCommsReceivedData);
				Assert.Equal(0, app.Counters.Retries);
			}
			appSide.Dispose();
			unitSide.Dispose();
		}

		[Fact]
		public void LostAckIsRetriedAndTheRepeatIsNotDeliveredTwice()
		{
			PipeIO a = new PipeIO(), b = new PipeIO();
			a.Peer = b; b.Peer = a;
			int acks = 0;
			// Byte 3 of a frame is the control byte. Only the first ack is dropped, so the sender
			// retries once and the receiver sees the same packet twice.
			b.Drop = frame => frame[3] == NECComs.CONTROL_ACK && acks++ == 0;
			List<NECPacket> atB = new List<NECPacket>();
			using (NECComs sender = Comms(a, new List<NECPacket>()))
			using (Comms(b, atB))
			{
				IResetEvent sent = new EventFactory().CreateAutoResetEvent(false);
				sender.SendPacket(Packet(sent, null), 3);

				Assert.True(sent.WaitOne(3000));
				// The repeat is acked again but not delivered a second time.
				Assert.Single(atB);
				Assert.Equal(1, sender.Counters.Retries);
				Assert.Equal(2, a.Sent.Count);
			}
		}

		[Fact]
		public void UnackedPacketFailsAfterItsRetriesAndLinkRecoversOnNextFrame()
		{
			PipeIO a = new PipeIO(), b = new PipeIO();
			a.Peer = b; b.Peer = a;
			// Every frame from a is lost, so with 1 retry the packet is sent twice, then fails and
			// marks the link interrupted.
			a.Drop = frame => true;
			int interrupted = 0, reconnected = 0;
			using (NECComs sender = Comms(a, new List<NECPacket>()))
			using (NECComs other = Comms(b, new List<NECPacket>()))
			{
				sender.OnCommsInterrupted += () => interrupted++;
				sender.OnCommsReconnected += () => reconnected++;
				IResetEvent failed = new EventFactory().CreateAutoResetEvent(false);
				sender.SendPacket(Packet(null, failed), 1);

				Assert.True(failed.WaitOne(3000));
				Assert.Equal(2, a.Sent.Count);
				Assert.True(sender.IsCommsInterrupted);
				Assert.Equal(1, interrupted);

				// Any frame from the peer clears the interrupted state, and reconnected fires
				// once.
				a.Drop = frame => false;
				IResetEvent sent = new EventFactory().CreateAutoResetEvent(false);
				other.SendPacket(Packet(sent, null), 0);
				Assert.True(sent.WaitOne(3000));
				Assert.False(sender.IsCommsInterrupted);
				Assert.Equal(1, reconnected);
			}
		}

		[Fact]
		public void FrameWithBadChecksumIsSkippedAndNotAcked()
		{
			PipeIO a = new PipeIO(), b = new PipeIO();
			a.Peer = b; b.Peer = a;
			List<NECPacket> atB = new List<NECPacket>();
			using (NECComs receiver = Comms(b, atB))
			{
				byte[] bad = NECComs.BuildFrame(NECComs.CONTROL_DATA, 1, MessageType.Event, new byte[] { 9 });
				// This changes the second-to-last byte, which the test treats as the checksum.
				bad[bad.Length - 2]++;
				byte[] good = NECComs.BuildFrame(NECComs.CONTROL_DATA, 2, MessageType.Event, new byte[] { 7 });
				byte[] both = new byte[bad.Length + good.Length + 1];
				// A leading noise byte makes the receiver resync before it finds the first frame.
				both[0] = 0x55;
				bad.CopyTo(both, 1);
				good.CopyTo(both, bad.Length + 1);
				// Both frames arrive in one buffer, so the receiver must split them itself.
				b.RxHandler(b, both);

				NECPacket got = Assert.Single(atB);
				Assert.Equal(new byte[] { 7 }, got.Payload);
				Assert.Equal(1, receiver.Counters.ChecksumErrors);
				byte[] ack = Assert.Single(b.Sent);
				// Only the good frame is acked, echoing its sequence and type with an empty
				// payload.
				Assert.Equal(NECComs.BuildFrame(NECComs.CONTROL_ACK, 2, MessageType.Event, new byte[0]), ack);
			}
		}

		class Strings : BasePacket
		{
			public string Fixed = "1.2", Max = "desc", Null = "TCS123", Delimited = "0412";
			public override void ToStream(Stream s)
			{
				WriteBigEndianFixedLengthString(s, Fixed, 5, (byte)' ');
				WriteBigEndianMaxLengthString(s, Max, 41, 10);
				WriteBigEndianNullMaxLengthString(s, Null, 12);
				WriteBigEndianString(s, Delimited, 10);
				// Big-endian, 513 is written as 0x02 0x01.
				WriteBigEndian(s, (ushort)513);
			}
			public ushort Number;
			public override void Parse(byte[] data, ref int i)
			{
				ReadBigEndianFixedLengthString(data, ref i, ref Fixed, 4);
				ReadBigEndianMaxLengthString(data, ref i, ref Max, 41, 10);
				ReadBigEndianNullMaxLengthString(data, ref i, ref Null, 12);
				ReadBigEndianString(data, ref i, ref Delimited, 10);
				ReadBigEndian(data, ref i, ref Number);
			}
		}

		[Fact]
		public void PayloadFieldsReadBackAsWritten()
		{
			byte[] bytes = new Strings().ToByte();
			Strings read = new Strings { Fixed = null, Max = null, Null = null, Delimited = null };
			read.Parse(bytes);

			// The fixed string is padded to 5 bytes and the null-padded one to 12. Each
			// 4-character string takes one extra byte, and the ushort takes 2.
			Assert.Equal(5 + 5 + 12 + 5 + 2, bytes.Length);
			Assert.Equal(new[] { "1.2", "desc", "TCS123", "0412" }, new[] { read.Fixed, read.Max, read.Null, read.Delimited });
			Assert.Equal(513, read.Number);
			// Truncated data must raise InvalidPacketException.
			Assert.Throws<InvalidPacketException>(() => read.Parse(new byte[] { 1, 2 }));
		}
	}
}
