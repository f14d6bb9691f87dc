namespace MelbeMex.Transport.Mobile.Logistics.Data.Mass
{
    /// <summary>
    /// Result of validating a vehicle's declared mass; NONE means no validation was made.
    /// </summary>
    public enum MassValidations
    {
        NONE,
        Valid,
        Warnings,
        Error
    }
}
