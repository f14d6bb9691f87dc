// Stand-in for the MCC server's downloads (see Program.cs): offers the config in data/config.xml and the app package
// in data/app.zip, and answers the unit's download requests. The config goes over the MCC link in segments (header,
// segments, verification); the app package header carries a URL to the package on this stand-in's own HTTP port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Downloads;
using MelbeMex.Transport.GenericProtocol.Logistics;

namespace MelbeMex.Stubs.MccServer
{
	public class Downloads
	{
		public const int SegmentSize = 512;
		public const string ConfigFile = "config.xml", AppPackage = "app.zip";
		private readonly string _data, _url;
		private readonly MccLink _link;
		private int _damage;

		/// <summary>The app version offered (0.0: none).</summary>
		public VersionInfo AppVersion { get; private set; }

		public Downloads(string data, MccLink link, string address, int httpPort, string appVersion)
		{
			_data = data;
			_link = link;
			AppVersion = Version(appVersion);
			_url = string.Format("http://{0}:{1}/", address, httpPort);
			var http = new HttpListener();
			http.Prefixes.Add(_url);
			http.Start();
			new Thread(() => Serve(http)) { IsBackground = true }.Start();
		}

		/// <summary>The Version attribute of the config's root.</summary>
		public VersionInfo ConfigVersion
		{
			get { return Version(Config().DocumentElement.GetAttribute("Version")); }
		}

		private static VersionInfo Version(string text)
		{
			string[] parts = text.Split('.');
			return new VersionInfo(int.Parse(parts[0]), int.Parse(parts[1]));
		}

		private XmlDocument Config()
		{
			var doc = new XmlDocument();
			doc.Load(Path.Combine(_data, ConfigFile));
			return doc;
		}

		/// <summary>
		/// Operator's "update [X.Y]": offers the app package as version X.Y (when given) and tells the unit the versions
		/// offered now, as the login reply does.
		/// </summary>
		public void Offer(int channel, string version)
		{
			if (version != "")
				AppVersion = Version(version);
			VersionInfo config = ConfigVersion;
			Send(channel, new SendVersioNumbersSegment { WinCeMajor = AppVersion.Major, WinCeMinor = AppVersion.Minor,
				ShellConfigMajor = config.Major, ShellConfigMinor = config.Minor }, string.Format("versions: app {0}, config {1}", AppVersion, config));
		}

		/// <summary>Operator's "damage [N]": the next N segments sent have a byte changed after their checksum.</summary>
		public void Damage(string count)
		{
			_damage = count == "" ? 1 : int.Parse(count);
			Console.WriteLine("the next {0} download segment(s) go out damaged", _damage);
		}

		/// <summary>The file a download type asks for, its name and version; null for a type this stand-in has none of.</summary>
		private byte[] Package(DownloadTypes type, out string name, out VersionInfo version)
		{
			if (type == DownloadTypes.DriverConfig)
			{
				XmlDocument config = Config();
				name = config.DocumentElement.GetAttribute("Name");
				version = Version(config.DocumentElement.GetAttribute("Version"));
				return File.ReadAllBytes(Path.Combine(_data, ConfigFile));
			}
			name = AppPackage;
			version = AppVersion;
			if (type == DownloadTypes.TalonSCube2DI || type == DownloadTypes.TalonIII)
				return File.ReadAllBytes(Path.Combine(_data, AppPackage));
			return null;
		}

		private static int Count(byte[] file)
		{
			return (file.Length + SegmentSize - 1) / SegmentSize;
		}

		private static uint Sum(IEnumerable<byte> bytes)
		{
			uint sum = 0;
			foreach (byte b in bytes)
				sum += b;
			return sum;
		}

		/// <summary>Answers a download request (header, segment, verification); false for any other segment.</summary>
		public bool Answer(int channel, SegmentLayer seg)
		{
			DownloadTypes type;
			if (seg is RequestDownloadHeader)
				type = ((RequestDownloadHeader)seg).DownloadType;
			else if (seg is RequestDownloadSegment)
				type = ((RequestDownloadSegment)seg).DownloadType;
			else if (seg is RequestDownloadVerify)
				type = ((RequestDownloadVerify)seg).DownloadType;
			else
				return false;
			string name;
			VersionInfo version;
			byte[] file = Package(type, out name, out version);
			if (file == null)
				Console.WriteLine("no download of type {0} here", type);
			else if (seg is RequestDownloadHeader)
				Send(channel, new SendDownloadHeader { DownloadType = type, Name = name, Major = version.Major, Minor = version.Minor, SegmentCount = Count(file),
					Checksum = Sum(file), DownloadUrl = type == DownloadTypes.DriverConfig ? "" : _url + AppPackage },
					string.Format("download header {0} \"{1}\" {2}: {3} segments, {4} bytes", type, name, version, Count(file), file.Length));
			else if (seg is RequestDownloadSegment)
			{
				int number = ((RequestDownloadSegment)seg).SegmentNumber;
				var reply = new SendDownloadSegment { DownloadType = type, Name = name, Major = version.Major, Minor = version.Minor, SegmentCount = Count(file),
					SegmentNumber = number, SegmentData = file.Skip(number * SegmentSize).Take(SegmentSize).ToArray() };
				string text = string.Format("download segment {0} of {1} ({2} bytes)", number, reply.SegmentCount, reply.SegmentData.Length);
				if (_damage > 0)
				{
					_damage--;
					reply.GetBytes();
					var damaged = new SegmentLayer(reply) { Data = (byte[])reply.Data.Clone() };
					damaged.Data[damaged.Data.Length - 5] ^= 0xFF;
					Send(channel, damaged, text + ", damaged");
				}
				else
					Send(channel, reply, text);
			}
			else
				Send(channel, new SendDownloadVerification { DownloadType = type, Name = name, Major = version.Major, Minor = version.Minor,
					SegmentCount = Count(file), Checksum = Sum(file), TotalBytes = (uint)file.Length },
					string.Format("download verification: {0} segments, {1} bytes, checksum {2}", Count(file), file.Length, Sum(file)));
			return true;
		}

		private void Send(int channel, SegmentLayer seg, string text)
		{
			Console.WriteLine("> {0}", text);
			_link.Send(channel, new List<SegmentLayer> { seg });
		}

		/// <summary>Serves the app package at its URL.</summary>
		private void Serve(HttpListener http)
		{
			while (true)
			{
				HttpListenerContext context = http.GetContext();
				string path = Path.Combine(_data, AppPackage);
				bool found = context.Request.Url.AbsolutePath == "/" + AppPackage && File.Exists(path);
				Console.WriteLine("< http {0} {1}: {2}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, found ? "sent" : "not found");
				if (found)
				{
					byte[] bytes = File.ReadAllBytes(path);
					context.Response.ContentLength64 = bytes.Length;
					context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				}
				else
					context.Response.StatusCode = 404;
				context.Response.Close();
			}
		}
	}
}
