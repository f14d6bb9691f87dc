using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol
{
	/// <summary>
	/// Builds a SegmentLayer from bytes received one at a time (a segment sent on its own, without a DeviceLayer).
	/// After InvalidPacket it waits for the next start byte again.
	/// </summary>
	public class SegmentLayerPacketParser
	{
		public enum AddByteResult
		{
			ReadingPacket,
			PacketComplete,
			InvalidPacket
		}

		private enum PacketState
		{
			Start,
			Type,
			Version,
			Length,
			Data
		}

		private MemoryStream _buffer = new MemoryStream();
		private PacketState _packetState = PacketState.Start;
		private SegmentLayer _lastPacket;
		private string _lastError = String.Empty;
		private int _length;
		private int _shift;

		public SegmentLayer LastPacket
		{
			get { return _lastPacket; }
		}

		public string LastError
		{
			get { return _lastError; }
		}

		public void Reset()
		{
			_packetState = PacketState.Start;
			_length = 0;
			_shift = 0;
			_buffer = new MemoryStream();
		}

		public AddByteResult AddByte(byte b)
		{
			switch (_packetState)
			{
				case PacketState.Start:
					// A wrong byte is not buffered and the state stays Start, so stray bytes are
					// skipped one at a time.
					if (b != SegmentLayer.START_OF_SEGMENT)
					{
						_lastError = String.Format("Wrong Start of Segment byte, expecting {0}, got {1}", SegmentLayer.START_OF_SEGMENT, b);
						return AddByteResult.InvalidPacket;
					}
					_packetState = PacketState.Type;
					break;
				case PacketState.Type:
					// Type is a MoreFlag value: a byte with the top bit set means another type
					// byte follows.
					if ((b & 0x80) == 0)
						_packetState = PacketState.Version;
					break;
				case PacketState.Version:
					_packetState = PacketState.Length;
					break;
				case PacketState.Length:
					// Seven bits per byte, lowest first. Example: bytes 0x85 0x01 give 5 | (1 <<
					// 7) = 133.
					_length |= (b & 0x7F) << _shift;
					_shift += 7;
					if ((b & 0x80) == 0)
						_packetState = PacketState.Data;
					break;
				case PacketState.Data:
					_length--;
					break;
			}
			// Every byte is kept, start byte included, because Decode is given the whole segment.
			_buffer.WriteByte(b);

			// A length of 0 completes the packet on the last length byte, with no data bytes.
			if (_packetState != PacketState.Data || _length > 0)
				return AddByteResult.ReadingPacket;

			byte[] packet = _buffer.ToArray();
			// Reset before decoding, so a failed decode still leaves the parser waiting for a
			// start byte.
			Reset();
			try
			{
				SegmentLayer segment = new SegmentLayer();
				segment.Decode(packet);
				_lastPacket = segment;
				return AddByteResult.PacketComplete;
			}
			catch (Exception ex)
			{
				_lastError = ex.Message;
				return AddByteResult.InvalidPacket;
			}
		}
	}
}
