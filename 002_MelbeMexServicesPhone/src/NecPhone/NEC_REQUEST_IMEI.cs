/*
 * Adds no payload to PrivatePacket: it fixes the type code and relies on the base ToStream and
 * Parse.
 */
using MelbeMex.Sys.IO.Nec;


namespace MelbeMex.Services.Phone.NecPhone
{
    public class NEC_REQUEST_IMEI : PrivatePacket
    {
        public NEC_REQUEST_IMEI()
            : base((byte)NECPhoneMessageType.NEC_REQUEST_IMEI)
        {

        }

        public override string ToString()
        {
            return "NEC_REQUEST_IMEI packet";
        }
    }
}
