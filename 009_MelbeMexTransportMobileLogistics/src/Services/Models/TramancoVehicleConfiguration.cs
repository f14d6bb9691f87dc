namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    /// <summary>
    /// Vehicle category reported by Tramanco scales with a mass declaration (MassModel.UpdateScalesValues).
    /// </summary>
    public enum TramancoVehicleConfiguration
    {
        TRUCK_DOG = 1
    }
}
