using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;

namespace MelbeMex.Stubs.CabUnit
{
	/// <summary>
	/// The M16 on UDP (IDP frames, one a datagram). It acks each of the app's frames with 0xAC, answers the
	/// requests for fleet/unit id, MDT server address, revision and watch-list state from unit.xml, and reports
	/// its keep-alive time every 2 s once the app has spoken, so the app sees a frame at least every 5 s.
	/// </summary>
	public class M16Unit
	{
		private static readonly Dictionary<byte, string> Names = new Dictionary<byte, string>();
		private readonly UnitData _unit;
		private readonly UdpClient _udp;
		private readonly Timer _keepAlive;
		private IPEndPoint _app;

		static M16Unit()
		{
			foreach (FieldInfo field in typeof(IDPMessageTypes).GetFields())
				if (!Names.ContainsKey((byte)field.GetValue(null)))
					Names[(byte)field.GetValue(null)] = field.Name;
		}

		public M16Unit(UnitData unit, IPAddress address, int port)
		{
			_unit = unit;
			_udp = new UdpClient(new IPEndPoint(address, port));
			RemotePort.Start(ReceiveLoop);
			_keepAlive = new Timer(state => { if (_app != null) Send(KeepAlive()); }, null, 2000, 2000);
		}

		private static string Name(byte type)
		{
			string name;
			return Names.TryGetValue(type, out name) ? name : type.ToString();
		}

		private void ReceiveLoop()
		{
			while (true)
			{
				IPEndPoint from = null;
				byte[] data;
				try
				{
					data = _udp.Receive(ref from);
				}
				catch (SocketException ex)
				{
					Program.Log("m16: {0}", ex.Message);
					continue;
				}
				IDPGeneralPacket packet = new IDPGeneralPacket();
				string error = packet.Decode(data);
				if (error != null)
				{
					Program.Log("m16 <- bad frame {0}: {1}", BitConverter.ToString(data), error);
					continue;
				}
				_app = from;
				if (packet.PacketType == IDPGeneralPacket.IDP_ACK)
					continue;
				Program.Log("m16 <- {0} {1}", Name(packet.PacketType), BitConverter.ToString(packet.Payload ?? new byte[0]));
				Send(new IDPGeneralPacket(IDPGeneralPacket.IDP_ACK));
				IDPGeneralPacket reply = Answer(packet);
				if (reply != null)
					Send(reply);
			}
		}

		private IDPGeneralPacket Answer(IDPGeneralPacket request)
		{
			byte[] req = request.Payload ?? new byte[0];
			switch (request.PacketType)
			{
				case IDPMessageTypes.CmdM16FleetUnitIdType:
					return new IDPGeneralPacket(request.PacketType, new[] { (byte)_unit.FleetId, (byte)(_unit.UnitId >> 8), (byte)_unit.UnitId });
				case IDPMessageTypes.CmdM16MdtServerAddressType:
					byte[] address = new byte[6];
					_unit.MdtServer.Address.GetAddressBytes().CopyTo(address, 0);
					BitConverter.GetBytes((short)_unit.MdtServer.Port).CopyTo(address, 4);
					return new IDPGeneralPacket(request.PacketType, address);
				case IDPMessageTypes.CmdM16M16VersionNumberType:
					return new IDPGeneralPacket(request.PacketType, new[] { req.Length > 0 ? req[0] : IDPGeneralPacket.REVISION_FW_VERSION, (byte)0,
						(byte)_unit.RevisionMajor, (byte)_unit.RevisionMinor });
				case IDPMessageTypes.CmdM16GeneralAppSetting:
					return new IDPGeneralPacket(request.PacketType, new[] { req.Length > 0 ? req[0] : (byte)0, (byte)(_unit.WatchList ? 1 : 0) });
			}
			Program.Log("m16: no data for {0}, not answered", Name(request.PacketType));
			return null;
		}

		private IDPGeneralPacket KeepAlive()
		{
			return new IDPGeneralPacket(IDPMessageTypes.CmdM16KeepAliveTime, BitConverter.GetBytes((short)_unit.KeepAliveSeconds));
		}

		private void Send(IDPGeneralPacket packet)
		{
			byte[] frame = packet.Encode();
			if (packet.PacketType != IDPGeneralPacket.IDP_ACK && packet.PacketType != IDPMessageTypes.CmdM16KeepAliveTime)
				Program.Log("m16 -> {0} {1}", Name(packet.PacketType), BitConverter.ToString(packet.Payload ?? new byte[0]));
			_udp.Send(frame, frame.Length, _app);
		}
	}
}
