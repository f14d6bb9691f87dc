using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using MelbeMex.Sys.IO;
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
		public void ServerRuleBreakKeepsItsTimeWhenHourMinuteOrSecondIsZero()
		{
			var times = new List<DateTime>();
			using (var unit = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8872)))
			{
				M16Communicator m16 = Open(unit, 8873);
				m16.OnDriverPointsServerRuleBroken += (ruleId, points, time, ruleType, output1, output2) => { lock (times) times.Add(time); };
				try
				{
					int unique = 0;
					foreach (var utc in new[] { new DateTime(2026, 3, 9, 0, 0, 0), new DateTime(2026, 3, 9, 14, 5, 0) })
					{
						var w = new ByteStreamWriter();
						w.WriteByte(0);
						w.Write4ByteInteger(4);
						w.WriteByte(1);
						w.Write2ByteInteger(0);
						w.Write2ByteInteger(0);
						w.Write4ByteInteger(++unique);
						foreach (int v in new[] { utc.Day, utc.Month, utc.Year - 2000, utc.Hour, utc.Minute, utc.Second })
							w.WriteByte((byte)v);
						w.WriteByteArray(Encoding.ASCII.GetBytes("Speeding"));
						w.WriteByte(18);
						byte[] frame = new IDPGeneralPacket(IDPMessageTypes.CmdM16MdtServerDriverPointsEvent, w.ToByteArray()).Encode();
						unit.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, 8873));
						Assert.True(SpinWait.SpinUntil(() => { lock (times) return times.Count == unique; }, 3000), "no rule break reported");
						Assert.Equal(DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime(), times[unique - 1]);
					}
				}
				finally
				{
					m16.Dispose();
				}
			}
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
