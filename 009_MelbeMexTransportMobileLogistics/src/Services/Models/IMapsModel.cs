/*
 * Exposes the name of the package used for navigation maps.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public interface IMapsModel
    {
        string NavigationMapPackage { get; }
    }
}
