/*
 * Defines the PrivatePacket built with 41 that carries one on/off flag. ToStream writes the base
 * part and then a single byte, 1 for on and 0 for off. Parse reads the base part and then that
 * byte, treating any nonzero value, not just 1, as on.
 */
using System.IO;
using MelbeMex.Sys.IO;
using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
    public class NEC_SwitchScreenOn : PrivatePacket
    {
        public NEC_SwitchScreenOn() : base(41) { }

        /// <summary>
        /// Stays false until it is set or parsed.
        /// </summary>
        private bool _screenOn;
        public bool ScreenOn
        {
            set { _screenOn = value; }
            get { return _screenOn; }
        }


        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);

            if( _screenOn )
                stream.WriteByte(1);
            else
                stream.WriteByte(0);
        }

        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);

            if( data[byteIndex++] == 0 )
                _screenOn = false;
            else
                _screenOn = true;
        }

        public override string ToString()
        {
            return string.Format(
                "Screen On: {0}",
                new object[] 
                {
                    _screenOn
                }
                );
        }
    }
}
