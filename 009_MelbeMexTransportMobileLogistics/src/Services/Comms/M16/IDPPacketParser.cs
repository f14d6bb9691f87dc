/*
 * Reassembles frames from a byte stream one byte at a time. Each AddByte call advances a state
 * machine through start, type, two length bytes, payload and end marker, copying the frame into a
 * growing buffer. When the end marker arrives, the buffer goes to IDPGeneralPacket.Decode. The
 * result is then collected once through LastPacket, with any decode message in LastError.
 */
using System.Collections;
using MelbeMex.Sys.IO;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16
{
	public class IDPPacketParser
	{
		public enum AddByteResult
		{
			NoneYet,
			UnexpectedByte,
			PacketReady,
			Error
		}

		private enum PacketState
		{
			SOF = 0,
			MessageType = 1,
			DataLength1 = 2,
			DataLength2 = 3,
			Payload = 4,
			EOF = 5,
		}

		private ArrayList _payLoad = new ArrayList();
		ExpandingByteBuffer _buffer;
		PacketState _packetState = PacketState.SOF;
		int _dataLength = 0;
		byte _checkSum;
		
		IDPGeneralPacket _lastPacket = null;
		string _errorMessage = "";

		public IDPPacketParser()
		{
			_buffer = new ExpandingByteBuffer(128);
			_packetState = PacketState.SOF;
			_errorMessage = "";
		}
		
		/// <summary>
		/// Only rewinds the state; the buffer is cleared when the next start byte arrives.
		/// </summary>
		public void Reset()
		{
			_packetState = PacketState.SOF;
		}
		
		public AddByteResult AddByte(byte b)
		{
			switch (_packetState)
			{
				// Bytes outside a frame return UnexpectedByte and leave the state at SOF, so the
				// parser resynchronises on the next start or ack byte.
				case PacketState.SOF:
					if (b == IDPGeneralPacket.IDP_SOF)
					{
						_payLoad.Clear();

                        _buffer.Reset();
                        _buffer.Add(b);
                        _checkSum = b;
                        _packetState = PacketState.MessageType;
					}
					else if (b == IDPGeneralPacket.IDP_ACK)
					{
						_buffer.Reset();
						_buffer.Add(b);
						_checkSum = b;
						_packetState = PacketState.SOF;
						_lastPacket = new IDPACKPacket();
						return AddByteResult.PacketReady;
					}
					else
					{
						return AddByteResult.UnexpectedByte;
					}
					break;
					
				case PacketState.MessageType:
					_buffer.Add(b);
					_checkSum += b;
					_packetState = PacketState.DataLength1;
					break;
					
				case PacketState.DataLength1:
					_buffer.Add(b);
					// High byte first, then OR-ed with the low byte: 1 then 44 gives 256 | 44 =
					// 300.
					_dataLength = ((int)b) << 8;
					_checkSum += b;
					_packetState = PacketState.DataLength2;
					break;
					
				case PacketState.DataLength2:
					_buffer.Add(b);
					_dataLength = (int)((uint)_dataLength | (uint)b);
					_checkSum += b;
					// A zero length skips straight to the end marker.
					if (_dataLength == 0)
					{
						_packetState = PacketState.EOF;
					}
					else
					{
						_packetState = PacketState.Payload;
					}
					break;
					
				case PacketState.Payload:
					_payLoad.Add(b); // remember payload
					_buffer.Add(b);
					_checkSum += b;
					
					// Counts the remaining payload bytes down to zero.
					if (--_dataLength == 0)
					{
						_packetState = PacketState.EOF;
					}
					break;
					
				case PacketState.EOF:
					// Returns to SOF before checking the byte, so a wrong end byte drops the frame
					// and the parser starts over.
					_packetState = PacketState.SOF;
					if (b == IDPGeneralPacket.IDP_EOF)
					{
						_buffer.Add(b);
						
						// OK, we've got a packet
						_lastPacket = new IDPGeneralPacket();
						_errorMessage = _lastPacket.Decode(_buffer.TrimmedBuffer);
						// On Error, LastPacket still holds the partly decoded packet; a successful
						// decode sets LastError to null.
						if (_errorMessage != null)
						{
							return AddByteResult.Error;
						}
						
						return AddByteResult.PacketReady;
					}
					return AddByteResult.UnexpectedByte;
			}
			return AddByteResult.NoneYet;
		}
		
		public string LastError
		{
			get { return _errorMessage; }
		}
		
		public IDPGeneralPacket LastPacket
		{
			get
			{
				// Clearing the field means each packet is handed out once; a second read returns
				// null.
				IDPGeneralPacket p = _lastPacket;
				_lastPacket = null;
				return p;
			}
		}		
	}
}
