using System;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using MelbeMex.Tests.App;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using Xunit;

namespace MelbeMex.Tests.Services
{
	/// <summary>An M16 link of its own (the session's database and reachability) to a unit played by the test.</summary>
	[Collection("ServicesList")]
	public class M16CommunicatorTests
	{
		public M16CommunicatorTests()
		{
			AppSession.Get();
		}

		static M16Communicator Open(UdpClient unit, int rxPort)
		{
			var config = new XmlDocument();
			config.LoadXml(string.Format("<M16 TxAddress=\"127.0.0.1\" TxPort=\"{0}\" RxPort=\"{1}\" />", ((IPEndPoint)unit.Client.LocalEndPoint).Port, rxPort));
			var m16 = new M16Communicator();
			m16.Configure(null, null, null, config.DocumentElement);
			m16.Run();
			return m16;
		}

		[Fact]
		public void DisposedLinkNoLongerAnswersTheUnit()
		{
			using (var unit = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8862)) { Client = { ReceiveTimeout = 2000 } })
			{
				Open(unit, 8863).Dispose();
				var from = new IPEndPoint(IPAddress.Any, 0);
				while (unit.Available > 0)
					unit.Receive(ref from);
				byte[] frame = new IDPGeneralPacket(IDPMessageTypes.CmdM16KeepAliveTime, BitConverter.GetBytes((short)60)).Encode();
				unit.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, 8863));
				Assert.Throws<SocketException>(() => unit.Receive(ref from));
			}
		}
	}
}
