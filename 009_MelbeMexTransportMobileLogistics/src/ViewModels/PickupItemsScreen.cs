/*
 * Chooses which item screen is shown: pickup, exchange or returns.
 */
namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public enum PickupItemsScreen
    {
        Pickup,
        Exchange,
        Returns,
    }
}
