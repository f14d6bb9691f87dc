/*
 * Byte codes that identify packet types; three of them share values with NECPhoneMessageType.
 */
namespace MelbeMex.Services.Phone.NecPhone
{
    public enum CEPhoneMessageType
    {
        CE_VOICE_COMMAND = 0x30,
        CE_RECEIVE_IMEI = 0x32,
        CE_SMS_MESSAGE = 0x4f,
        CE_SMS_SENDING_REPORT = 0x50,
        CE_NETWORK_NAME_UPDATE = 0x51,
    }
}
