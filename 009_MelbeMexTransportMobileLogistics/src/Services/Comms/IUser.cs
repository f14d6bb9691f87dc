/*
 * A read-only view of a user: name, password and an untyped authentication cookie.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    public interface IUser
    {
        string UserName { get; }
        string Password { get; }
        object AuthenticationCookie { get; }
    }
}
