// Stand-in for the in-cab units (see Program.cs): the M16 on UDP, written from the app's M16Communicator and its
// IDP classes (IDPGeneralPacket, IDPPacketParser, IDPMessageTypes), which build and read the frames here too.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml;
using MelbeMex.Sys.IO;
using MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints;
using MelbeMex.Transport.Mobile.Logistics.Data.OverSpeed;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;

namespace MelbeMex.Stubs.CabUnit
{
	/// <summary>
	/// The M16 on UDP (IDP frames, one a datagram). It acks each of the app's frames with 0xAC, answers the
	/// requests for fleet/unit id, MDT server address, revision, watch-list state, driver points rule group and MDT
	/// rules from unit.xml and for the MDT state the app last set, and reports its keep-alive time every 2 s once the
	/// app has spoken, so the app sees a frame at least every 5 s. The operator sends engine data, broken rules and
	/// speed-zone alerts.
	/// </summary>
	public class M16Unit
	{
		private static readonly Dictionary<byte, string> Names = new Dictionary<byte, string>();
		private readonly UnitData _unit;
		private readonly UdpClient _udp;
		private readonly Timer _keepAlive;
		private IPEndPoint _app;
		private int _mdtState, _ruleBreaks;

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
				case IDPMessageTypes.CmdM16MdtRulesVersion:
					ByteStreamWriter group = new ByteStreamWriter();
					group.Write4ByteInteger(UnitData.Int(_unit.Rules, "group"));
					group.WriteByte((byte)UnitData.Int(_unit.Rules, "major"));
					group.WriteByte((byte)UnitData.Int(_unit.Rules, "minor"));
					return new IDPGeneralPacket(request.PacketType, group.ToByteArray());
				case IDPMessageTypes.CmdM16MdtRules:
					XmlNodeList rules = _unit.Rules.SelectNodes("rule");
					ByteStreamWriter w = new ByteStreamWriter();
					w.WriteByte((byte)rules.Count);
					foreach (XmlElement rule in rules)
					{
						RuleHead(w, rule, UnitData.Int(rule, "id"));
						w.Write4ByteInteger((int)Enum.Parse(typeof(MDTRuleType), rule.GetAttribute("type")));
						w.WriteByte((byte)Math.Round(UnitData.Int(rule, "speed") / 1.852));
						w.Write4ByteInteger(UnitData.Int(rule, "duration"));
						w.Write4ByteInteger(UnitData.Int(rule, "reset"));
					}
					return new IDPGeneralPacket(request.PacketType, w.ToByteArray());
				case IDPMessageTypes.CmdM16MdtStateResponse:
					// The app sets the MDT state (one byte) or asks for it (none).
					if (req.Length == 0)
						return new IDPGeneralPacket(IDPMessageTypes.CmdM16MdtState, new[] { (byte)_mdtState });
					_mdtState = req[0];
					Program.Log("m16: MDT state {0}", _mdtState);
					return null;
				case IDPMessageTypes.CmdM16Fatigue:
				case IDPMessageTypes.CmdM16MassDec:
				case IDPMessageTypes.CMDMTDStatusReport:
				case IDPMessageTypes.CmdM16StatusReport:
				case IDPMessageTypes.CmdMdtDriverPointsEvent:
				case IDPMessageTypes.CmdMdtRequestSpeedLimit:
					return null; // the app's commands and reports, printed as they came
			}
			Program.Log("m16: no data for {0}, not answered", Name(request.PacketType));
			return null;
		}

		/// <summary>
		/// Sends the engine values as an engine data frame, laid out as the unit's revision lays it out (6.80 drops
		/// the RPM block and adds air temperature and acceleration, 10.27 the GPS odometer).
		/// </summary>
		public void SendEngineData()
		{
			Func<string, double> v = name => _unit.Engine.ContainsKey(name) ? _unit.Engine[name] : 0;
			Func<int, int, bool> from = (major, minor) => _unit.RevisionMajor > major || (_unit.RevisionMajor == major && _unit.RevisionMinor >= minor);
			ByteStreamWriter w = new ByteStreamWriter();
			w.Write2ByteInteger((int)(v("battery") * 20));
			w.WriteByte((byte)(v("coolantLevel") * 2.5));
			w.Write2ByteInteger((int)v("coolantTemp"));
			w.Write2ByteInteger((int)((v("oilTemp") + 273) * 32));
			w.WriteByte((byte)(v("oilPressure") / 4));
			w.WriteByte((byte)(v("gear") + 125));
			w.Write2ByteInteger((int)v("maxRpm"));
			w.WriteRepeatingByte(0, from(6, 80) ? 1 : 5); // max RPM divided, RPM block
			w.Write2ByteInteger((int)v("brakeApplications"));
			w.WriteByte(1); // brake pedal off
			w.WriteRepeatingByte(0, 6); // brake pedal timing, G forces
			w.Write4ByteInteger((int)v("engineHours"));
			w.Write4ByteInteger(0);
			w.Write4ByteInteger((int)Math.Round(v("fuelEconomy") * 10 / (from(6, 80) ? 512 : 1)));
			w.Write4ByteInteger((int)v("totalFuel"));
			w.Write4ByteInteger((int)v("odometer"));
			w.WriteRepeatingByte(255, 4); // no engine error code
			w.Write2ByteInteger((int)(v("speed") * 256));
			w.Write4ByteInteger((int)v("lastOdometer"));
			w.WriteRepeatingByte(0, 5);
			if (from(6, 80))
			{
				w.Write2ByteInteger((int)v("airTemp"));
				w.WriteRepeatingByte(0, 6);
				if (from(10, 27))
					w.Write4ByteInteger((int)(v("gpsOdometer") / 1.852 * 3600));
			}
			Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16EngineData, w.ToByteArray()));
		}

		/// <summary>
		/// The M16 saw the driver break an MDT rule of unit.xml: it reports the rule, its points and outputs.
		/// </summary>
		public void RuleBroken(int id)
		{
			XmlElement rule = (XmlElement)_unit.Rules.SelectSingleNode("rule[@id='" + id + "']");
			if (rule == null)
			{
				Program.Log("m16: no rule {0} in unit.xml", id);
				return;
			}
			ByteStreamWriter w = new ByteStreamWriter();
			RuleHead(w, rule, Interlocked.Increment(ref _ruleBreaks));
			Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16MdtDriverPointsEvent, w.ToByteArray()));
		}

		/// <summary>
		/// The M16 saw the vehicle over a speed zone's limit (km/h): it reports the breach now, at that speed (GPS and
		/// engine alike, the highest so far), with the zone's limit and the seconds the breach has lasted.
		/// </summary>
		public void SpeedZoneAlert(OverspeedAlertTypes breach, double limitKmh, double speedKmh, int seconds)
		{
			ByteStreamWriter w = new ByteStreamWriter();
			Action<DateTime> time = t => { foreach (int v in new[] { t.Year - 2000, t.Month, t.Day, t.Hour, t.Minute, t.Second }) w.WriteByte((byte)v); };
			Action<double> knots = kmh => w.WriteByteArray(BitConverter.GetBytes((float)(kmh / 1.852)));
			DateTime now = DateTime.UtcNow;
			w.WriteByte((byte)breach);
			knots(limitKmh);
			w.WriteByte(0); // zone tolerance seconds
			time(now);
			for (int i = 0; i < 4; i++)
				knots(speedKmh); // current GPS and engine speeds, highest GPS and engine speeds
			time(now);
			w.Write4ByteInteger(seconds);
			Send(new IDPGeneralPacket(IDPMessageTypes.CmdM16SpeedZoneAlert, w.ToByteArray()));
		}

		private static void RuleHead(ByteStreamWriter w, XmlElement rule, int unique)
		{
			w.Write4ByteInteger(UnitData.Int(rule, "id"));
			w.WriteByte((byte)UnitData.Int(rule, "points"));
			w.Write2ByteInteger(UnitData.Int(rule, "output1"));
			w.Write2ByteInteger(UnitData.Int(rule, "output2"));
			w.Write4ByteInteger(unique);
		}

		private IDPGeneralPacket KeepAlive()
		{
			return new IDPGeneralPacket(IDPMessageTypes.CmdM16KeepAliveTime, BitConverter.GetBytes((short)_unit.KeepAliveSeconds));
		}

		private void Send(IDPGeneralPacket packet)
		{
			if (_app == null)
			{
				Program.Log("m16: no app has spoken yet");
				return;
			}
			byte[] frame = packet.Encode();
			if (packet.PacketType != IDPGeneralPacket.IDP_ACK && packet.PacketType != IDPMessageTypes.CmdM16KeepAliveTime)
				Program.Log("m16 -> {0} {1}", Name(packet.PacketType), BitConverter.ToString(packet.Payload ?? new byte[0]));
			_udp.Send(frame, frame.Length, _app);
		}
	}
}
