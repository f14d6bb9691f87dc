/*
 * Command segment type 0x01 with no fields, asking for device information. Building one from a
 * segment only checks the type and copies the version and the raw data.
 */
using System;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
	public class RequestDeviceInfoPacket : SegmentLayer
	{
		public RequestDeviceInfoPacket()
		{
			Version = 1;
			Type    = 0x01;
		}

		public RequestDeviceInfoPacket(SegmentLayer segment)
		{
			if(segment.Type != 0x01)
			{
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}",  ShellApiCommandTypes.RequestDeviceInfo, segment.Type));
			}

			Version = segment.Version;
			Type    = 0x01;
			// Data is copied as it is and never interpreted here.
			Data    = segment.Data;
		}
	}
}
