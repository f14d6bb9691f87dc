using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Xunit;

namespace MelbeMex.Tests.App
{
	/// <summary>
	/// The MCC end of the app's UDP link on loopback: acks the app's data, keeps every segment it sends and
	/// answers a login (driver 101, PIN 1234 only). The session's comms are pointed at it once.
	/// </summary>
	public class MccPeer
	{
		public const int Driver = 101, Logistics = 2, Fatigue = 3;
		/// <summary>The web service address that its login answers give.</summary>
		public string WebServiceUrl = "101:1234@127.0.0.1";
		static MccPeer _peer;
		readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		readonly List<Tuple<int, SegmentLayer>> _got = new List<Tuple<int, SegmentLayer>>();
		IPEndPoint _unit;
		UnitKey _key;
		int _seq;

		public static MccPeer Get(AppSession app)
		{
			lock (typeof(MccPeer))
			{
				if (_peer != null) return _peer;
				_peer = new MccPeer();
				// up once the unit has its key: a keep-alive in flight meanwhile can put the next one a minute off
				bool ready = false;
				InterfaceCommsService.MccInitData up = () => ready = true;
				app.Mcc.InitDataChanged += up;
				app.InitialiseComms(1, 2, "127.0.0.1", ((IPEndPoint)_peer._udp.Client.LocalEndPoint).Port, "12345");
				Assert.True(SpinWait.SpinUntil(() => app.Mcc.CurrentCommsState == CommsState.Gprs && (ready || _peer._unit != null), 5000), "no MCC link");
				app.Mcc.InitDataChanged -= up;
				return _peer;
			}
		}

		MccPeer() { new Thread(Receive) { IsBackground = true }.Start(); }

		void Receive()
		{
			var parts = new List<MccLayer>();
			while (true)
			{
				var from = new IPEndPoint(IPAddress.Any, 0);
				var packet = MccPackets.DecodeMccPacket(_udp.Receive(ref from)) as MccLayer;
				if (packet == null || packet.PacketType != MccPacketType.MCC_INTERNODE_DATA) continue;
				_key = packet.CreateUnitKey();
				_unit = from;
				byte[] ack = MccPackets.CreateMccAckPacket(packet.Channel, _key, packet.SequenceNumber).ToByteArray;
				_udp.Send(ack, ack.Length, from);
				if (packet.PacketTotal > 1) // a split packet is read once its last part is in, as MccServer's link does
				{
					if (packet.PacketNumber == 1) parts.Clear();
					parts.Add(packet);
					if (packet.PacketNumber != packet.PacketTotal) continue;
					packet = MccLayer.ReformMccPacket(parts.ToArray());
					parts.Clear();
				}
				var dev = new DeviceLayer();
				dev.Decode(packet.Payload);
				foreach (SegmentLayer seg in dev.Segments)
				{
					lock (_got) _got.Add(Tuple.Create(packet.Channel, seg));
					if (seg.Type == (int)LogisticsSegmentTypes.Login && packet.Channel == Logistics)
					{
						var login = new LoginSegment(seg);
						bool ok = login.DriverId == Driver && login.Pin == 1234;
						Send(Logistics, new SendLoginResponseSegment { DriverId = login.DriverId, DriverName = "Dan", LoadType = "", VehicleDisplayName = "",
							LoginResult = ok ? SendLoginResponseSegment.ELoginResult.Success : SendLoginResponseSegment.ELoginResult.InvalidPin,
							WebServiceUrl = this.WebServiceUrl, ShellConfigVersion = login.ShellConfigVersion });
					}
				}
			}
		}

		public void Send(int channel, SegmentLayer seg)
		{
			var dev = new DeviceLayer { Type = (int)ProtocolCommand.SendMesg, UnitId = _key.UnitId, SerialNumber = _key.SerialNumber, Hardware = _key.Hardware,
				StandardDeviceFlag = true, Segments = new List<SegmentLayer> { seg } };
			byte[] bytes = new MccLayer { Type = (int)MccPacketType.MCC_INTERNODE_DATA, Channel = channel, UnitId = _key.UnitId, SerialNumber = _key.SerialNumber,
				Hardware = _key.Hardware, SequenceNumber = Interlocked.Increment(ref _seq), Data = dev.GetBytes() }.GetBytes();
			_udp.Send(bytes, bytes.Length, _unit);
		}

		/// <summary>Sends a logistics segment and waits until the app has handled it (reported a packet of that type received), as a driver only sees it then.</summary>
		public void SendHandled(AppSession app, SegmentLayer seg, MCCPacketType type)
		{
			using (var done = new ManualResetEventSlim())
			{
				MccPacketDelegate seen = (t, p) => { if (p == type) done.Set(); };
				app.Mcc.OnPacketReceived += seen;
				Send(Logistics, seg);
				bool ok = done.Wait(5000);
				app.Mcc.OnPacketReceived -= seen;
				Assert.True(ok, type + " not handled");
			}
		}

		/// <summary>The first segment of the type (that is the given one's, if a test names it) the app sends on the channel from now on (within 15 s: the app resends every 5 s; or the given ms), or null.</summary>
		public Func<SegmentLayer> Expect(int channel, int type, Func<SegmentLayer, bool> mine = null, int ms = 15000)
		{
			int from;
			lock (_got) from = _got.Count;
			return () =>
			{
				Tuple<int, SegmentLayer> hit = null;
				SpinWait.SpinUntil(() => { lock (_got) hit = _got.Skip(from).FirstOrDefault(g => g.Item1 == channel && g.Item2.Type == type && (mine == null || mine(g.Item2))); return hit != null; }, ms);
				return hit == null ? null : hit.Item2;
			};
		}

		/// <summary>Where a segment the app sent stands among all it sent: their order on the wire.</summary>
		public int Position(SegmentLayer seg)
		{
			lock (_got) return _got.FindIndex(g => g.Item2 == seg);
		}

		/// <summary>Logs the driver in through the login screen's model when nobody is, as the screen does.</summary>
		public static void LoggedIn(AppSession app)
		{
			Get(app);
			if (app.LoginService.AnyUserLoggedIn("MccLoginProvider")) return;
			var login = ServiceContainer.Resolve<LoginViewModel>();
			login.Username = Driver.ToString();
			login.Password = "1234";
			login.ValidateLogin();
		}
	}
}
