/*
 * Writes, and on parse checks, the single private-message byte that a NEC private packet carries.
 */
using System.IO;

namespace MelbeMex.Sys.IO.Nec
{
	/// <summary>
	/// Encapsulates a NEC private packet.
	/// </summary>
	public class PrivatePacket : BasePacket
	{
		private byte _privateMessage;
 
		public PrivatePacket( byte privateMessage )
		{
			_privateMessage = privateMessage;
		}

		public byte PrivateMessage
		{
			get
			{
				return _privateMessage;
			}
			set
			{
				_privateMessage = value;
			}
		}

		public override void ToStream( Stream stream )
		{
			stream.WriteByte( _privateMessage );
		}

		public override void Parse( byte[] data, ref int byteIndex )
		{
			// byteIndex moves past the byte even when the check below throws. If byteIndex is
			// already at the end of data, the read throws IndexOutOfRangeException.
			byte privateMsg = data[byteIndex++];

			if ( privateMsg != _privateMessage )
			{
				throw new InvalidPacketException( "NEC Private Command Invalid, expected " + _privateMessage + " but received " + privateMsg );
			}
		}
	}
}
