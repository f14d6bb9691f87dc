namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
    /// <summary>
    /// Supported Shell commands
    /// </summary>
    public enum ShellApiCommandTypes
    {
        /// <summary>
        /// Wire codes shared with the shell; 7 is the SMS state event sent to it (ShellApiResponseTypes.SmsState).
        /// </summary>
        RequestDeviceInfo = 1,
        StartPhoneCall = 2,
        StartNavigation = 3,
        RequestState = 4,
        SendMessage = 5,
        RegisterSmsStateEvent = 6,
        SendState = 8,
        RequestDriverInfo = 9,
        SetScreenBrightness = 10,
        RegisterBarcodeEvent = 11,
        SMSState = 7,
        RegisterBarcodeStateEvent = RegisterBarcodeEvent
    }
}
