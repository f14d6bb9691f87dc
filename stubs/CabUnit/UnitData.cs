using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Xml;

namespace MelbeMex.Stubs.CabUnit
{
	/// <summary>
	/// What data/unit.xml says about the units; GprsActive, Volume and the engine values change while it runs.
	/// </summary>
	public class UnitData
	{
		public int FleetId, UnitId, RevisionMajor, RevisionMinor, KeepAliveSeconds;
		public bool WatchList;
		public IPEndPoint MdtServer;
		public string SerialNumber, SimCardNumber, Imei, Network, SimCard;
		public int ProtocolVersion, SignalStrength, GpsAntenna;
		public int[] NecVersion, CpldVersion, HardwareVersion, ModemVersion;
		public bool IgnitionOn, Moving;
		public float Battery;
		public volatile bool GprsActive;
		public volatile int Volume;
		/// <summary>The M16's engine readings by name (km/h, km, litres, degrees C, kPa, volts, hours, % as unit.xml says).</summary>
		public Dictionary<string, double> Engine = new Dictionary<string, double>();
		/// <summary>The M16's driver points rule group (group, major, minor) and its MDT rules (rule elements).</summary>
		public XmlElement Rules;

		public static UnitData Load(string file)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(file);
			XmlElement unit = doc.DocumentElement, m16 = (XmlElement)unit.SelectSingleNode("m16"), nec = (XmlElement)unit.SelectSingleNode("nec");
			XmlElement server = (XmlElement)m16.SelectSingleNode("mdtServer");
			UnitData d = new UnitData
			{
				FleetId = Int(unit, "fleetId"), UnitId = Int(unit, "unitId"),
				RevisionMajor = Int(m16, "revisionMajor"), RevisionMinor = Int(m16, "revisionMinor"),
				KeepAliveSeconds = Int(m16, "keepAliveSeconds"), WatchList = bool.Parse(m16.GetAttribute("watchList")),
				MdtServer = new IPEndPoint(IPAddress.Parse(server.GetAttribute("address")), Int(server, "port")),
				SerialNumber = nec.GetAttribute("serialNumber"), ProtocolVersion = Int(nec, "protocolVersion"),
				NecVersion = Version(nec, "necVersion"), CpldVersion = Version(nec, "cpldVersion"),
				HardwareVersion = Version(nec, "hardwareVersion"), ModemVersion = Version(nec, "modemVersion"),
				GprsActive = bool.Parse(nec.GetAttribute("gprsActive")), SignalStrength = Int(nec, "signalStrength"),
				SimCardNumber = nec.GetAttribute("simCardNumber"), Imei = nec.GetAttribute("imei"), Network = nec.GetAttribute("network"),
				IgnitionOn = bool.Parse(nec.GetAttribute("ignitionOn")), Moving = bool.Parse(nec.GetAttribute("moving")),
				Battery = float.Parse(nec.GetAttribute("battery"), CultureInfo.InvariantCulture),
				GpsAntenna = Int(nec, "gpsAntenna"), SimCard = nec.GetAttribute("simCard"),
			};
			foreach (XmlAttribute a in ((XmlElement)m16.SelectSingleNode("engine")).Attributes)
				d.Engine[a.Name] = double.Parse(a.Value, CultureInfo.InvariantCulture);
			d.Rules = (XmlElement)m16.SelectSingleNode("rules");
			// The app reads the port as a signed 16-bit number, the unit as 16 bits and the fleet as one byte.
			if (d.MdtServer.Port > short.MaxValue || d.FleetId > 255 || d.UnitId > 65535 || d.SerialNumber.Length > 11)
				throw new FormatException(file + ": mdtServer port over 32767, fleetId over 255, unitId over 65535 or serialNumber over 11 characters");
			return d;
		}

		public static int Int(XmlElement e, string name)
		{
			return int.Parse(e.GetAttribute(name));
		}

		private static int[] Version(XmlElement e, string name)
		{
			return Array.ConvertAll(e.GetAttribute(name).Split('.'), int.Parse);
		}
	}
}
