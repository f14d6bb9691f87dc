// Stand-in for the config web service (MobileLogisticsClient.asmx, SOAP over HTTP), which can't be had here.
// GetProfileList answers the profiles that data/profiles.xml holds for the credentials given; RegisterDevice
// registers the device against one of those profiles, allocating its serial, mobile id and vehicle id from the
// file's counters (the fleet id is the credential's), and keeps it in the file so a second registration of the
// same device gets the same identity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace MelbeMex.Stubs.ConfigService
{
	public static class Program
	{
		private const string Ns = "http://tempuri.org/";
		private static string _file;
		private static readonly object _lock = new object();

		public static int Main(string[] args)
		{
			int port = 8081;
			string data;
			if (!SoapHost.Options(args, "ConfigService", ref port, out data))
				return 2;
			_file = Path.Combine(data, "profiles.xml");
			var host = new SoapHost(Ns);
			host.Add("GetProfileList", GetProfileList);
			host.Add("RegisterDevice", RegisterDevice);
			Console.WriteLine("config service stand-in, data in {0}", _file);
			host.Run(port);
			return 0;
		}

		/// <summary>The credential elements of the file that the request's credentials match.</summary>
		private static List<XmlElement> Credentials(XmlDocument doc, XmlElement request)
		{
			var found = new List<XmlElement>();
			XmlNode list = request.ChildNodes.Cast<XmlNode>().FirstOrDefault(n => n.LocalName == "credentials");
			foreach (XmlElement c in list == null ? new XmlElement[0] : list.ChildNodes.OfType<XmlElement>())
			{
				string user = SoapHost.Arg(c, "Username"), password = SoapHost.Arg(c, "Password");
				var match = doc.DocumentElement.SelectNodes("credential").Cast<XmlElement>()
					.FirstOrDefault(e => e.GetAttribute("username") == user && e.GetAttribute("password") == password);
				Console.WriteLine("  credential {0}: {1}", user, match == null ? "not known" : "accepted");
				if (match != null)
					found.Add(match);
			}
			return found;
		}

		private static XmlDocument Load()
		{
			var doc = new XmlDocument();
			doc.Load(_file);
			return doc;
		}

		private static void GetProfileList(XmlElement request, XmlWriter w)
		{
			var names = new HashSet<string>();
			foreach (XmlElement p in Credentials(Load(), request).SelectMany(c => c.SelectNodes("profile").Cast<XmlElement>()))
			{
				if (!names.Add(p.GetAttribute("name")))
					continue;
				w.WriteStartElement("MobileLogisticsProfileListItem", Ns);
				w.WriteElementString("Name", Ns, p.GetAttribute("name"));
				w.WriteElementString("MCCAddress", Ns, p.GetAttribute("mccAddress"));
				w.WriteElementString("MCCPort", Ns, p.GetAttribute("mccPort"));
				w.WriteEndElement();
			}
		}

		private static void RegisterDevice(XmlElement request, XmlWriter w)
		{
			lock (_lock)
			{
				XmlDocument doc = Load();
				XmlElement root = doc.DocumentElement;
				string profile = SoapHost.Arg(request, "profileName"), imei = SoapHost.Arg(request, "IMEI");
				XmlElement credential = Credentials(doc, request).FirstOrDefault(c => c.SelectNodes("profile").Cast<XmlElement>().Any(p => p.GetAttribute("name") == profile));
				string error = null;
				if (SoapHost.Arg(request, "registrationType") != "0")
					error = "Unknown registration type " + SoapHost.Arg(request, "registrationType");
				else if (credential == null)
					error = string.Format("No profile \"{0}\" for these credentials", profile);
				if (error != null)
				{
					w.WriteElementString("Error", Ns, error);
					return;
				}
				XmlElement device = root.SelectNodes("device").Cast<XmlElement>()
					.FirstOrDefault(d => d.GetAttribute("profile") == profile && imei.Length > 0 && d.GetAttribute("imei") == imei);
				if (device == null)
				{
					device = doc.CreateElement("device");
					device.SetAttribute("profile", profile);
					device.SetAttribute("serial", Next(root, "nextSerial"));
					device.SetAttribute("mobileId", Next(root, "nextMobileId"));
					device.SetAttribute("vehicleId", Next(root, "nextVehicleId"));
					device.SetAttribute("fleetId", credential.GetAttribute("fleetId"));
					root.AppendChild(device);
				}
				foreach (string arg in new[] { "IMEI", "ESN", "phoneNumber", "simCardNumber", "driverId" })
					device.SetAttribute(arg.ToLowerInvariant(), SoapHost.Arg(request, arg));
				device.SetAttribute("registered", DateTime.Now.ToString("s"));
				doc.Save(_file);
				w.WriteStartElement("MobileLogisticsIdentity", Ns);
				w.WriteElementString("SerialNumber", Ns, device.GetAttribute("serial"));
				w.WriteElementString("MobileId", Ns, device.GetAttribute("mobileId"));
				w.WriteElementString("VehicleId", Ns, device.GetAttribute("vehicleId"));
				w.WriteElementString("FleetId", Ns, device.GetAttribute("fleetId"));
				w.WriteEndElement();
			}
		}

		private static string Next(XmlElement root, string counter)
		{
			long value = long.Parse(root.GetAttribute(counter));
			root.SetAttribute(counter, (value + 1).ToString());
			return value.ToString();
		}
	}
}
