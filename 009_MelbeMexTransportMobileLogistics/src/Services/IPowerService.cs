/*
 * Holds the device power state: screen interactivity, power-save mode (nullable, so it can be
 * unknown), charging and battery percentage. It raises one change event for each, passing the
 * service itself so handlers read the new values from it.
 */
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
    public delegate void PowerServiceEvent(IPowerService powerService);
    public interface IPowerService
    {
        bool IsInteractive { get; set; }
        bool? IsPowerSaveMode { get; set; }
        Charging IsCharging { get; }
        int BatteryPercentage { get; }

        void UpdateBattery(Charging charging, int batteryPercentage);

        event PowerServiceEvent OnInteractiveChanged;
        event PowerServiceEvent OnPowerSaveModeChanged;
        event PowerServiceEvent OnChargingChanged;
        event PowerServiceEvent OnBatteryLevelChanged;
    }
}
