/*
 * Rebuilds device-layer packets from a byte stream one byte at a time, using a state machine that
 * walks the header, segment data, optional MD5 hash and checksum in wire order. Each byte is
 * buffered and added to a running byte sum. When the final byte equals that sum, the buffered
 * packet goes to DeviceLayerExtended.Decode for full parsing, and the result is exposed through
 * LastPacket. Any failure leaves a message in LastError.
 */
using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol
{
	public class DeviceLayerPacketParser
	{
		public enum AddByteResult
		{
			ReadingPacket,
			PacketReady,
			Error
		}

		private enum PacketState
		{
			SOD,
			Type,
			Version,
			Length,
			UnitId,
			SerialNumber,
			HardwareType,
			DeviceFlags,
			SegmentData,
			Md5Hash,
			CheckSum
		}

		private MemoryStream _buffer = new MemoryStream();
		private PacketState _packetState = PacketState.SOD;
		private DeviceLayerExtended _lastPacket;
		private string _lastError = String.Empty;
		private byte _checksum;
		private int _segmentDataLength;
		private int _shift;
		private int _length;
		private bool _md5Check;
		private int _version;


		public DeviceLayerExtended LastPacket
		{
			get { return _lastPacket; }
		}

		public string LastError
		{
			get { return _lastError; }
		}


		public DeviceLayerPacketParser() 
		{
			// Before any packet is decoded, this instance supplies the start byte that the SOD
			// state compares against.
			_lastPacket = new DeviceLayerExtended(); 
		}
		
		public void Reset()
		{
			_packetState = PacketState.SOD;
			_length = 0;
			_md5Check = false;
			_segmentDataLength = 0;
			_shift = 0;
			_version = 0;

			if(_buffer != null)
			{
				_buffer.Close();
				_buffer = null;
			}

			_buffer = new MemoryStream();
		}

		public AddByteResult AddByte(byte b)
		{
			{
				switch (_packetState)
				{
					case PacketState.SOD:	// Start Of Packet Delimiter
						if (b == _lastPacket.StartOfPacket)
						{
							_buffer.WriteByte(b);
							_packetState = PacketState.Type;
							// The running sum restarts at the start byte, so Reset does not need
							// to clear it.
							_checksum = b;
						}
						else
						{
							_lastError = String.Format("Wrong Start of Packet byte, expecting {0}, got {1}", _lastPacket.StartOfPacket, b);
							// Nothing is buffered and the state stays at SOD, so the caller can
							// keep feeding bytes until a start byte appears.
							return AddByteResult.Error;
						}
						break;
					case PacketState.Type:	// Type
						_buffer.WriteByte(b);
						_checksum += b;
						// Type is a MoreFlag value; only its length matters here, so bytes are
						// consumed until one lacks the 0x80 continuation bit.
						if ((b & 0x80) == 0x0)
							_packetState = PacketState.Version;
						break;
					case PacketState.Version:	// Version
						_version = b;
						_buffer.WriteByte(b);
						_checksum += b;
						_packetState = PacketState.Length;
						break;
					case PacketState.Length:	// Data Length
						_buffer.WriteByte(b);
						_checksum += b;
						// Decoded like ReadMoreFlag: the bytes 0x85 0x01 give 5 | (1 << 7) = 133
						// data bytes.
						_segmentDataLength |= (b & 0x7F) << _shift;
						_shift += 7;
						if ((b & 0x80) == 0x0)
						{
							// Any version other than 1 takes the 8-byte serial number plus a
							// hardware byte in place of the 4-byte unit id.
							if (_version == 1)
							{
								_packetState = PacketState.UnitId;
								_length = 4;
							}
							else
							{
								_packetState = PacketState.SerialNumber;
								_length = 8;
							}
						}
						break;
					case PacketState.UnitId:	// Vehicle ID
						_buffer.WriteByte(b);
						_checksum += b;
						if (--_length == 0)
							_packetState = PacketState.DeviceFlags;
						break;
					case PacketState.SerialNumber:
						_buffer.WriteByte(b);
						_checksum += b;
						if (--_length == 0)
							_packetState = PacketState.HardwareType;
						break;
					case PacketState.HardwareType:
						_buffer.WriteByte(b);
						_checksum += b;
						_packetState = PacketState.DeviceFlags;
						break;
					case PacketState.DeviceFlags:	// Device Flags
						_buffer.WriteByte(b);
						_checksum += b;
						_md5Check = this.IsMd5HashIncluded(b);
						// A zero length skips SegmentData, because that state decrements before
						// testing and would never reach zero from 0.
						if(_segmentDataLength > 0) 
						{
							_packetState = PacketState.SegmentData;
							_length = _segmentDataLength;
						}
						else if (_md5Check)
						{
							_packetState = PacketState.Md5Hash;
							_length = 16;
						}
						else
							_packetState = PacketState.CheckSum;
						break;
					case PacketState.SegmentData:	// Segment Data
						_buffer.WriteByte(b);
						_checksum += b;
						if (--_length == 0)
						{
							if (_md5Check)
							{
								_packetState = PacketState.Md5Hash;
								_length = 16;
							}
							else
								_packetState = PacketState.CheckSum;
						}
						break;
					case PacketState.Md5Hash:
						_buffer.WriteByte(b);
						_checksum += b;
						if (--_length == 0)
							_packetState = PacketState.CheckSum;
						break;
					case PacketState.CheckSum:
						_buffer.WriteByte(b);
						// The bytes are taken before Reset replaces the buffer.
						byte[] packetData = _buffer.ToArray();
						// Every outcome after this point leaves the parser waiting for a new start
						// byte.
						Reset();	// reset the state to wait for the next packet
						if (_checksum == b)
						{
							// we now have a full packet
							try
							{
								// A fresh instance per packet keeps a packet returned earlier from
								// being overwritten.
								_lastPacket = new DeviceLayerExtended();
								int packetBytesRead = _lastPacket.Decode(packetData);
								// Decode checks the checksum again and, when the flag is set, the
								// MD5 hash of the data.
								if(packetBytesRead == packetData.Length)
									return AddByteResult.PacketReady;
								
								// something is out, this should not happen after a checksum
								_lastError = String.Format("Decoding packet only read {0} bytes instaed of {1}", packetBytesRead, packetData.Length);
								return AddByteResult.Error;
							}
							catch (Exception ex)
							{
								_lastError = ex.Message;
								return AddByteResult.Error;
							}
						}
						_lastError = String.Format("Checksum invalid, expecting {0}, got {1}", _checksum, b);
						return AddByteResult.Error;
				}

				return AddByteResult.ReadingPacket;
			}
		}

		private bool IsMd5HashIncluded(byte b)
		{
			if((b & 0x02) != 0x0)
				return true;
			return false;
		}
	}
}
