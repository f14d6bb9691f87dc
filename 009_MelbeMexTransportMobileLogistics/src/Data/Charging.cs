namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    /// <summary>
    /// How the device battery is being charged; None when it is not plugged in.
    /// </summary>
    public enum Charging
    {
        None,
        ChargingAC,
        ChargingUSB,
        ChargingWireless
    }
}
