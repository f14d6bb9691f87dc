/*
 * Command segment type 0x06 carrying a single RegisterSMSEventAction. GetBytes writes it into Data
 * as a more-flag integer before the base class produces the bytes, and Decode or the segment
 * constructor casts it back.
 */
using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
	public class RegisterSmsStateEventPacket : SegmentLayer
	{
		private RegisterSMSEventAction    _action;

		public RegisterSMSEventAction Action
		{
			get { return _action; }
			set { _action = value; }
		}

		public RegisterSmsStateEventPacket()
		{
			Version = 1;
			Type    = 0x06;
		}

		/// <summary>
		/// Throws for any Type other than 0x06, naming the RegisterSmsStateEvent command type in
		/// the message.
		/// </summary>
		public RegisterSmsStateEventPacket(SegmentLayer segment) 
		{
			if(segment.Type != 0x06)
			{
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}",  ShellApiCommandTypes.RegisterSmsStateEvent, segment.Type));
			}

			Version = segment.Version;
			Type    = 0x06;
			Data    = segment.Data;
			DecodeData();
		}

		public override byte[] GetBytes()
		{
			var dataStream = new MemoryStream();
			WriteMoreFlag(dataStream, (int)_action);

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
			// The cast does not check that the value is a defined member of
			// RegisterSMSEventAction.
			_action   = (RegisterSMSEventAction)ReadMoreFlag(Data, ref payloadIndex);
		}
	}
}
