namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    /// <summary>
    /// Regional display conventions, from the profile's "Locality" override (0 when unset).
    /// Australia writes the day before the month and uses litres; UnitedStates the month first
    /// and gallons.
    /// </summary>
    public enum Locality
    {
        Australia = 0,
        UnitedStates = 1
    }
}
