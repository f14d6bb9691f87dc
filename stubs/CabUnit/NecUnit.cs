using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MelbeMex.Services.Phone.NecPhone;
using MelbeMex.Sys.IO.Nec;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol;

namespace MelbeMex.Stubs.CabUnit
{
	/// <summary>
	/// The NEC unit on its serial link (NECComs frames over a RemotePort). It answers the version/serial request
	/// (0x60) and the operating status request (0x61) from unit.xml, and the phone's requests (status with the GPRS
	/// and call state, IMEI, network name, volume, SMS sending reports). Its phone takes calls and SMS from the
	/// operator (an SMS stays on the SIM, reported on each check, until the app deletes all) and prints the calls, keys
	/// and SMS the app makes. The app reads the version/serial reply under three message types (InterfaceCommsService:
	/// PeripheralResponse, LogisticsService: SpecialCommand, StatusModel: type 11), so the reply goes out under each.
	/// </summary>
	public class NecUnit
	{
		private enum Call { None, Incoming, Outgoing, Active }

		private readonly UnitData _unit;
		private readonly object _phoneLock = new object();
		private readonly List<CE_SMS_MESSAGE> _sim = new List<CE_SMS_MESSAGE>();
		private NECComs _comms;
		private Call _call;
		private string _number = "";

		public NecUnit(UnitData unit, IPAddress address, int port)
		{
			_unit = unit;
			new RemotePort("nec", address, port).Connected += Connected;
		}

		private void Connected(TcpClient client)
		{
			// NECComs is started on a relay before the socket is read, so no byte comes in before it listens.
			Relay relay = new Relay();
			NECComs comms = new NECComs(relay, new EventFactory());
			comms.PacketReceived += Received;
			comms.Start();
			relay.Io = new TcpSerialIO(client, (io, ex) =>
			{
				Program.Log("nec: link closed ({0})", ex.Message);
				Interlocked.CompareExchange(ref _comms, null, comms);
				comms.Dispose();
			})
				{ RxHandler = (io, data) => relay.RxHandler?.Invoke(relay, data), ErrorHandler = (io, ex) => relay.ErrorHandler?.Invoke(relay, ex) };
			NECComs old = _comms;
			_comms = comms;
			if (old != null)
				old.Dispose();
		}

		private class Relay : ISerialIO
		{
			public TcpSerialIO Io;
			public SerialIORxHandler RxHandler { get; set; }
			public SerialIOErrorHandler ErrorHandler { get; set; }
			public void TxBytes(byte[] data) { Io.TxBytes(data); }
			public void Dispose() { Io.Dispose(); }
		}

		/// <summary>
		/// Tells the app the phone's state now (after "gprs on|off": out of coverage, a call is lost).
		/// </summary>
		public void SendPhoneStatus()
		{
			if (!_unit.GprsActive)
				lock (_phoneLock)
					_call = Call.None;
			Send(MessageType.Event, PhoneStatus());
		}

		/// <summary>
		/// A call comes in from number: the phone rings until the app picks up or the caller hangs up.
		/// </summary>
		public void IncomingCall(string number)
		{
			if (number.Length == 0 || number.Length > 20)
				Program.Log("nec: a caller's number has 1 to 20 characters");
			else if (!_unit.GprsActive || _call != Call.None)
				Program.Log("nec: the phone {0}", _unit.GprsActive ? "is on a call" : "has no network");
			else
			{
				lock (_phoneLock)
				{
					_call = Call.Incoming;
					_number = number;
				}
				SendPhoneStatus();
			}
		}

		/// <summary>
		/// The other party answers the app's call ("answer") or ends the call ("hangup").
		/// </summary>
		public void OtherParty(bool answers)
		{
			if (answers ? _call != Call.Outgoing : _call == Call.None)
			{
				Program.Log("nec: no call {0}", answers ? "ringing out" : "to end");
				return;
			}
			lock (_phoneLock)
				_call = answers ? Call.Active : Call.None;
			SendPhoneStatus();
		}

		/// <summary>
		/// An SMS arrives on the SIM: the phone tells the app, which asks for the SIM's messages.
		/// </summary>
		public void IncomingSms(string number, string text)
		{
			DateTime now = DateTime.Now;
			CE_SMS_MESSAGE sms = new CE_SMS_MESSAGE { MessageDateTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second) };
			try
			{
				sms.PhoneNumber = number;
				sms.Message = text;
			}
			catch (Exception ex)
			{
				Program.Log("nec: {0}", ex.Message);
				return;
			}
			lock (_phoneLock)
				_sim.Add(sms);
			CE_VOICE_COMMAND notice = PhoneStatus();
			notice.SubCommand = VoiceSubCommand.RequestSMS;
			Send(MessageType.Event, notice);
		}

		private void Send(MessageType type, BasePacket packet)
		{
			NECComs comms = _comms;
			if (comms == null)
			{
				Program.Log("nec: no app connected");
				return;
			}
			Program.Log("nec -> {0} {1}", type, packet);
			comms.SendPacket(new NECPacket(type, packet.ToByte()), 3);
		}

		private void Received(NECPacket packet, ref bool handled)
		{
			byte[] p = packet.Payload;
			Program.Log("nec <- {0} {1}", packet.MessageType, BitConverter.ToString(p));
			if (p.Length == 0)
				return;
			if (packet.MessageType == MessageType.Comms && p[0] == (byte)NECPrivateMessageType.NEC_VERSION_SERIAL_NUMBERS)
			{
				CE_VersionSerialNumber reply = new CE_VersionSerialNumber
				{
					SerialNumber = _unit.SerialNumber, ProtocolVersion = _unit.ProtocolVersion,
					NecVersionMajor = _unit.NecVersion[0], NecVersionMinor = _unit.NecVersion[1],
					CpldVersionMajor = _unit.CpldVersion[0], CpldVersionMinor = _unit.CpldVersion[1],
					HardwareVersionMajor = _unit.HardwareVersion[0], HardwareVersionMinor = _unit.HardwareVersion[1],
					ModemVersionMajor = _unit.ModemVersion[0], ModemVersionMinor = _unit.ModemVersion[1],
				};
				Send(MessageType.PeripheralResponse, reply);
				Send(MessageType.SpecialCommand, reply);
				Send(MessageType.OtherMessage_NonCDMAInitiated_16, reply);
			}
			else if (packet.MessageType == MessageType.Comms && p[0] == (byte)NECPrivateMessageType.NEC_OPERATING_STATUS)
			{
				Send(MessageType.OtherMessage_NonCDMAInitiated_16, new CE_OpertionalStatus
				{
					IgnitionState = _unit.IgnitionOn ? 3 : 1, MotionState = _unit.Moving ? 1 : 0, Battery = _unit.Battery,
					GpsAntenna = _unit.GpsAntenna, SimCard = (SimCardStatus)Enum.Parse(typeof(SimCardStatus), _unit.SimCard),
				});
			}
			else if (packet.MessageType == MessageType.Direct)
				Phone(p);
		}

		private void Phone(byte[] p)
		{
			switch ((NECPhoneMessageType)p[0])
			{
				case NECPhoneMessageType.NEC_VOICE_COMMAND:
					NEC_VOICE_COMMAND command = new NEC_VOICE_COMMAND();
					command.Parse(p);
					if (command.SubCommand == VoiceSubCommand.RequestNetworkName)
						Send(MessageType.Event, new CE_MOBILE_NETWORK_NAME { NetworkName = _unit.Network });
					else if (command.SubCommand == VoiceSubCommand.DTMF)
						Program.Log("nec: DTMF {0} on the call with {1}", command.DtmfValue, _number);
					else if (command.SubCommand == VoiceSubCommand.RequestSMS)
						lock (_phoneLock)
							_sim.ForEach(sms => Send(MessageType.Event, sms));
					else if (command.SubCommand == VoiceSubCommand.RequestDeleteAllSMSMessages)
					{
						lock (_phoneLock)
							_sim.Clear();
						Program.Log("nec: the SIM's SMS deleted");
					}
					else if (command.SubCommand == VoiceSubCommand.PickedUpCall || command.SubCommand == VoiceSubCommand.EndCall)
					{
						bool answers = command.SubCommand == VoiceSubCommand.PickedUpCall;
						Program.Log("nec: the app {0} the call with {1}", answers ? "answers" : "ends", _number);
						lock (_phoneLock)
							if (!answers || _call == Call.Incoming)
								_call = answers ? Call.Active : Call.None;
						SendPhoneStatus();
					}
					else if (command.SubCommand == VoiceSubCommand.Status)
						SendPhoneStatus();
					break;
				case NECPhoneMessageType.NEC_GSM_VOICE_DIAL:
					NEC_GSM_VOICE_DIAL dial = new NEC_GSM_VOICE_DIAL();
					dial.Parse(p);
					Program.Log("nec: the app calls {0}", dial.PhoneNumber);
					lock (_phoneLock)
						if (_unit.GprsActive && _call == Call.None)
						{
							_call = Call.Outgoing;
							_number = dial.PhoneNumber;
						}
					SendPhoneStatus();
					break;
				case NECPhoneMessageType.NEC_REQUEST_IMEI:
					Send(MessageType.Event, new CE_RECEIVE_IMEI { ImeiNumber = _unit.Imei });
					break;
				case NECPhoneMessageType.NEC_SET_VOLUME:
					NEC_SET_VOLUME volume = new NEC_SET_VOLUME();
					volume.Parse(p);
					_unit.Volume = Math.Min(volume.Volume, CE_VOICE_COMMAND.MAX_VOLUME);
					SendPhoneStatus();
					break;
				case NECPhoneMessageType.NEC_SMS_MESSAGE:
					NEC_SMS_MESSAGE sms = new NEC_SMS_MESSAGE();
					sms.Parse(p);
					Program.Log("nec: SMS {0} to {1}: {2} ({3})", sms.Id, sms.PhoneNumber, sms.Message, _unit.GprsActive ? "sent" : "not sent, no network");
					Send(MessageType.Event, new CE_SMS_SENDING_REPORT { Id = sms.Id, Sent = _unit.GprsActive });
					break;
			}
		}

		private CE_VOICE_COMMAND PhoneStatus()
		{
			return new CE_VOICE_COMMAND
			{
				SubCommand = VoiceSubCommand.Status, GprsActive = _unit.GprsActive, SignalStrength = _unit.SignalStrength,
				Volume = _unit.Volume, SimCardNumber = _unit.SimCardNumber, SimCardSlot = 1,
				Incoming = _call == Call.Incoming, Outgoing = _call == Call.Outgoing, VoiceCallActive = _call == Call.Active,
				PhoneNumber = _call == Call.None ? "" : _number,
			};
		}
	}
}
