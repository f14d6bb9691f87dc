/*
 * The steps of driver login and logout, from disclaimer through odometer entry.
 */
namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public enum LoginStep
    {
        Disclaimer,
        DriverID,
        PIN,
        Odometer,
        Login,
        LogoutOdometer,
        Logout
    }
}
