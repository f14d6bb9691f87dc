// Stand-in for the in-cab units (see Program.cs): the printer on its serial port served over TCP, written from the
// app's PrinterService, which writes to it through RemoteCOMPortSerialIOFactory.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace MelbeMex.Stubs.CabUnit
{
	/// <summary>
	/// The printer on its remote serial port: the bytes of one print (up to a second's pause or the end of the
	/// connection) are written as they came to the next free FOLDER/N.txt.
	/// </summary>
	public class Printer
	{
		private readonly string _folder;

		public Printer(IPAddress address, int port, string folder)
		{
			_folder = folder;
			new RemotePort("printer", address, port).Connected += client => RemotePort.Start(() => Read(client));
		}

		private void Read(TcpClient client)
		{
			using (client)
			{
				NetworkStream stream = client.GetStream();
				MemoryStream print = new MemoryStream();
				byte[] buffer = new byte[4096];
				while (true)
				{
					// A second with nothing to read ends the print; the connection stays for the next one.
					if (print.Length > 0 && !client.Client.Poll(1000000, SelectMode.SelectRead))
					{
						Save(print.ToArray());
						print.SetLength(0);
						continue;
					}
					int count;
					try
					{
						count = stream.Read(buffer, 0, buffer.Length);
					}
					catch (IOException)
					{
						count = 0;
					}
					if (count == 0)
					{
						if (print.Length > 0)
							Save(print.ToArray());
						return;
					}
					print.Write(buffer, 0, count);
				}
			}
		}

		private void Save(byte[] data)
		{
			lock (this)
			{
				Directory.CreateDirectory(_folder);
				int n = Directory.GetFiles(_folder, "*.txt").Select(f => Path.GetFileNameWithoutExtension(f))
					.Select(name => { int i; return int.TryParse(name, out i) ? i : 0; }).DefaultIfEmpty(0).Max() + 1;
				string file = Path.Combine(_folder, n + ".txt");
				File.WriteAllBytes(file, data);
				Program.Log("printer: {0} bytes printed to {1}", data.Length, file);
			}
		}
	}
}
