using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MelbeMex.Sys.IO.Network;
using MelbeMex.Sys.IO.Serial;
using Xunit;

namespace MelbeMex.Tests.Sys
{
	public class NetworkTests
	{
		[Fact]
		public void UdpMonitorDeliversDatagramsAndGoesOnAfterAHandlerError()
		{
			UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			int port = ((IPEndPoint)client.Client.LocalEndPoint).Port;
			BlockingCollection<ReceiveArgs> received = new BlockingCollection<ReceiveArgs>();
			ErrorArgs error = null;
			using (UdpMonitor monitor = new UdpMonitor(client))
			using (UdpClient sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				// The first datagram makes the handler throw, and the monitor must report it
				// through Error and still deliver the second.
				monitor.Received += (s, e) => { if (e.Data[0] == 0) throw new InvalidOperationException("bad"); received.Add(e); };
				monitor.Error += (s, e) => error = e;
				monitor.Start();

				sender.Send(new byte[] { 0 }, 1, new IPEndPoint(IPAddress.Loopback, port));
				sender.Send(new byte[] { 5, 6 }, 2, new IPEndPoint(IPAddress.Loopback, port));

				ReceiveArgs args;
				Assert.True(received.TryTake(out args, 3000));
				Assert.Equal(new byte[] { 5, 6 }, args.Data);
				Assert.Equal(((IPEndPoint)sender.Client.LocalEndPoint).Port, args.EndPoint.Port);
				Assert.IsType<InvalidOperationException>(error.Cause);
			}
			// Binding the same port again succeeds only if disposing the monitor released the
			// socket.
			new UdpClient(new IPEndPoint(IPAddress.Loopback, port)).Close();
		}

		[Fact]
		public void TcpSerialLinkReportsThePeerClosing()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			ManualResetEvent failed = new ManualResetEvent(false);
			byte[] got = null;
			// With no constructor arguments and an empty section, Create has no endpoint and
			// throws.
			Assert.Throws<ArgumentException>(() => new TcpSerialIOFactory().Create(MelbeMex.Sys.Config.ConfigurationSection.EmptyConfigurationSection, null));
			ISerialIO io = new TcpSerialIOFactory("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, (link, ex) => failed.Set()).Create(null, null);
			io.RxHandler = (s, data) => got = data;
			using (TcpClient peer = listener.AcceptTcpClient())
			{
				peer.GetStream().Write(new byte[] { 1, 2 }, 0, 2);
				// The pause lets the bytes be delivered before leaving the using block closes the
				// peer, and that close is what the failure callback must report.
				Thread.Sleep(200);
			}
			listener.Stop();

			Assert.True(failed.WaitOne(3000));
			Assert.Equal(new byte[] { 1, 2 }, got);
			io.Dispose();
		}
	}
}
