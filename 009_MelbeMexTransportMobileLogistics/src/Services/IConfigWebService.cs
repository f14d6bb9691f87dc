/*
 * An asynchronous web-service contract that refreshes profiles and registers the device under a
 * profile, using driver, handset and SIM identifiers, with success returned as a bool.
 */
using System.Threading.Tasks;
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
    public interface IConfigWebService
    {
        Task RefreshProfiles();
        Task<bool> RegisterDevice(Profile profile, int driverId, int driverPIN, string IMIE, string ESN, string phoneNumber, string simCardNumbern);
    }
}
