namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
    /// <summary>
    /// First payload byte of a unit's private message: the record it carries.
    /// </summary>
    public enum CommsIndex : byte
    {
        CE_VersionSerialNumber = (byte)CEPrivateMessageType.CE_VERSION_SERIAL_NUMBERS,
        CE_OpertionalStatus = (byte)CEPrivateMessageType.CE_OPERATING_STATUS,
        CE_IMS_VERSION = (byte)CEPrivateMessageType.CE_IMS_VERSION
    }
}
