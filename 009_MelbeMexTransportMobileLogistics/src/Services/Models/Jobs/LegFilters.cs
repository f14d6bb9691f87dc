/*
 * Options for filtering legs, including bin pickups, and for ordering bin legs by sequence or by
 * closeness.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs
{
    public enum BinLegFilter
    {
        ActivePickups,
        CompletedPickups,
        CompletedPickupsWeighbridge,
        AdhocPickups
    }

    public enum BinLegSort
    {
        Sequence,
        Closest
    }

    public enum LegFilter
    {
        All,
        Active,
        Completed
    }
}
