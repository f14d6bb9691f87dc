// Stand-in for the in-cab units (see Program.cs): the cab speaker on TCP, written from the app's Speaker4000, which
// sends it the sounds to play.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MelbeMex.Stubs.CabUnit
{
	/// <summary>
	/// The cab speaker on TCP: each connection brings one sound (a WAV file, or raw bytes up to a pause). It answers
	/// byte 1 when it has the sound and byte 3 once it has "played" it for the time the WAV header gives.
	/// </summary>
	public class Speaker
	{
		private readonly TcpListener _listener;

		public Speaker(IPAddress address, int port)
		{
			_listener = new TcpListener(address, port);
			_listener.Start();
			RemotePort.Start(() => { while (true) { TcpClient client = _listener.AcceptTcpClient(); RemotePort.Start(() => Play(client)); } });
		}

		private void Play(TcpClient client)
		{
			using (client)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					MemoryStream sound = new MemoryStream();
					byte[] buffer = new byte[8192];
					long expected = long.MaxValue;
					while (sound.Length < expected && client.Client.Poll(500000, SelectMode.SelectRead))
					{
						int count = stream.Read(buffer, 0, buffer.Length);
						if (count == 0)
							break;
						sound.Write(buffer, 0, count);
						byte[] head = sound.GetBuffer();
						if (sound.Length >= 8 && head[0] == 'R' && head[1] == 'I' && head[2] == 'F' && head[3] == 'F')
							expected = 8 + BitConverter.ToUInt32(head, 4);
					}
					byte[] wav = sound.ToArray();
					stream.WriteByte(1);
					// Bytes per second at offset 28 of a WAV header; the data follows a 44-byte header.
					double seconds = wav.Length > 44 && expected != long.MaxValue ? (wav.Length - 44) / (double)Math.Max(1u, BitConverter.ToUInt32(wav, 28)) : 0;
					Program.Log("speaker: playing {0} bytes for {1:0.0} s", wav.Length, seconds);
					Thread.Sleep(TimeSpan.FromSeconds(Math.Min(seconds, 15)));
					stream.WriteByte(3);
				}
				catch (Exception ex)
				{
					Program.Log("speaker: {0}", ex.Message);
				}
			}
		}
	}
}
