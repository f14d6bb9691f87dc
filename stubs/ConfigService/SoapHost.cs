// Shared by the stand-ins of the config and file web services: a SOAP 1.1 (document/literal, wrapped) endpoint on
// loopback. It takes a request for any host name, so the app's own service URL reaches it through an HTTP proxy
// setting (absolute request URI) or through the host's name resolution.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace MelbeMex.Stubs
{
	public class SoapHost
	{
		public const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
		private readonly string _ns;
		private readonly Dictionary<string, Action<XmlElement, XmlWriter>> _methods = new Dictionary<string, Action<XmlElement, XmlWriter>>();

		public SoapHost(string serviceNamespace)
		{
			_ns = serviceNamespace;
		}

		/// <summary>
		/// A method: the handler reads the request element and writes the content of the &lt;NameResult&gt; element.
		/// </summary>
		public void Add(string name, Action<XmlElement, XmlWriter> handler)
		{
			_methods[name] = handler;
		}

		public void Run(int port)
		{
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("listening on http://127.0.0.1:{0}/ for {1}", port, string.Join(", ", _methods.Keys));
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		private void Serve(TcpClient client)
		{
			using (client)
			using (NetworkStream stream = client.GetStream())
			{
				try
				{
					string requestLine = ReadLine(stream);
					var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
						headers[line.Substring(0, line.IndexOf(':')).Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();
					if (headers.ContainsKey("Expect"))
						Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
					string length;
					byte[] body = new byte[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
					for (int read = 0; read < body.Length; )
					{
						int n = stream.Read(body, read, body.Length - read);
						if (n == 0)
							throw new IOException("request body cut short");
						read += n;
					}
					int status;
					string reply = Answer(requestLine, body, out status);
					byte[] bytes = Encoding.UTF8.GetBytes(reply);
					Write(stream, string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: {2}\r\nConnection: close\r\n\r\n",
						status, status == 200 ? "OK" : "Internal Server Error", bytes.Length));
					stream.Write(bytes, 0, bytes.Length);
				}
				catch (Exception ex)
				{
					Console.WriteLine("connection dropped: {0}", ex.Message);
				}
			}
		}

		private string Answer(string requestLine, byte[] body, out int status)
		{
			string method = "?";
			try
			{
				var doc = new XmlDocument();
				doc.LoadXml(Encoding.UTF8.GetString(body));
				var ns = new XmlNamespaceManager(doc.NameTable);
				ns.AddNamespace("s", SoapNs);
				var request = (XmlElement)doc.SelectSingleNode("/s:Envelope/s:Body/*", ns);
				method = request.LocalName;
				Console.WriteLine("{0}\n< {1}", requestLine, request.OuterXml);
				Action<XmlElement, XmlWriter> handler;
				if (request.NamespaceURI != _ns || !_methods.TryGetValue(method, out handler))
					throw new Exception("unknown method " + request.NamespaceURI + ":" + method);
				var sb = new StringBuilder();
				using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
				{
					w.WriteStartElement("soap", "Envelope", SoapNs);
					w.WriteStartElement("Body", SoapNs);
					w.WriteStartElement(method + "Response", _ns);
					w.WriteStartElement(method + "Result", _ns);
					handler(request, w);
					w.WriteEndDocument();
				}
				Console.WriteLine("> {0}", sb);
				status = 200;
				return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + sb;
			}
			catch (Exception ex)
			{
				Console.WriteLine("> fault in {0}: {1}", method, ex.Message);
				status = 500;
				return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapNs + "\"><soap:Body><soap:Fault>"
					+ "<faultcode>soap:Server</faultcode><faultstring>" + System.Security.SecurityElement.Escape(ex.Message)
					+ "</faultstring><detail /></soap:Fault></soap:Body></soap:Envelope>";
			}
		}

		/// <summary>A service's command line, [--port PORT] [--data DIR] (by default the program's data folder); false when it doesn't parse.</summary>
		public static bool Options(string[] args, string program, ref int port, out string data)
		{
			string usage = string.Format("{0} [--port {1}] [--data DIR]", program, port);
			data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--port")
					port = int.Parse(args[i + 1]);
				else if (args[i] == "--data")
					data = args[i + 1];
			}
			if (args.Length % 2 == 0)
				return true;
			Console.Error.WriteLine(usage);
			return false;
		}

		/// <summary>The text of the request's child element with this name ("" when absent).</summary>
		public static string Arg(XmlElement e, string name)
		{
			foreach (XmlNode n in e.ChildNodes)
				if (n.LocalName == name)
					return n.InnerText;
			return "";
		}

		private static string ReadLine(Stream s)
		{
			var sb = new StringBuilder();
			for (int c = s.ReadByte(); c != '\n'; c = s.ReadByte())
			{
				if (c < 0)
					throw new IOException("connection closed");
				if (c != '\r')
					sb.Append((char)c);
			}
			return sb.ToString();
		}

		private static void Write(Stream s, string text)
		{
			byte[] b = Encoding.ASCII.GetBytes(text);
			s.Write(b, 0, b.Length);
		}
	}
}
