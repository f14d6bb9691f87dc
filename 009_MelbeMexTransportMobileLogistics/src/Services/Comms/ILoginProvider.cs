/*
 * Defines a login provider that signs users in and out with an odometer reading, looks up users
 * who are logged in, and raises an event naming the provider and the LoginResult. It also lists
 * the states a login can be in, including cached and forced-logout variants.
 */
using System;
using MelbeMex.Sys;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    public delegate void LoginStatusChanged(string providerName, LoginResult result);

    public interface
    ILoginProvider : IProvider, IDisposable, IVersion
    {
        void Login(string username, string password, int odometer);

        IUser IsLoggedIn(string username);

        IUser[] UsersLoggedIn();

        void Logout(string username, int odometer);

        void LogoutAllUsers(int odometer);

        event LoginStatusChanged OnLoginStatusChanged;

        bool IsLoginInProcess { get; }

        bool SaveLoginStateBetweenReboots { get; }

        bool IsPretripInProgress { get; }

        void ForceLogout();
    }

    /// <summary>
    /// LoggedIn is the first member, so a default LoginStatus reads as LoggedIn, not LoggedOut.
    /// </summary>
    public enum LoginStatus
    {
        LoggedIn,
        LoggedOut,
        ForcedLoggedOut,
        AwaitingPreTripAnswers,
        AwaitingPostTripAnswers,
        CachedLogin,
        CachedLoginAwaitingPreTrip,
        ForcedLoggedOutBase
    }
}
