// Stand-in for the in-cab units (see Program.cs): the bar code scanner on its serial port served over TCP, written
// from the app's BarCodeService, which reads it through RemoteCOMPortSerialIOFactory.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MelbeMex.Stubs.CabUnit
{
	/// <summary>
	/// The bar code scanner on its remote serial port: a scan is the code its operator types, sent to each
	/// connected app as the scanner sends it (the code's characters, then CR LF).
	/// </summary>
	public class BarCodeScanner
	{
		private readonly List<TcpClient> _clients = new List<TcpClient>();

		public BarCodeScanner(IPAddress address, int port)
		{
			new RemotePort("barcode", address, port).Connected += client => { lock (_clients) _clients.Add(client); };
		}

		public void Scan(string code)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(code + "\r\n");
			int sent = 0;
			lock (_clients)
			{
				foreach (TcpClient client in _clients.ToArray())
				{
					try
					{
						client.GetStream().Write(bytes, 0, bytes.Length);
						sent++;
					}
					catch (Exception ex)
					{
						Program.Log("barcode: {0} gone ({1})", client.Client.RemoteEndPoint, ex.Message);
						_clients.Remove(client);
						client.Close();
					}
				}
			}
			Program.Log("barcode -> {0} to {1} app connection(s)", code, sent);
		}
	}
}
