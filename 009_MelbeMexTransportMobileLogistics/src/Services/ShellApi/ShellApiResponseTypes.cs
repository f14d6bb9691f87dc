/*
 * Codes for messages the shell sends back. Several equal the matching ShellApiCommandTypes codes;
 * for example, DriverInfo is 9 in both.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
    /// <summary>
    /// Supported Shell responses
    /// </summary>
    public enum ShellApiResponseTypes
    {
        ErrorMessage = 0,
        DeviceInfo = 1,
        CurrentState = 4,
        SmsState = 7,
        DriverInfo = 9,
        BarCode = 11,
    }
}
