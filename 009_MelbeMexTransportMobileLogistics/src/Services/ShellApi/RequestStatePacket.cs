/*
 * Command segment type 0x04 asking for a RequestedState. GetBytes stores the state in Data as a
 * more-flag integer and returns the base class framing, and Decode or the segment constructor
 * reads it back. CurrentStatePacket uses the same type code and also writes the state first,
 * followed by a value string.
 */
using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
	public class RequestStatePacket : SegmentLayer
	{
		private RequestedState _state;

		public RequestedState State
		{
			get { return _state; }
			set { _state = value; }
		}

		public RequestStatePacket()
		{
			Version = 1;
			Type    = 0x04;
		}

		public RequestStatePacket(SegmentLayer segment) 
		{
			if(segment.Type != 0x04)
			{
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}",  ShellApiCommandTypes.RequestState, segment.Type));
			}

			Version = segment.Version;
			Type    = 0x04;
			Data    = segment.Data;
			DecodeData();
		}

		public override byte[] GetBytes()
		{
			var dataStream = new MemoryStream();
			// Only the state is written, so no string follows it, unlike CurrentStatePacket.
			WriteMoreFlag(dataStream, (int)_state);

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
		}
	}
}
