namespace MelbeMex.Transport.GenericProtocol.OldProtocol
{
	using System;

	using log4net;


	/// <summary>
	/// The MCC Packet protocol.
	/// </summary>
	public sealed class MCCPacket : IMccPacket
	{
		/// <summary>
		/// The max length of data that we can transmit.
		/// </summary>
		public static readonly int MaxPayloadLength = 1400;

		/// <summary>
		/// The header is 10 bytes: SOH, type, unit id high and low, sequence, payload length high
		/// and low, packet number, packet total and spare.
		/// </summary>
		private static readonly int HeaderLength = 10;
		/// <summary>
		/// The trailer is 3 bytes: checksum high byte, checksum low byte, then EOT.
		/// </summary>
		private static readonly int TrailerLength = 3;
		/// <summary>
		/// An ACK/NAK is only the first five header bytes: SOH, type, unit id (2 bytes) and
		/// sequence.
		/// </summary>
		private static readonly int AckNakLength = 5; // never includes payload or trailer

		/// <summary>
		/// This is 13 bytes, so MaxTotalLength is 1400 + 13 = 1413.
		/// </summary>
		private static readonly int OverheadLength = HeaderLength + TrailerLength;

		/// <summary>
		/// The max length of data in a packet that we can transmit.
		/// </summary>
		public static readonly int MaxTotalLength = MaxPayloadLength + OverheadLength;

		/// <summary>
		/// The SOH (Start of Header)
		/// </summary>
		public const byte SOH = 0x01;     // Start of Header Character
		private const byte EOT = 0x04;     // End of Transmission
		/// <summary>
		/// The ACK (Acknowledge)
		/// </summary>
		public const byte ACK = 0xAC;
		/// <summary>
		/// The NAK (Not Acknowledge)
		/// </summary>
		public const byte NAK = 0xFF;

		/// <summary>
		/// Contains packet type of data
		/// </summary>
		public const byte DATA_PKT_TYPE = 0x44;
		/// <summary>
		/// The type of packet to Sign off the stream (close the stream or tcp connection).
		/// </summary>
		public const byte SIGN_OFF_TYPE = 0x58;
		/// <summary>
		/// The KeepAlive sequence to indicate that a connection is up and running.
		/// </summary>
		public const byte KEEPALIVE_TYPE = 0x4b;

		/// <summary>
		/// IsInvalid reads this, so every constructor must set it. An empty string marks a usable
		/// packet.
		/// </summary>
		private string sFailureReason;

		/// <summary>
		/// The message type
		/// </summary>
		public byte cMessageType;

		/// <summary>
		/// This is null when there is no payload. Decode and Parse also store null for a zero
		/// length, not an empty array.
		/// </summary>
		private byte[] aPayload;
		private int iPayloadLength;

		/// <summary>
		/// The unit id.
		/// </summary>
		public uint iUnitId;
		/// <summary>
		/// The packet number.
		/// </summary>
		public int iPacketNumber;
		/// <summary>
		/// The packet total.
		/// </summary>
		public int iPacketTotal;
		/// <summary>
		/// The packet sequence number.
		/// </summary>
		public int iSequenceNumber;
		/// <summary>
		/// The spare
		/// </summary>
		public byte cSpare;

		/// <summary>
		/// the data for checksum
		/// </summary>
		public byte[] bRaw;
		/// <summary>
		/// Gets or sets the CRC bytes.
		/// </summary>
		/// <value>
		/// The CRC bytes.
		/// </value>
		public byte[] CRCBytes
		{
			get
			{
				return bRaw;
			}
			set
			{
				// The last three bytes (checksum and EOT) are dropped, so bRaw holds only the
				// header plus payload that the checksum covers. Input of three bytes or fewer
				// leaves bRaw unchanged.
				if (value.Length > 3)
				{
					int iLen = value.Length - 3;

					bRaw = new byte[iLen];
					for (int i = 0; i < iLen; i++)
					{
						bRaw[i] = value[i];
					}
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether is invalid.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is invalid; otherwise, <c>false</c>.
		/// </value>
		public bool IsInvalid
		{
			// This is only false for packets built by the public constructors or a successful
			// Parse. A failure packet from Parse carries the reason here.
			get { return sFailureReason.Length > 0; }
		}

		private static bool bCheckCRC = true;
		private static bool bCheckedCRCSetting = false;
		/// <summary>
		/// Gets a value indicating whether [check CRC].
		/// </summary>
		/// <value>
		///   <c>true</c> if [check CRC]; otherwise, <c>false</c>.
		/// </value>
		public static bool CheckCRC
		{
			get
			{
				try
				{
					// The setting is resolved once and then cached in bCheckedCRCSetting. As it
					// stands it always ends up true.
					if (!bCheckedCRCSetting)
					{
						bCheckCRC = true; // default

						bCheckedCRCSetting = true;
					}
				}
				catch (Exception)
				{
					bCheckCRC = true;
				}

				return bCheckCRC;
			}
		}

		internal string FailureReason
		{
			get
			{
				return sFailureReason;
			}
		}

		/// <summary>
		/// Gets the payload.
		/// </summary>
		/// <value>
		/// The payload.
		/// </value>
		public byte[] Payload
		{
			get
			{
				return aPayload;
			}
		}

		/// <summary>
		/// Gets the length of the packet.
		/// </summary>
		/// <value>
		/// The length of the packet.
		/// </value>
		public int PacketLength
		{
			get
			{
				// For ACK/NAK packets this still counts the full 13-byte overhead, though
				// ToByteArray returns only 5 bytes.
				return iPayloadLength + OverheadLength;
			}
		}

		#region constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="MCCPacket"/> class.
		/// </summary>
		public MCCPacket()
		{
			Initialise(null, 1, 1, DATA_PKT_TYPE);
		}


		/// <summary>
		/// Used by Parse to return a rejected packet. Every field except the failure reason keeps
		/// its default, so Payload is null and the type is 0.
		/// </summary>
		private MCCPacket(string sFailReason)
		{
			sFailureReason = sFailReason;
		}


		/// <summary>
		/// Initializes a new instance of the <see cref="MCCPacket"/> class.
		/// </summary>
		/// <param name="payload">The payload.</param>
		public MCCPacket(byte[] payload)
		{
			Initialise(payload, 1, 1, DATA_PKT_TYPE);
		}


		/// <summary>
		/// Initializes a new instance of the <see cref="MCCPacket"/> class.
		/// </summary>
		/// <param name="payload">The payload.</param>
		/// <param name="pktNumber">The packet number.</param>
		/// <param name="pktTotal">The packet total.</param>
		public MCCPacket(byte[] payload, int pktNumber, int pktTotal)
		{
			Initialise(payload, pktNumber, pktTotal, DATA_PKT_TYPE);
		}


		/// <summary>
		/// Initializes a new instance of the <see cref="MCCPacket"/> class.
		/// </summary>
		/// <param name="payload">The payload.</param>
		/// <param name="pktNumber">The packet number.</param>
		/// <param name="pktTotal">The packet total.</param>
		/// <param name="cPktType">Type of the packet.</param>
		public MCCPacket(byte[] payload, int pktNumber, int pktTotal, byte cPktType)
		{
			Initialise(payload, pktNumber, pktTotal, cPktType);
		}

		/// <summary>
		/// Initialises the specified payload.
		/// </summary>
		/// <param name="payload">The payload.</param>
		/// <param name="pktNumber">The packet number.</param>
		/// <param name="pktTotal">The packet total.</param>
		/// <param name="cPktType">Type of the packet.</param>
		private void Initialise(byte[] payload, int pktNumber, int pktTotal, byte cPktType)
		{
			cMessageType = cPktType;

			aPayload = payload;
			if (payload != null)
			{
				iPayloadLength = payload.Length;
			}
			else
			{
				iPayloadLength = 0;
			}


			iUnitId = 0;

			iPacketNumber = pktNumber;

			iPacketTotal = pktTotal;

			iSequenceNumber = 0;

			cSpare = 0;

			sFailureReason = "";
		}


		#endregion

		#region functions - Encode

		/// <summary>
		/// Converts to bytearray.
		/// </summary>
		/// <returns>byte array of packet.</returns>
		public byte[] ToByteArray()
		{
			int iBytePtr = 0;

			// The array is sized for a full data packet. ACK/NAK output is cut down to five bytes
			// below.
			byte[] rawBytes = new byte[iPayloadLength + OverheadLength];
			// start header
			rawBytes[iBytePtr++] = SOH;
			rawBytes[iBytePtr++] = cMessageType;
			// Only the low 16 bits of the unit id go on the wire. For example, 0x12345 is sent as
			// 0x23 0x45.
			rawBytes[iBytePtr++] = (byte)((iUnitId & 0x00FF00) >> 8);    // Unit ID
			rawBytes[iBytePtr++] = (byte)(iUnitId & 0xFF);
			// Sequence, packet number and packet total are each one byte on the wire, so values
			// above 255 wrap. For example, 300 is sent as 44.
			rawBytes[iBytePtr++] = (byte)iSequenceNumber; // sequence

			// ACK/NAK packet finishes now  (no post amble)
			if (cMessageType == ACK || cMessageType == NAK)
			{
				// copy ACK/NAK packet to truncate unwanted bytes
				byte[] ackNakPacket = new byte[AckNakLength];
				Array.Copy(rawBytes, 0, ackNakPacket, 0, AckNakLength);
				return ackNakPacket;
			}

			// The payload length is written as a big-endian 16-bit word. Payloads are expected to
			// stay at or below MaxPayloadLength (1400), though this code does not enforce it.
			rawBytes[iBytePtr++] = (byte)((iPayloadLength & 0xFF00) >> 8);
			rawBytes[iBytePtr++] = (byte)(iPayloadLength & 0xFF);
			rawBytes[iBytePtr++] = (byte)iPacketNumber;
			rawBytes[iBytePtr++] = (byte)iPacketTotal;
			rawBytes[iBytePtr++] = cSpare;
			// end header

			if (aPayload != null)
			{
				if (aPayload.Length > 0)
				{
					aPayload.CopyTo(rawBytes, iBytePtr);
					iBytePtr += aPayload.Length;
				}
			}

			//calculate crc check for header + data
			int iCRC = CalculateCheckSum(rawBytes, 0, iBytePtr);

			// trailer - packet checksum
			rawBytes[iBytePtr++] = (byte)((iCRC & 0xFF00) >> 8);
			rawBytes[iBytePtr++] = (byte)(iCRC & 0xFF);

			// End of Transmission Character (EOT)
			rawBytes[iBytePtr++] = EOT;
			return rawBytes;
		}

		/// <summary>
		/// Calculates the check sum.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <param name="iStartPos">The start pos.</param>
		/// <param name="iEndPos">The end pos.</param>
		/// <returns>checksum for the data</returns>
		private static int CalculateCheckSum(byte[] data, int iStartPos, int iEndPos)
		{
			// Expects a single block of memory (e.g all the packet data)
			// Sums the bytes and truncates the sum to 16 bits (returned as an int).

			ulong lSum = 0;
			for (int i = iStartPos; i < iEndPos; i++)
				lSum += data[i];

			// Clearing bytes 2 and 3 keeps the low 16 bits only because BitConverter is
			// little-endian here. For example, 300 bytes of 0xFF sum to 76500 (0x12AD4), which
			// gives 0x2AD4.
			byte[] bytes = System.BitConverter.GetBytes(lSum);
			bytes[2] = (byte)0;
			bytes[3] = (byte)0;

			// The result is always in the range 0 to 65535, so it fits the two checksum bytes in
			// the trailer.
			return System.BitConverter.ToInt32(bytes, 0);
		}

		/// <summary>
		/// Calculates the CRC.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <param name="iStartPos">The start pos.</param>
		/// <param name="iEndPos">The end pos.</param>
		/// <returns>crc for data</returns>
		private static int CalculateCRC(byte[] data, int iStartPos, int iEndPos)
		{

			int iCRC = 0;
			// calculate CRC
			for (int i = iStartPos; i < iEndPos - iStartPos; i++)
			{
				iCRC = (byte)(iCRC >> 8) | (iCRC << 8);
				iCRC ^= data[i];
				iCRC ^= (byte)(iCRC & 0xff) >> 4;
				iCRC ^= (iCRC << 8) << 4;
				iCRC ^= ((iCRC & 0xff) << 4) << 1;
			}

			return (iCRC & 0xffff);
		}

		/// <summary>
		/// Clears the top two bytes of int.
		/// </summary>
		/// <param name="iValue">The i value.</param>
		/// <returns>empty Int with top 2 bytes cleared</returns>
		private static int ClearTopTwoBytesOfInt(int iValue)
		{
			byte[] bytes = new byte[4];

			bytes = BitConverter.GetBytes(iValue);
			bytes[2] = (byte)0;
			bytes[3] = (byte)0;

			return BitConverter.ToInt32(bytes, 0);
		}

		#endregion

		#region functions - Decode

		/// <summary>
		/// Decodes the specified source bytes.
		/// </summary>
		/// <param name="sourceBytes">The source bytes.</param>
		/// <returns>failure reason string empty if successful</returns>
		public string Decode(byte[] sourceBytes)
		{
			// Index 0 is the SOH checked below, so reading starts at the type byte.
			int iByteIdx = 1;  //Our current position in the array

			if (sourceBytes == null)
				return "Source byte array was null";

			if (sourceBytes.Length < 1)
				return "Byte array was Zero-length";

			if (sourceBytes[0] != SOH)
				return "Packet does not begin with SOH";


			if (sourceBytes.Length > MaxTotalLength)
				return "Packet too long";

			// A 5-byte input may only be an ACK/NAK. Any other short input is rejected before
			// header bytes are read.
			if (sourceBytes.Length != AckNakLength)
			{
				if (sourceBytes.Length < HeaderLength)
					return "Packet too short";
			}


			// strip out the header
			cMessageType = sourceBytes[iByteIdx++];
			iUnitId = (uint)(sourceBytes[iByteIdx++] << 8);
			iUnitId += sourceBytes[iByteIdx++];
			iSequenceNumber = sourceBytes[iByteIdx++];

			if (cMessageType == ACK || cMessageType == NAK)
			{
				// ACK/NAK leaves the payload, packet number and total as they were.
				return ""; // All done...was just an ACK or a NAK
			}

			// This catches a 5-byte input whose type turned out not to be ACK/NAK.
			if (sourceBytes.Length < HeaderLength)
				return "Packet too short";

			iPayloadLength = sourceBytes[iByteIdx++] << 8;
			iPayloadLength += sourceBytes[iByteIdx++];

			// The declared length must fit inside the received bytes. Trailing bytes beyond header
			// + payload + trailer are ignored.
			if (HeaderLength + iPayloadLength + TrailerLength > sourceBytes.Length)
				return "Packet too short";

			iPacketNumber = sourceBytes[iByteIdx++];
			iPacketTotal = sourceBytes[iByteIdx++];
			cSpare = sourceBytes[iByteIdx++];
			// end of header

			// check end of transmission char
			if (sourceBytes[HeaderLength + iPayloadLength + TrailerLength - 1] != EOT)
				return "Packet does not end with EOT";

			// The next part is simple...The Packet length is the Length Word + the HeaderLength
			// So jus t use the Array.Copy to grab the bit we want to copy.
			if (iPayloadLength > 0)
			{
				aPayload = new byte[iPayloadLength];

				Array.Copy(sourceBytes, iByteIdx, aPayload, 0, iPayloadLength);
				iByteIdx += iPayloadLength;
			}
			else
			{
				aPayload = null;
			}

			// extract CRC bytes

			int iPacketLen = HeaderLength + iPayloadLength + TrailerLength;
			byte[] rawdata = new byte[iPacketLen];

			for (int i = 0; i < (HeaderLength + iPayloadLength + TrailerLength); i++)
			{
				rawdata[i] = sourceBytes[i];
			}
			// Assigning through CRCBytes strips the 3 trailer bytes, so the checksum is recomputed
			// over the header and payload only.
			this.CRCBytes = rawdata;

			// check CRC

			int iCRC = sourceBytes[iByteIdx++] << 8;
			iCRC += sourceBytes[iByteIdx++];

			// Calculate the 16 bit checksum.
			int iCalculatedCRC = CalculateCheckSum(CRCBytes, 0, CRCBytes.Length);

			// A received checksum of zero skips verification entirely.
			if (iCRC != 0)
			{
				if (iCalculatedCRC != iCRC)
				{
					return "CRC Check failed: Rx: " + iCRC.ToString() + " Calculated: " +
						iCalculatedCRC.ToString();
				}
			}

			return "";
		}

		/// <summary>
		/// Parses the specified source bytes.
		/// </summary>
		/// <param name="sourceBytes">The source bytes.</param>
		/// <returns>MCC packet</returns>
		public static MCCPacket Parse(byte[] sourceBytes)
		{
			int iByteIdx = 1;  //Our current position in the array

			if (sourceBytes == null)
				return new MCCPacket("Source byte array was null");

			if (sourceBytes.Length < 1)
				return new MCCPacket("Byte array was Zero-length");

			if (sourceBytes[0] != SOH)
				return new MCCPacket("Packet does not begin with SOH");


			if (sourceBytes.Length > MaxTotalLength)
				return new MCCPacket("Packet too long");

			if (sourceBytes.Length != AckNakLength)
			{
				if (sourceBytes.Length < HeaderLength)
					return new MCCPacket("Packet too short");
			}

			// The default constructor sets an empty failure reason, so a packet returned from here
			// reports IsInvalid as false.
			MCCPacket packet = new MCCPacket();

			// strip out the header
			packet.cMessageType = sourceBytes[iByteIdx++];
			packet.iUnitId = (uint)(sourceBytes[iByteIdx++] << 8);
			packet.iUnitId += sourceBytes[iByteIdx++];
			packet.iSequenceNumber = sourceBytes[iByteIdx++];

			if (packet.cMessageType == ACK || packet.cMessageType == NAK)
			{
				return packet; // All done...was just an ACK or a NAK
			}

			if (sourceBytes.Length < HeaderLength)
				return new MCCPacket("Packet too short");

			packet.iPayloadLength = sourceBytes[iByteIdx++] << 8;
			packet.iPayloadLength += sourceBytes[iByteIdx++];

			if (HeaderLength + packet.iPayloadLength + TrailerLength > sourceBytes.Length)
				return new MCCPacket("Packet too short");

			packet.iPacketNumber = sourceBytes[iByteIdx++];
			packet.iPacketTotal = sourceBytes[iByteIdx++];

			packet.cSpare = sourceBytes[iByteIdx++];
			// end of header

			// check end of transmission char
			if (sourceBytes[HeaderLength + packet.iPayloadLength + TrailerLength - 1] != EOT)
				return new MCCPacket("Packet does not end with EOT");

			// The next part is simple...The Packet length is the Length Word + the HeaderLength
			// So jus t use the Array.Copy to grab the bit we want to copy.
			if (packet.iPayloadLength > 0)
			{
				packet.aPayload = new byte[packet.iPayloadLength];

				Array.Copy(sourceBytes, iByteIdx, packet.aPayload, 0, packet.iPayloadLength);
				iByteIdx += packet.iPayloadLength;
			}
			else
			{
				packet.aPayload = null;
			}

			// extract CRC bytes
			int iPacketLen = HeaderLength + packet.iPayloadLength + TrailerLength;
			byte[] rawdata = new byte[iPacketLen];

			for (int i = 0; i < (HeaderLength + packet.iPayloadLength + TrailerLength); i++)
			{
				rawdata[i] = sourceBytes[i];
			}
			packet.CRCBytes = rawdata;

			// check CRC
			if (CheckCRC)
			{
				int iCRC = sourceBytes[iByteIdx++] << 8;
				iCRC += sourceBytes[iByteIdx++];

				// Calculate the 16 bit checksum.
				int iCalculatedCRC = CalculateCheckSum(packet.CRCBytes, 0, packet.CRCBytes.Length);

				// As in Decode, a zero checksum on the wire is taken as "not supplied" and is not
				// compared.
				if (iCRC != 0)
				{
					if (iCalculatedCRC != iCRC)
					{
						return new MCCPacket("CRC Check failed: Rx: " + iCRC + " Calculated: " +
							iCalculatedCRC);
					}
				}
			}
			return packet;
		}

		#endregion

		#region IMccPacket Members

		/// <summary>
		/// Gets the channel.
		/// </summary>
		/// <value>
		/// The channel.
		/// </value>
		public int Channel
		{
			// This protocol has no channel field, so the value is always -1.
			get { return -1; }
		}

		/// <summary>
		/// Gets the packet number.
		/// </summary>
		/// <value>
		/// The packet number.
		/// </value>
		public int PacketNumber
		{
			get { return iPacketNumber; }
		}

		/// <summary>
		/// Gets the packet total.
		/// </summary>
		/// <value>
		/// The packet total.
		/// </value>
		public int PacketTotal
		{
			get { return iPacketTotal; }
		}

		/// <summary>
		/// Gets the type of the packet.
		/// </summary>
		/// <value>
		/// The type of the packet.
		/// </value>
		public MccPacketType PacketType
		{
			get
			{
				switch (this.cMessageType)
				{
					case MCCPacket.ACK:
						return MccPacketType.Ack;
					case MCCPacket.NAK:
						return MccPacketType.Nack;
					case MCCPacket.KEEPALIVE_TYPE:
						return MccPacketType.KeepAlive;
					case MCCPacket.SIGN_OFF_TYPE:
						return MccPacketType.SignOff;
					case MCCPacket.DATA_PKT_TYPE:
						return MccPacketType.Data;
					default:
						// Any other type byte, including a failed Parse whose type is 0, maps to
						// Unknown.
						return MccPacketType.Unknown;
				}
			}
		}

		/// <summary>
		/// Gets or sets the sequence number.
		/// </summary>
		/// <value>
		/// The sequence number.
		/// </value>
		public int SequenceNumber
		{
			get { return iSequenceNumber; }
			set { iSequenceNumber = value; }
		}

		byte[] IMccPacket.ToByteArray
		{
			get { return this.ToByteArray(); }
		}

		/// <summary>
		/// Gets or sets the unit id.
		/// </summary>
		/// <value>
		/// The unit id.
		/// </value>
		public int UnitId
		{
			get
			{
				// The packet stores and sends only 16 bits, so values set above 0xFFFF do not
				// survive a round trip through ToByteArray and Parse.
				return (int)iUnitId;
			}
			set
			{
				iUnitId = (uint)value;
			}
		}

		/// <summary>
		/// Gets or sets the serial number.
		/// </summary>
		/// <value>
		/// The serial number.
		/// </value>
		public long SerialNumber
		{
			// This packet format carries no serial number. Reads always give 0 and writes are
			// discarded.
			get { return 0; }
			set
			{
			}
		}

		/// <summary>
		/// Gets or sets the hardware.
		/// </summary>
		/// <value>
		/// The hardware.
		/// </value>
		public HardwareType Hardware
		{
			// This packet format carries no hardware type. Reads always give Unknown and writes
			// are discarded.
			get { return HardwareType.Unknown; }
			set
			{
			}
		}

		/// <summary>
		/// Creates the unit key.
		/// </summary>
		/// <returns>a new unit key</returns>
		public UnitKey CreateUnitKey()
		{
			return new UnitKey(this);
		}

		#endregion

	}
}
