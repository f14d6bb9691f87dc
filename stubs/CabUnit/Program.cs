// Stand-in for the in-cab units the TransportShell file configures, which can't be had here: the M16 (UDP, IDP
// frames), the NEC unit (NEC frames on a serial port served over TCP, with its phone), the speaker (TCP), and the
// bar code scanner and printer (serial ports served over TCP). Each answers from data/unit.xml; the operator types
// bar code scans, switches GPRS and the ignition, calls and texts the cab's phone, sends engine data and broken
// driver points rules and speed-zone alerts on standard input; prints go to files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using MelbeMex.Transport.Mobile.Logistics.Data.OverSpeed;

namespace MelbeMex.Stubs.CabUnit
{
	public class Program
	{
		private const string Usage = "CabUnit [--address 127.0.0.1] [--nec 9010] [--m16 8852] [--speaker 9002] [--barcode 9020] [--printer 9030]"
			+ " [--data DIR] [--prints prints]   (a port of 0 leaves that unit out; a serial port also takes PORT+1 for its settings)";
		private const string Help = "commands: scan CODE | gprs on|off | ignition on|off | call NUMBER (rings the cab) | answer | hangup (the other party)"
			+ " | sms NUMBER TEXT | engine [NAME=VALUE...] (unit.xml's engine values) | broken RULEID"
			+ " | overspeed BREACH LIMIT SPEED [SECONDS] (a speed-zone alert, km/h; BREACH Zone1Start_GPS..Zone4Start_ECM) | quit";
		private static readonly object _logLock = new object();

		public static void Log(string format, params object[] args)
		{
			lock (_logLock)
				Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + String.Format(format, args));
		}

		public static int Main(string[] args)
		{
			var opt = new Dictionary<string, string> { { "address", "127.0.0.1" }, { "nec", "9010" }, { "m16", "8852" }, { "speaker", "9002" },
				{ "barcode", "9020" }, { "printer", "9030" }, { "prints", "prints" }, { "data", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data") } };
			for (int i = 0; i < args.Length; i++)
			{
				if (!args[i].StartsWith("--") || i + 1 == args.Length || !opt.ContainsKey(args[i].Substring(2)))
				{
					Console.Error.WriteLine(Usage);
					return 2;
				}
				opt[args[i].Substring(2)] = args[++i];
			}
			UnitData unit = UnitData.Load(Path.Combine(opt["data"], "unit.xml"));
			IPAddress address = IPAddress.Parse(opt["address"]);
			Func<string, bool> on = name => int.Parse(opt[name]) > 0;
			NecUnit nec = on("nec") ? new NecUnit(unit, address, int.Parse(opt["nec"])) : null;
			M16Unit m16 = on("m16") ? new M16Unit(unit, address, int.Parse(opt["m16"])) : null;
			if (on("speaker"))
				new Speaker(address, int.Parse(opt["speaker"]));
			BarCodeScanner scanner = on("barcode") ? new BarCodeScanner(address, int.Parse(opt["barcode"])) : null;
			if (on("printer"))
				new Printer(address, int.Parse(opt["printer"]), opt["prints"]);
			Log("cab units on {0}: nec tcp {1} (settings +1), m16 udp {2}, speaker tcp {3}, barcode tcp {4} (+1), printer tcp {5} (+1); "
				+ "fleet {6} unit {7} serial {8}\n{9}", opt["address"], opt["nec"], opt["m16"], opt["speaker"], opt["barcode"], opt["printer"],
				unit.FleetId, unit.UnitId, unit.SerialNumber, Help);

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] words = line.Trim().Split(new[] { ' ' }, 2);
				string rest = words.Length > 1 ? words[1].Trim() : "";
				switch (words[0])
				{
					case "":
						break;
					case "scan":
						if (scanner == null || rest == "")
							Log("no scanner, or no code");
						else
							scanner.Scan(rest);
						break;
					case "gprs":
						if (rest != "on" && rest != "off")
						{
							Log(Help);
							break;
						}
						unit.GprsActive = rest == "on";
						if (nec != null)
							nec.SendPhoneStatus();
						break;
					case "ignition":
						if (rest != "on" && rest != "off")
						{
							Log(Help);
							break;
						}
						unit.IgnitionOn = rest == "on";
						if (nec != null)
							nec.SendOperationalStatus();
						break;
					case "call":
					case "answer":
					case "hangup":
					case "sms":
						string[] sms = rest.Split(new[] { ' ' }, 2);
						if (nec == null || (words[0] == "call" && rest == "") || (words[0] == "sms" && sms.Length < 2))
							Log("no NEC unit, or no number or text");
						else if (words[0] == "call")
							nec.IncomingCall(rest);
						else if (words[0] == "sms")
							nec.IncomingSms(sms[0], sms[1].Trim());
						else
							nec.OtherParty(words[0] == "answer");
						break;
					case "engine":
						if (m16 == null)
						{
							Log("no M16 unit");
							break;
						}
						try
						{
							foreach (string pair in rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
							{
								string[] nv = pair.Split('=');
								if (nv.Length != 2 || !unit.Engine.ContainsKey(nv[0]))
									throw new FormatException();
								unit.Engine[nv[0]] = double.Parse(nv[1], CultureInfo.InvariantCulture);
							}
							m16.SendEngineData();
						}
						catch (FormatException)
						{
							Log("engine NAME=VALUE..., NAME one of {0}", String.Join(" ", unit.Engine.Keys));
						}
						break;
					case "broken":
						int rule;
						if (m16 == null || !int.TryParse(rest, out rule))
							Log("no M16 unit, or no rule id");
						else
							m16.RuleBroken(rule);
						break;
					case "overspeed":
						string[] zone = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
						OverspeedAlertTypes breach;
						double limit = 0, speed = 0;
						int seconds = 0;
						if (m16 == null || zone.Length < 3 || !Enum.TryParse(zone[0], out breach) || !Enum.IsDefined(typeof(OverspeedAlertTypes), breach)
							|| !double.TryParse(zone[1], NumberStyles.Float, CultureInfo.InvariantCulture, out limit)
							|| !double.TryParse(zone[2], NumberStyles.Float, CultureInfo.InvariantCulture, out speed) || (zone.Length > 3 && !int.TryParse(zone[3], out seconds)))
							Log("no M16 unit, or not overspeed BREACH LIMIT SPEED [SECONDS], BREACH one of {0}", String.Join(" ", Enum.GetNames(typeof(OverspeedAlertTypes))));
						else
							m16.SpeedZoneAlert(breach, limit, speed, seconds);
						break;
					case "quit":
						return 0;
					default:
						Log(Help);
						break;
				}
			}
			return 0;
		}
	}
}
