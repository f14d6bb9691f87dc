using System;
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
	/// state, IMEI, network name, volume, SMS sending reports). The app reads the version/serial reply under three
	/// message types (InterfaceCommsService: PeripheralResponse, LogisticsService: SpecialCommand, StatusModel:
	/// type 11), so the reply goes out under each.
	/// </summary>
	public class NecUnit
	{
		private readonly UnitData _unit;
		private NECComs _comms;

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
		/// Tells the app the phone's state now (after "gprs on|off").
		/// </summary>
		public void SendPhoneStatus()
		{
			Send(MessageType.Event, PhoneStatus());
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
					else if (command.SubCommand == VoiceSubCommand.Status || command.SubCommand == VoiceSubCommand.EndCall)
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
			};
		}
	}
}
