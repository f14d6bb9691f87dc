/*
 * Codes shared by the download segment classes: one enum tags what kind of download a segment
 * concerns, the other tags each segment kind.
 */
namespace MelbeMex.Transport.GenericProtocol.Downloads
{
    /// <summary>
    /// Each segment class writes these values as a single byte, so they must stay within 0 to 255.
    /// </summary>
    public enum DownloadTypes
    {
        Shell = 0x01,
        Nec = 0x02,
        MapDll = 0x03,
        ShellConfigurationFile = 0x04,
        Firmware4000 = 0x05,
        TalonConfig = 0x06,
        Talon = 0x07,
        Swift = 0x08,
        Talon3rdPartyApp = 0x09,
        DriverConfig = 0x0A,
        TalonSCube2DI = 0x0B,
        TalonIII = 0x0C,
    }

    /// <summary>
    /// Each segment class sets Type to its own member here, and its copy constructor rejects any
    /// other value.
    /// </summary>
    public enum DownloadSegmentTypes
    {
        RequestDownloadHeader = 101,
        RequestDownloadSegment = 102,
        RequestDownloadVerify = 103,
        SendConfigurationError = 104,
        SendDownloadHeader = 111,
        SendDownloadSegment = 112,
        SendDownloadVerification = 113,
        SendDownloadAbort = 114
    }
}
