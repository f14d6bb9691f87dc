namespace MelbeMex.Transport.Mobile.Logistics.Data.OverSpeed
{
    /// <summary>
    /// Breach type of an M16 speed zone alert (one byte on the wire): the zone entered and
    /// whether the speed came from GPS or the engine (ECM).
    /// </summary>
    public enum OverspeedAlertTypes : byte
    {
        Zone1Start_GPS = 1,
        Zone1Start_ECM,
        Zone2Start_GPS,
        Zone2Start_ECM,
        Zone3Start_GPS,
        Zone3Start_ECM,
        Zone4Start_GPS,
        Zone4Start_ECM
    }
}
