using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using MelbeMex.Services.Phone;
using MelbeMex.Services.Phone.NecPhone;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Nec;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Threading;
using Xunit;

namespace MelbeMex.Tests.Services
{
	[Collection("ServicesList")]
	public class PhoneTests
	{
		readonly List<byte[]> _atUnit = new List<byte[]>();

		/// <summary>
		/// Waits for the app's next packet that starts with these bytes and takes it.
		/// </summary>
		byte[] Take(params byte[] start)
		{
			byte[] found = null;
			Assert.True(SpinWait.SpinUntil(() =>
			{
				lock (_atUnit)
				{
					found = _atUnit.FirstOrDefault(p => p.Take(start.Length).SequenceEqual(start));
					return found != null && _atUnit.Remove(found);
				}
			}, 5000), "no packet " + BitConverter.ToString(start));
			return found;
		}

		static void Send(NECComs unit, PrivatePacket packet)
		{
			unit.SendPacket(new NECPacket(MessageType.Event, packet.ToByte()), 3);
		}

		static CE_VOICE_COMMAND Status(bool outgoing, bool active)
		{
			return new CE_VOICE_COMMAND { SubCommand = VoiceSubCommand.Status, GprsActive = true, SignalStrength = 3, Outgoing = outgoing, VoiceCallActive = active, SimCardNumber = "8944" };
		}

		[Fact]
		public void CallAndSmsGoThroughNecPhoneProviderOverTheNecLink()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(String.Format(
				"<section key='Services'><section key='NEC' ClassName='{0}' SerialIOFactoryType='{1}' EventFactoryType='{2}' RetryTimeout='500'>" +
				"<section key='NECComs' IPEndpoint='127.0.0.1:{3}'/></section>" +
				"<section key='Phone' ClassName='{4}'><section key='Providers'><section key='NecPhone' ClassName='{5}' DtmfWaitTime='10'/></section></section></section>",
				typeof(NecService).AssemblyQualifiedName, typeof(TcpSerialIOFactory).AssemblyQualifiedName, typeof(EventFactory).AssemblyQualifiedName,
				((IPEndPoint)listener.LocalEndpoint).Port, typeof(PhoneService).AssemblyQualifiedName, typeof(NecPhoneProvider).AssemblyQualifiedName));
			ServicesList list = new ServicesList();
			list.Initialise(new ConfigurationSection(doc.DocumentElement));
			ISerialIO unitSide = new TcpSerialIO(listener.AcceptTcpClient(), null);
			listener.Stop();
			NECComs unit = new NECComs(unitSide, new EventFactory()) { RetryTimeout = 500 };
			unit.PacketReceived += (NECPacket p, ref bool handled) => { lock (_atUnit) _atUnit.Add(p.Payload); };
			unit.Start();
			ServicesList.Push(list);
			try
			{
				list.Start();
			}
			finally
			{
				ServicesList.Pop();
			}
			IPhoneProvider phone = ((IPhoneService)list["Phone"]).Provider;
			List<PhoneStateEnum> states = new List<PhoneStateEnum>();
			phone.PhoneStateChanged += p => states.Add(p.PhoneState);
			try
			{
				Take((byte)NECPhoneMessageType.NEC_VOICE_COMMAND, (byte)VoiceSubCommand.Status);
				Send(unit, Status(false, false));
				Assert.True(SpinWait.SpinUntil(() => phone.GprsActive, 3000));

				// a call out: dial, ring, answer, a DTMF key, hang up
				phone.StartCall("0412345678");
				NEC_GSM_VOICE_DIAL dial = new NEC_GSM_VOICE_DIAL();
				dial.Parse(Take((byte)NECPhoneMessageType.NEC_GSM_VOICE_DIAL));
				Assert.Equal("0412345678", dial.PhoneNumber);
				Send(unit, Status(true, false));
				Send(unit, Status(false, true));
				Assert.True(SpinWait.SpinUntil(() => phone.PhoneState == PhoneStateEnum.Connected, 3000));
				phone.DtmfKeyPress('5');
				Assert.Equal(new byte[] { (byte)NECPhoneMessageType.NEC_VOICE_COMMAND, (byte)VoiceSubCommand.DTMF, (byte)'5' }, Take((byte)NECPhoneMessageType.NEC_VOICE_COMMAND, (byte)VoiceSubCommand.DTMF));
				phone.StopCall();
				Take((byte)NECPhoneMessageType.NEC_VOICE_COMMAND, (byte)VoiceSubCommand.EndCall);
				Assert.Equal(PhoneStateEnum.Connected, phone.PhoneState); // until the unit reports the call ended
				Send(unit, Status(false, false));
				Assert.True(SpinWait.SpinUntil(() => phone.PhoneState == PhoneStateEnum.Idle, 3000));
				Assert.Equal(new[] { PhoneStateEnum.Dialling, PhoneStateEnum.Ringing, PhoneStateEnum.Connected, PhoneStateEnum.Idle }, states.ToArray());

				// SMS out: one at a time, the next goes when the unit reports the first
				List<int> reports = new List<int>();
				phone.SmsSendingReport += (pass, id) => { if (pass) reports.Add(id); };
				Assert.Equal(1, phone.SendSmsMessage("0412", "on [my] way"));
				Assert.Equal(2, phone.SendSmsMessage("0413", "late"));
				NEC_SMS_MESSAGE sms = new NEC_SMS_MESSAGE();
				sms.Parse(Take((byte)NECPhoneMessageType.NEC_SMS_MESSAGE));
				Assert.Equal(new object[] { 1, "0412", "on  my  way" }, new object[] { sms.Id, sms.PhoneNumber, sms.Message });
				Thread.Sleep(300);
				lock (_atUnit) Assert.DoesNotContain(_atUnit, p => p[0] == (byte)NECPhoneMessageType.NEC_SMS_MESSAGE);
				Send(unit, new CE_SMS_SENDING_REPORT { Id = 1, Sent = true });
				sms.Parse(Take((byte)NECPhoneMessageType.NEC_SMS_MESSAGE));
				Assert.Equal(2, sms.Id);
				Assert.True(SpinWait.SpinUntil(() => reports.Count == 1, 3000));

				// SMS in
				string received = null;
				phone.NewSmsMessage += (number, message, time, combined) => received = number + ":" + message;
				Send(unit, new CE_SMS_MESSAGE { PhoneNumber = "0499", Message = "Gate 4", MessageDateTime = new DateTime(2024, 5, 6, 7, 8, 9) });
				Assert.True(SpinWait.SpinUntil(() => received != null, 3000));
				Assert.Equal("0499:Gate 4", received);
			}
			finally
			{
				list.Dispose();
				unit.Dispose();
				unitSide.Dispose();
			}
		}
	}
}
