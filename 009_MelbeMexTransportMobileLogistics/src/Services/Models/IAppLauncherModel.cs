/*
 * Exposes the package names the launcher may start, with an event carrying the updated list.
 */
using System;
using System.Collections.Generic;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public interface IAppLauncherModel
    {
        List<string> AllowedPackages { get; }

        event Action<List<string>> AllowedPackagesUpdated;
    }
}
