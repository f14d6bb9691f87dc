// Stand-in for the MCC server (the base the app talks to over UDP), which can't be had here.
// It listens on loopback at the address the profile names (MccAddress:MccPort), acks every data packet, prints each
// segment it receives, answers logins from data/drivers.xml, fatigue requests from what the unit reported and download
// requests from data/config.xml and data/app.zip (Downloads.cs), and sends what its operator types on standard input
// (jobs, messages, lists, fatigue, forced logout, documents, versions offered, and any segment the app handles from a
// file: SegmentFile.cs); requests the app makes of its own are answered in Replies.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Fatigue;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Documents;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.Message;

namespace MelbeMex.Stubs.MccServer
{
	public class Program
	{
		private const string Usage = "MccServer [--address 127.0.0.1] [--port 4450] [--http 8083] [--data DIR] [--logistics 2] [--fatigue 3] [--driverpoints 1]";
		private const string Help = "commands: job FILE | message [-r] TEXT | list FILE | send FILE | fatigue | logout [TEXT] | manifest FILE | update [X.Y] | damage [N] | status | quit\n"
			+ "(FILE is looked up under the data folder too)";

		private readonly string _data;
		private readonly int _logisticsChannel, _fatigueChannel, _driverPointsChannel;
		private readonly MccLink _link;
		private readonly FatigueLog _fatigue;
		private readonly SegmentFile _file;
		private readonly Replies _replies;
		private readonly Downloads _downloads;
		private int _nextId = (int)(DateTime.UtcNow - new DateTime(2020, 1, 1)).TotalSeconds;
		private int _driver, _fleet, _vehicle;

		public static int Main(string[] args)
		{
			var opt = new Dictionary<string, string> { { "address", "127.0.0.1" }, { "port", "4450" }, { "http", "8083" }, { "logistics", "2" }, { "fatigue", "3" },
				{ "driverpoints", "1" }, { "data", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data") } };
			for (int i = 0; i < args.Length; i++)
			{
				if (!args[i].StartsWith("--") || i + 1 == args.Length || !opt.ContainsKey(args[i].Substring(2)))
				{
					Console.Error.WriteLine(Usage);
					return 2;
				}
				opt[args[i].Substring(2)] = args[++i];
			}
			new Program(opt).Run();
			return 0;
		}

		private Program(Dictionary<string, string> opt)
		{
			_data = opt["data"];
			_logisticsChannel = int.Parse(opt["logistics"]);
			_fatigueChannel = int.Parse(opt["fatigue"]);
			_driverPointsChannel = int.Parse(opt["driverpoints"]);
			_fatigue = new FatigueLog(Path.Combine(_data, "fatigue.xml"));
			_file = new SegmentFile(() => _nextId++);
			_replies = new Replies(_data, _file, () => _nextId++);
			_link = new MccLink(new IPEndPoint(IPAddress.Parse(opt["address"]), int.Parse(opt["port"])));
			_link.Received += Received;
			_downloads = new Downloads(_data, _link, opt["address"], int.Parse(opt["http"]), Load("drivers.xml").GetAttribute("firmware"));
			Console.WriteLine("MCC stand-in listening on udp {0}:{1}, data in {2}\n{3}", opt["address"], opt["port"], _data, Help);
		}

		private void Run()
		{
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] words = line.Trim().Split(new[] { ' ' }, 2);
				string rest = words.Length > 1 ? words[1].Trim() : "";
				try
				{
					switch (words[0])
					{
						case "": break;
						case "job": SendJob(Load(rest)); break;
						case "message": SendMessage(rest); break;
						case "list": SendList(Load(rest)); break;
						case "send": SendFile(Load(rest)); break;
						case "fatigue": SendFatigue(_driver); break;
						case "logout": SendLogistics(new SendForceLogoutSegment { DriverUserId = _driver, FleetId = _fleet, VehicleId = _vehicle, Message = rest, FromBase = true }); break;
						case "manifest": SendManifest(Load(rest)); break;
						case "update": _downloads.Offer(_logisticsChannel, rest); break;
						case "damage": _downloads.Damage(rest); break;
						case "status": Console.WriteLine("unit {0} at {1}, fleet {2} vehicle {3}, driver {4}", _link.UnitKey, _link.Unit, _fleet, _vehicle, _driver); break;
						case "quit": return;
						default: Console.WriteLine(Help); break;
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("{0}: {1}", words[0], ex.Message);
				}
			}
		}

		private XmlElement Load(string file)
		{
			var doc = new XmlDocument();
			doc.Load(File.Exists(file) ? file : Path.Combine(_data, file));
			return doc.DocumentElement;
		}

		private void SendLogistics(SegmentLayer seg)
		{
			Send(_logisticsChannel, seg);
		}

		private void Send(int channel, SegmentLayer seg)
		{
			Console.WriteLine("> {0}", Segments.Describe(seg));
			_link.Send(channel, new List<SegmentLayer> { seg });
		}

		private void Received(int channel, DeviceLayer dev)
		{
			string family = channel == _fatigueChannel ? "Fatigue" : channel == _driverPointsChannel ? "DriverPoints" : "Logistics";
			DateTime now = DateTime.Now;
			foreach (SegmentLayer raw in dev.Segments)
			{
				SegmentLayer seg = Segments.Decode(raw, family);
				Console.WriteLine("  {0} (type {1} v{2})", Segments.Describe(seg), seg.Type, seg.Version);
				if (seg is LogisticsHeaderSegment)
				{
					var header = (LogisticsHeaderSegment)seg;
					_fleet = header.Fleet;
					_vehicle = header.Vehicle;
				}
				else if (seg is LoginSegment)
					Login(channel, (LoginSegment)seg);
				else if (seg is LogoutSegment && _driver != 0)
				{
					_fatigue.Logout(_driver, now);
					_driver = 0;
				}
				else if (seg is DriverBreakSegment && _driver != 0 && ((DriverBreakSegment)seg).BreakType != BreakType.NonDrivingWork)
					_fatigue.Rest(_driver, ((DriverBreakSegment)seg).StartBreak, now);
				else if (seg is DriverOnBreakSegment && ((DriverOnBreakSegment)seg).BreakType != BreakType.NonDrivingWork)
				{
					var b = (DriverOnBreakSegment)seg;
					_fatigue.Rest(b.Driver, b.OnBreak, b.BreakTime == DateTime.MinValue ? now : b.BreakTime);
				}
				else if (seg is DriverRetrospectiveBreakSegment)
				{
					var b = (DriverRetrospectiveBreakSegment)seg;
					_fatigue.AddRest(b.Driver, b.StartBreak, b.EndBreak);
				}
				else if (seg is RequestDriverBreaksSegment)
					Send(channel, _fatigue.Breaks(((RequestDriverBreaksSegment)seg).Driver));
				else if (seg is RequestDriverBreachesSegment)
				{
					var q = (RequestDriverBreachesSegment)seg;
					Send(channel, _fatigue.Breaches(q.Driver, q.StartTime, q.EndTime));
				}
				else if (seg is RequestFatigueHourSegment)
				{
					var q = (RequestFatigueHourSegment)seg;
					Send(channel, _fatigue.Hours(q.Driver, q.NumOfDays));
				}
				else if (seg is RequestDriverFatigueSummarySegment)
					Send(channel, _fatigue.Summary(((RequestDriverFatigueSummarySegment)seg).Driver));
				else if (_replies.Answer(seg) is SegmentLayer answer)
					Send(channel, answer);
				else
					_downloads.Answer(channel, seg);
			}
		}

		/// <summary>
		/// Checks the driver id and PIN against data/drivers.xml; a driver whose passwordExpires date has passed
		/// gets PasswordExpired. The app and config versions offered are the stand-in's (see Downloads).
		/// </summary>
		private void Login(int channel, LoginSegment login)
		{
			XmlElement root = Load("drivers.xml");
			var driver = root.SelectSingleNode("driver[@id='" + login.DriverId + "']") as XmlElement;
			var reply = new SendLoginResponseSegment { DriverId = login.DriverId, DriverName = "", WebServiceUrl = "", LoadType = "", VehicleDisplayName = "" };
			if (driver == null)
				reply.LoginResult = SendLoginResponseSegment.ELoginResult.InvalidDriverId;
			else if (driver.GetAttribute("pin") != login.Pin.ToString())
				reply.LoginResult = SendLoginResponseSegment.ELoginResult.InvalidPin;
			else if (driver.HasAttribute("passwordExpires") && DateTime.Parse(driver.GetAttribute("passwordExpires")) < DateTime.Today)
				reply.LoginResult = SendLoginResponseSegment.ELoginResult.PasswordExpired;
			else
			{
				reply.LoginResult = SendLoginResponseSegment.ELoginResult.Success;
				reply.DriverName = driver.GetAttribute("name");
				_file.Fill(reply, driver);	// the driver's other reply properties (DefectTemplateUniqueKey, NewPreTripQuestions, ThirdPartyLoginInfo...)
				reply.AllowFreeDial = driver.GetAttribute("allowFreeDial") == "true";
				reply.LoadType = driver.GetAttribute("loadType");
				reply.WebServiceUrl = string.Format("{0}:{1}@{2}", login.DriverId, login.Pin, root.GetAttribute("webService"));
				reply.VehicleDisplayName = string.Format("Fleet {0} vehicle {1}", _fleet, _vehicle);
				reply.FirmwareVersion = _downloads.AppVersion;
				reply.ShellConfigVersion = _downloads.ConfigVersion;
				_driver = login.DriverId;
				_fatigue.Login(_driver, DateTime.Now);
			}
			Send(channel, reply);
		}

		private void SendMessage(string text)
		{
			bool reply = text.StartsWith("-r ");
			SendLogistics(new SendMessageToUnitSegment { MessageId = _nextId++, Message = reply ? text.Substring(3) : text, ReplyRequired = reply,
				Name = "Base", Address = "", PhoneNumber = "", ExpiryDate = DateTime.MinValue });
		}

		/// <summary>
		/// A job from a job file: the job element's attributes set the job's properties (type picks the job class),
		/// each leg element a leg of the class the job reads it into (Location and Time children), each action element
		/// a leg action (its items as children), each jobaction element a job action. Ids left out are allocated.
		/// </summary>
		private void SendJob(XmlElement e)
		{
			var job = (Job)_file.Fill(CreateJobSegment.CreateJob((JobTypes)_file.Parse(typeof(JobTypes), e.GetAttribute("type"))), e);
			if (job.DispatchId == 0)
				job.DispatchId = _nextId++;
			int legNumber = 0;
			foreach (XmlElement l in e.SelectNodes("leg"))
			{
				var type = (LegTypes)_file.Parse(typeof(LegTypes), l.GetAttribute("type"));
				ILeg leg = _file.Fill((ILeg)typeof(Job).GetMethod("CreateJobLeg", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(job, new object[] { type }), l);
				leg.LegType = type;
				leg.DispatchId = job.DispatchId;
				leg.LegNumber = ++legNumber;
				if (leg.LegId == 0)
					leg.LegId = _nextId++;
				int actionNumber = 0;
				foreach (XmlElement a in l.SelectNodes("action"))
				{
					ILegAction action = _file.Fill(UnitCreateLegActionSegment.CreateLegAction((LegActionTypes)_file.Parse(typeof(LegActionTypes), a.GetAttribute("type"))), a);
					action.LegId = leg.LegId;
					action.LegActionNumber = ++actionNumber;
					if (action.LegActionId == 0)
						action.LegActionId = _nextId++;
					leg.AddLegAction(action);
				}
				job.AddLeg(leg);
			}
			int jobActionNumber = 0;
			foreach (XmlElement a in e.SelectNodes("jobaction"))
			{
				var action = (IJobAction)typeof(Job).GetMethod("CreateJobAction", BindingFlags.NonPublic | BindingFlags.Static)
					.Invoke(null, new object[] { _file.Parse(typeof(JobActionTypes), a.GetAttribute("type")) });
				_file.Fill(action, a);
				action.DispatchId = job.DispatchId;
				action.JobActionNumber = ++jobActionNumber;
				if (action.JobActionId == 0)
					action.JobActionId = _nextId++;
				job.AddJobAction(action);
			}
			SendLogistics(new CreateJobSegment { AllocationId = _nextId++, Job = job });
		}

		private void SendList(XmlElement e)
		{
			SendLogistics(_file.List(e, _driver));
		}

		/// <summary>
		/// Any segment the app handles, from a file whose root element names its class (SegmentFile.cs), on the channel
		/// of its family.
		/// </summary>
		private void SendFile(XmlElement e)
		{
			SegmentLayer seg = _file.Build(e);
			string family = SegmentFile.Family(seg);
			Send(family == "Fatigue" ? _fatigueChannel : family == "DriverPoints" ? _driverPointsChannel : _logisticsChannel, seg);
		}

		private void SendFatigue(int driver)
		{
			if (driver == 0)
				throw new Exception("no driver logged in");
			Send(_fatigueChannel, _fatigue.Breaks(driver));
			Send(_fatigueChannel, _fatigue.Breaches(driver, DateTime.Now.AddDays(-7), DateTime.MinValue));
			Send(_fatigueChannel, _fatigue.Hours(driver, 1));
			Send(_fatigueChannel, _fatigue.Summary(driver));
		}

		/// <summary>
		/// A manifest file: the file service's address and its libraries with their files. The token is new each time.
		/// </summary>
		private void SendManifest(XmlElement e)
		{
			var seg = new DocumentManifestSegment { ServiceUrl = e.GetAttribute("serviceUrl"), Token = Guid.NewGuid().ToString("N") };
			foreach (XmlElement lib in e.SelectNodes("library"))
				seg.Manifests.Add(new DocumentManifest(int.Parse(lib.GetAttribute("id")), lib.GetAttribute("name"),
					lib.SelectNodes("file").Cast<XmlElement>().Select(f => new DocumentManifestFile(int.Parse(f.GetAttribute("id")),
						f.GetAttribute("name"), "." + f.GetAttribute("ext"))).ToList(), lib.GetAttribute("private") == "true"));
			SendLogistics(seg);
		}
	}
}
