/*
 * Builds and parses framed byte messages. A frame is a start byte, a type byte, a two-byte
 * high-then-low payload length, the payload and an end byte, while the ack type travels as one
 * bare byte. Encode turns PacketType and Payload into such a frame, and Decode fills the same
 * fields back from one. This lets one instance serve either direction, and it is how the parser
 * turns its collected bytes into a packet.
 */
using System;
namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16
{
	public class IDPGeneralPacket
	{
		public const byte IDP_ACK = 172;
		public const byte IDP_SOF = 1;
		public const byte IDP_EOF = 4;
		public const byte IDP_PACKETTYPE_GPRS_REQUEST = 65;
		public const byte IDP_GPS_REQUEST_RMC_IMMEDIATE = 2;
		public const byte IDP_PACKETTYPE_MDT_STATE = 115;
		public const byte IDP_PACKETTYPE_STATUS = 83;
		public const byte IDP_PACKETTYPE_DATA = 68;
		public const byte IDP_PACKETTYPE_G = 71;
		public const byte IDP_PACKETTYPE_E = 69;
		public const byte IDP_PACKETTYPE_ENGINE_DATA = 101;
		public const byte IDP_PACKETTYPE_P = 80;
		public const byte IDP_PACKETTYPE_TRANSMIT = 84;
		public const byte IDP_PACKETTYPE_U = 85;
		public const byte IDP_PACKETTYPE_A = 65;
		public const byte IDP_PACKETTYPE_D = 68;
		public const byte IDP_PACKETTYPE_VOICE = 86;
		public const byte IDP_PACKETTYPE_MDT_STATUS_REPORT = 114;
		public const byte IDP_PACKETTYPE_STATUS_REPORT = 78;
		public const byte IDP_TYPE_MDTSERVER_ADRESS = 105;
		public const byte IDP_TYPE_MCC_ADDRESS_CHANNELS = 99;
		public const byte IDP_TYPE_KEEP_ALIVE_UPDATE = 89;
		public const byte IDP_TYPE_DISTANCE_UPDATE = 76;
		public const byte IDP_TYPE_FLEET_UNITID = 85;
		public const byte IDP_TYPE_POWER_OFF_RTS = 111;
		public const byte IDP_TYPE_FORWARD_GPS_STRING = 103;
		public const byte IDP_TYPE_LISTENER_ADRESS = 97;
		public const byte IDP_TYPE_REVISION = 82;
		public const byte IDP_TYPE_TRACKING_UPDATE = 117;
		public const byte IDP_TYPE_TRAILER_LIST = 116;
		public const byte IDP_TYPE_TRAILER_HITCH = 104;
		public const byte IDP_TYPE_TRAILER_DEHITCH = 100;
		public const byte IDP_TYPE_MASS_DECLARATION = 109;
		public const byte IDP_TYPE_ARRIVE_DEPART = 119;
		public const byte IDP_TYPE_SAT_STATUS_PACKET = 106;
		public const byte IDP_TYPE_SAT_DATA_MO_RESULT = 107;
		public const byte IDP_TYPE_SAT_DATA_PACKET_MO = 75;
		public const byte IDP_TYPE_SAT_DATA_PACKET_MT = 74;
		public const byte IDP_PACKETTYPE_DOWNLOAD_PROGRAM = 136;
		public const byte IDP_PACKETTYPE_DOWNLOAD_VERIFY = 135;
		public const byte IDP_PACKETTYPE_DOWNLOAD_ACK = 138;
		public const byte IDP_PACKETTYPE_DOWNLOAD_NACK = 139;
		public const byte IDP_PACKETTYPE_MCC_LOGIN = 108;
		public const byte IDP_PACKETTYPE_MCC_LOGIN_FROM_M16 = 110;
		public const byte IDP_TYPE_POWER_OFF = 112;
		public const byte IDP_TYPE_FIRMWARE_UPDATE = 90;
		public const byte IDP_TYPE_OVERSPEEDZONE_ALERT = 79;
		public const int MAX_LENGTH_PAYLOAD = ((int)1300);
		public const byte REVISION_FW_VERSION = ((byte)1);
		private byte _packetType;
		private byte[] _payload;
		/// <summary>
		/// Holds the array last passed to Decode, whatever the outcome; it is the caller's array
		/// itself, not a copy.
		/// </summary>
		private byte[] _rawData;
		public const byte DRIVER_POINTS_MDT_RULES = ((byte)154);
		public const byte DRIVER_POINTS_RULES_VERSION = ((byte)155);
		public const byte DRIVER_POINTS_RULE_BROKEN = ((byte)156);
		public const byte DRIVER_POINTS_REQUEST_SPEED_LIMIT = ((byte)157);
		public const byte DRIVER_POINTS_SPEED_LIMIT_CHANGED = ((byte)158);
		public const byte DRIVER_POINTS_SERVER_RULE_BROKEN = ((byte)159);
		public const byte DRIVER_POINTS_SERVER_RULE_BROKEN_DRIVE_OUTPUT = ((byte)160);
		public const byte FATIGUE = ((byte)(70));
		public const byte WATCHLIST = ((byte)(226));
		public const byte RETRO_BREAK = ((byte)(98));
		public const byte RETRO_BREAK_ACK = ((byte)(64));
        public const byte SET_OUTPUT_FOR_5_SECONDS = (byte)161;
        public const byte TRACKING_FLAGS = (byte)162;
        public const byte RECALIBRATE = (byte)163;

		public byte PacketType
		{
			get
			{
				return _packetType;
			}
			set
			{
				this._packetType = value;
			}
		}
		
		public byte[] Payload
		{
			get
			{
				return _payload;
			}
			set
			{
				this._payload = value;
			}
		}
		
		/// <summary>
		/// Counts a null payload as zero bytes, the same way Encode writes a null payload as length
		/// 0.
		/// </summary>
		public int PayloadLength
		{
			get
			{
				if (_payload != null)
				{
					return _payload.Length;
				}
				return 0;
			}
		}
		
		public byte[] RawData
		{
			get
			{
				return _rawData;
			}
		}

		/// <summary>
		/// Starts with type 0 and no payload; the parser creates packets this way and then lets
		/// Decode fill them.
		/// </summary>
		public IDPGeneralPacket() : this((byte)0, null)
		{
		}
		
		public IDPGeneralPacket(byte packetType) : this(packetType, null)
		{
		}
		
		public IDPGeneralPacket(byte packetType, byte[] payload)
		{
			_packetType = packetType;
			_payload = payload;
		}
		
		public byte[] Encode()
		{
            byte[] packet = null;
			
			// An ack is sent as one byte with no markers or length, and any payload is ignored.
			if (_packetType == IDP_ACK)
			{
				packet = new byte[] { IDP_ACK };
			}
			else
			{
				int payloadLength = ((_payload == null)?0:_payload.Length);
				// Five fixed bytes (start, type, two length bytes, end) plus the payload; a
				// 300-byte payload gives a 305-byte frame.
				packet = new byte[5 + payloadLength];

				int index = 0;
				packet[index++] = IDP_SOF;
				packet[index++] = _packetType;
				// High byte, then low byte: a 300-byte payload is written as 1 and 44, so the
				// field spans 0 to 65535.
				packet[index++] = (byte)(payloadLength / 256);
				packet[index++] = (byte)(payloadLength % 256);
				
				if (payloadLength > 0)
				{
					Array.Copy(_payload, 0, packet, index, payloadLength);
					index += payloadLength;
				}
				
				// After the header and payload, index points at the final slot, which receives the
				// end marker.
				packet[index] = IDP_EOF;
			}
			return packet;
		}
		
		/// <summary>
		/// Returns null on success or an error message otherwise, and overwrites this instance's
		/// fields as it goes, so a failed call can still leave a new type in place.
		/// </summary>
		public string Decode(byte[] data)
		{
			_rawData = data;
			string errorMessage = null;
			
			if (data == null || data.Length == 0)
			{
				errorMessage = "No data specified";
			}
			else
			{
				// Byte 0 is skipped; any value other than the ack value is taken as the start
				// marker without comparing it to IDP_SOF.
				int index = 1;
				// A leading ack byte makes the whole input an ack, and any bytes after it are
				// ignored.
				if (data[0] == IDP_ACK)
				{
					_packetType = IDP_ACK;
					_payload = null;
				}
				else
				{
					_packetType = data[index++];
					// index is 2 here, so this requires at least 5 bytes: start, type, two length
					// bytes and end.
					if (data.Length < index + 3)
					{
						errorMessage = "Insufficient data to decode payload length";
					}
					else
					{
						// Reads the length in the same high-then-low order Encode writes it: bytes
						// 1 and 44 give 300.
						int payloadLength = ((int)data[index]) * 256 + (int)data[index + 1];
						index += 2;
						// Needs the payload plus one end byte after the header; any bytes past the
						// end byte are ignored.
						if (data.Length < (index + payloadLength + 1))
						{
							errorMessage = "Insufficient data to decode payload correctly";
						}
						else
						{
							if (payloadLength > 0)
							{
								_payload = new byte[payloadLength];
								Array.Copy(data, index, _payload, 0, payloadLength);
								index += payloadLength;
							}
							else
							{
								// A zero length leaves no payload array, so PayloadLength reports
								// 0 and Encode writes the same empty frame again.
								_payload = null;
							}
							
							// index now sits just past the payload; a wrong byte here fails the
							// decode but keeps the type and payload already read.
							if (data[index] != IDP_EOF)
							{
								errorMessage = "EOF Marker was not found in frame data";
							}
						}
					}
				}
			}
			
			return errorMessage;
		}
	}
}
