/*
 * Packet type codes; each NEC_ packet class passes its own code to PrivatePacket's base
 * constructor.
 */
namespace MelbeMex.Services.Phone.NecPhone
{
    public enum NECPhoneMessageType
    {
		NEC_SET_DIAL_TONE_VOLUME = 0x2c,
		NEC_SET_VOLUME = 0x2f,
        NEC_VOICE_COMMAND = 0x30,
        NEC_REQUEST_IMEI  = 0x32,
        NEC_GSM_VOICE_DIAL  = 0x4e,
        NEC_SMS_MESSAGE  = 0x4f,
    }
}
