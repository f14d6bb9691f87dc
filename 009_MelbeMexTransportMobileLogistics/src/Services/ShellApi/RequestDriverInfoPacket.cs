/*
 * Command segment type 0x09 with no fields of its own, asking for driver details. Building one
 * from a segment checks the type and copies the version and the raw data without decoding them.
 */
using System;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
	public class RequestDriverInfoPacket : SegmentLayer
	{
		public RequestDriverInfoPacket()
		{
			Version = 1;
			Type    = 0x09;
		}

		public RequestDriverInfoPacket(SegmentLayer segment)
		{
			if (segment.Type != 0x09)
			{
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.RequestDriverInfo, segment.Type));
			}

			Version = segment.Version;
			Type    = 0x09;
			Data    = segment.Data;
		}
	}
}
