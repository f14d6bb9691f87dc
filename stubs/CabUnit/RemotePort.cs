// Stand-in for the in-cab units (see Program.cs): the unit end of a serial port served over TCP (settings port and
// data port), written from the app's RemoteCOMPortSerialIOFactory; the scanner, printer and NEC unit sit behind one.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MelbeMex.Stubs.CabUnit
{
	/// <summary>
	/// The unit end of a serial port served over TCP, as the app's RemoteCOMPortSerialIOFactory reaches it: the
	/// settings port (data port + 1) takes "BAUD raw -echo\n\r", sets the port and answers stty-style
	/// ("speed BAUD baud; raw; -echo"), then closes; the data port carries the bytes. Rates a serial port lacks are
	/// refused the way stty refuses them.
	/// </summary>
	public class RemotePort
	{
		private static readonly int[] Rates = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
		private readonly string _name;
		private readonly TcpListener _settings, _data;

		public event Action<TcpClient> Connected;

		public int Baud { get; private set; }

		public RemotePort(string name, IPAddress address, int port)
		{
			_name = name;
			_data = new TcpListener(address, port);
			_settings = new TcpListener(address, port + 1);
			_data.Start();
			_settings.Start();
			Start(SettingsLoop);
			Start(DataLoop);
		}

		public static void Start(ThreadStart loop)
		{
			new Thread(loop) { IsBackground = true }.Start();
		}

		private void SettingsLoop()
		{
			while (true)
			{
				using (TcpClient client = _settings.AcceptTcpClient())
				{
					try
					{
						NetworkStream stream = client.GetStream();
						stream.ReadTimeout = 3000;
						List<byte> request = new List<byte>();
						int b;
						while (!request.Contains((byte)'\r') && (b = stream.ReadByte()) >= 0)
							request.Add((byte)b);
						string reply = Configure(Encoding.ASCII.GetString(request.ToArray()));
						byte[] bytes = Encoding.ASCII.GetBytes(reply);
						stream.Write(bytes, 0, bytes.Length);
						Program.Log("{0} settings: {1} -> {2}", _name, Encoding.ASCII.GetString(request.ToArray()).Trim(), reply.Trim());
					}
					catch (Exception ex)
					{
						Program.Log("{0} settings: {1}", _name, ex.Message);
					}
				}
			}
		}

		private string Configure(string request)
		{
			string[] words = request.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			int baud;
			if (words.Length == 0 || !int.TryParse(words[0], out baud) || Array.IndexOf(Rates, baud) < 0)
				return String.Format("stty: invalid argument '{0}'\n", words.Length == 0 ? "" : words[0]);
			Baud = baud;
			words[0] = "speed " + baud + " baud";
			return String.Join("; ", words) + "\n";
		}

		private void DataLoop()
		{
			while (true)
			{
				TcpClient client = _data.AcceptTcpClient();
				client.NoDelay = true;
				Program.Log("{0}: connected from {1} at {2} baud", _name, client.Client.RemoteEndPoint, Baud);
				Action<TcpClient> connected = Connected;
				if (connected != null)
					connected(client);
			}
		}
	}
}
