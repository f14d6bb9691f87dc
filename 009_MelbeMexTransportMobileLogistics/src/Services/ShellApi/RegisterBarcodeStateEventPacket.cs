/*
 * Command segment type 0x0B whose only payload is a RegisterBarcodeEventAction written as a
 * more-flag integer. GetBytes builds Data from it and leaves framing to the base class, and Decode
 * reads it back. BarcodePacket uses the same type code, so Type alone does not tell the two apart.
 */
using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
	public class RegisterBarcodeStateEventPacket : SegmentLayer
	{
		private RegisterBarcodeEventAction    _action;

		public RegisterBarcodeEventAction Action
		{
			get { return _action; }
			set { _action = value; }
		}

		public RegisterBarcodeStateEventPacket()
		{
			Version = 1;
			Type    = 0x0B;
		}

		public RegisterBarcodeStateEventPacket(SegmentLayer segment) 
		{
			if(segment.Type != 0x0B)
			{
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}",  ShellApiCommandTypes.RegisterBarcodeEvent, segment.Type));
			}

			Version = segment.Version;
			Type    = 0x0B;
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
			// The integer is cast straight to the enum, so an unknown value gives an undefined
			// member rather than an error.
			_action   = (RegisterBarcodeEventAction)ReadMoreFlag(Data, ref payloadIndex);
		}
	}
}
