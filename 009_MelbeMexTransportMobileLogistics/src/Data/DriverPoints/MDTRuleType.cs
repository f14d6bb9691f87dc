namespace MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints
{
    /// <summary>
    /// What an MDT rule watches; sent by the M16 as a 4-byte integer.
    /// </summary>
    public enum MDTRuleType
    {
        Speeding = 1,
        FuelDeclaredWhilstMoving,
        JobLegCompletationWhilstMoving,
        DriverMessageSentWhilstMoving,
        NoFuelReportWhilstAtFuelStation,
        NoMassDeclarationWhenAtWaypoint
    }
}
