/*
 * Call volume packet: the PrivatePacket header followed by one volume byte. Unlike the dial tone
 * packet, the setter enforces a range, taken from CE_VOICE_COMMAND's MIN_VOLUME and MAX_VOLUME.
 */
using System;
using MelbeMex.Sys.IO.Nec;
using System.IO;

namespace MelbeMex.Services.Phone.NecPhone
{
    public class NEC_SET_VOLUME : PrivatePacket
    {

        private byte _volume;

        public NEC_SET_VOLUME()
            : base((byte)NECPhoneMessageType.NEC_SET_VOLUME)
        {
        }

        public int Volume
        {
            get { return (int)_volume; }
            // An out-of-range value throws and the old volume is kept; Parse writes the field
            // directly, so a decoded byte skips this check.
            set { if (value >= CE_VOICE_COMMAND.MIN_VOLUME && value <= CE_VOICE_COMMAND.MAX_VOLUME) _volume = (byte)(value); else throw new Exception("trying to set volume level which is outside Volume level"); }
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
            return string.Format("GSM set volume {0}", _volume);
        }
    }
}
