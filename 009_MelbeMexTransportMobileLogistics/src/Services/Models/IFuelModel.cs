/*
 * Describes fuel reporting: a nominated usage target, current trip total, average and last-trip
 * usage, and events for engine data and target changes, reusing the M16 engine data delegate.
 */
using System;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public delegate void FuelBurnRateTargetChanged();

    public interface IFuelModel
    {
        float NominatedFuelUsage { get; }

        int CurrentTripTotalFuel { get; }

        event EngineDataUpdated OnEngineDataForFuel;

        event FuelBurnRateTargetChanged OnFuelBurnRateTargetChanged;

        double GetAvgFuelUsage(DateTime date);

        double GetLastTripFuelUsage();
    }
}
