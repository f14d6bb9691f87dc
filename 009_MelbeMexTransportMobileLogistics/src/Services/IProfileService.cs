/*
 * An asynchronous store for profiles and their overrides. Profiles can be listed, saved, and
 * deleted singly or all together. Overrides can be read or deleted for a given profile, saved,
 * deleted singly, or deleted all together. Each method takes an optional CancellationToken that
 * defaults to one that never cancels, and the write methods return an int.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
    public delegate void ProfileServiceChanged();
    public interface IProfileService
    {
        Task<List<Profile>> GetProfilesAsync(CancellationToken cancellationToken = new CancellationToken());
        Task<int> DeleteProfileAsync(Profile profile, CancellationToken cancellationToken = new CancellationToken());
        Task<int> DeleteAllProfilesAsync(CancellationToken cancellationToken = new CancellationToken());
        Task<int> SaveProfileAsync(Profile profile, CancellationToken cancellationToken = new CancellationToken());

        Task<List<Override>> GetProfileOverridesAsync(Profile profile, CancellationToken cancellationToken = new CancellationToken());

        Task<int> DeleteOverrideAsync(Override item, CancellationToken cancellationToken = new CancellationToken());
        Task<int> DeleteAllOverridesAsync(CancellationToken cancellationToken = new CancellationToken());

        /// <summary>
        /// Removes only the overrides tied to the given profile, whereas DeleteAllOverridesAsync
        /// takes no profile.
        /// </summary>
        Task<int> DeleteProfilesOverridesAsync(Profile profile, CancellationToken cancellationToken = new CancellationToken());

        Task<int> SaveOverrideAsync(Override item, CancellationToken cancellationToken = new CancellationToken());
    }
}
