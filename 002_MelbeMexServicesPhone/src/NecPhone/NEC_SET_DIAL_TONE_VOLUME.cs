/*
 * Dial tone volume packet: the PrivatePacket header followed by one volume byte. Parse reads that
 * byte back and advances byteIndex by one.
 */
using MelbeMex.Sys.IO.Nec;
using System.IO;

namespace MelbeMex.Services.Phone.NecPhone
{
	public class NEC_SET_DIAL_TONE_VOLUME : PrivatePacket
	{
		public static readonly int MIN_VOLUME = 0;
		public static readonly int MAX_M7_VOLUME = 100;
		public static readonly int MAX_5080_VOLUME = 41;

		private byte _volume;

		public NEC_SET_DIAL_TONE_VOLUME() : base((byte)NECPhoneMessageType.NEC_SET_DIAL_TONE_VOLUME)
		{
		}

		public int Volume
		{
			get { return (int)_volume; }
			// No range check happens here; the cast keeps the low 8 bits, so 41 is sent as 0x29
			// and 256 as 0.
			set { _volume = (byte)(value); }
		}

		public override void ToStream(Stream stream)
		{
			base.ToStream(stream);
			stream.WriteByte(_volume);
		}

		public override void Parse(byte[] data, ref int byteIndex)
		{
			base.Parse(data, ref byteIndex);
			_volume = data[byteIndex++];
		}

        public override string ToString()
        {
            return string.Format("set dial tone volume {0}", _volume);
        }
	}
}
