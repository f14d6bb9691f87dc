/*
 * Sub-command byte in NEC_VOICE_COMMAND; only DTMF adds a key byte after it.
 */
namespace MelbeMex.Services.Phone.NecPhone
{
    public enum VoiceSubCommand
    {
        EndCall = 0x00,
        PickedUpCall = 0x01,
        Status = 0x02,
        DTMF = 0x03,
        RequestSMS = 0x04,
        RequestNetworkName = 0x05,
        RequestDeleteAllSMSMessages = 0x06,
    }
}
