/*
 * Response segment type 0x04 that reports a requested state and a string value. The state is
 * written first as a more-flag integer and the value follows it, and DecodeData reads both in the
 * same order from offset zero.
 */
using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
	public class CurrentStatePacket : SegmentLayer
	{
		private RequestedState    _state;
		private string            _value;

		public RequestedState State
		{
			get { return _state; }
			set { _state = value; }
		}

		public string Value
		{
			get { return _value; }
			set { _value = value; }
		}

		public CurrentStatePacket()
		{
			Version = 1;
			Type    = 0x04;
			_value  = string.Empty;
		}

		/// <summary>
		/// Throws for any segment Type other than 0x04; Value starts empty and decoding then
		/// overwrites it.
		/// </summary>
		public CurrentStatePacket(SegmentLayer segment) 
		{
			if(segment.Type != 0x04)
			{
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}",  ShellApiResponseTypes.CurrentState, segment.Type));
			}

			Version = segment.Version;
			Type    = 0x04;
			_value  = string.Empty;
			Data    = segment.Data;
			DecodeData();
		}

		public override byte[] GetBytes()
		{
			var dataStream = new MemoryStream();
			// Field order here must match DecodeData, because reads are positional and share one
			// advancing index.
			WriteMoreFlag(dataStream, (int)_state);
			WriteString(dataStream, _value, 18);

			Data = dataStream.ToArray();
			dataStream.Close();
			return base.GetBytes();
		}

		public override int Decode(byte[] payload)
		{
			var count = base.Decode(payload);

			DecodeData();
			return count;
		}

		private void DecodeData()
		{
			var payloadIndex = 0;
			_state = (RequestedState)ReadMoreFlag(Data, ref payloadIndex);
			_value = ReadString(Data, ref payloadIndex, 18);
		}
	}
}
