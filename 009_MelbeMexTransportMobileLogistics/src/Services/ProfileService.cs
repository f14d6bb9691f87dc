/*
 * Persists profiles and their overrides in the local database, each operation returning the task
 * from a connection obtained per call with the caller's cancellation token. Overrides are linked
 * to a profile by ProfileId. Deleting a profile does not remove its overrides;
 * DeleteProfilesOverridesAsync must be called for that. The save methods choose between insert and
 * update from the Id.
 */
using log4net;

using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
  public class ProfileService : IProfileService
  {
    ILog _log = LogManager.GetLogger(typeof(ProfileService));

    public Task<List<Profile>> GetProfilesAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
      return Database.GetConnection(cancellationToken).Table<Profile>().ToListAsync();
    }

    public Task<int> DeleteProfileAsync(Profile profile, CancellationToken cancellationToken = default(CancellationToken))
    {
      return Database.GetConnection(cancellationToken).DeleteAsync(profile);
    }

    public Task<int> DeleteAllProfilesAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
      return Database.GetConnection(cancellationToken).ExecuteAsync("DELETE from PROFILE");
    }

    public Task<int> SaveProfileAsync(Profile profile, CancellationToken cancellationToken = default(CancellationToken))
    {
      Task<int> task = null;
      // Id 0 means the profile is new and is inserted; a nonzero Id updates the stored row.
      if (profile.Id == 0)
      {
        task = Database.GetConnection(cancellationToken).InsertAsync(profile);
    }
      else
    {
        task = Database.GetConnection(cancellationToken).UpdateAsync(profile);
    }

      return task;
    }

    public Task<List<MelbeMex.Transport.Mobile.Logistics.Data.Override>> GetProfileOverridesAsync(Profile profile, CancellationToken cancellationToken = default(CancellationToken))
    {
      // The filter compares against the profile's Id, so an unsaved profile with Id 0 matches only
      // overrides whose ProfileId is 0.
      return Database.GetConnection(cancellationToken).Table<Data.Override>().Where(c => c.ProfileId == profile.Id).ToListAsync();
    }

    public Task<int> DeleteOverrideAsync(MelbeMex.Transport.Mobile.Logistics.Data.Override item, CancellationToken cancellationToken = default(CancellationToken))
    {
      return Database.GetConnection(cancellationToken).DeleteAsync(item);
    }

    public Task<int> DeleteAllOverridesAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
      // Deletes the overrides of every profile, not just one.
      return Database.GetConnection(cancellationToken).ExecuteAsync("DELETE from OVERRIDE");
    }

    public Task<int> DeleteProfilesOverridesAsync(Profile profile, CancellationToken cancellationToken = default(CancellationToken))
    {
      // The ? placeholder is bound to profile.Id, so only that profile's overrides are deleted.
      return Database.GetConnection(cancellationToken).ExecuteAsync("DELETE from OVERRIDE where ProfileId = ?", profile.Id);
    }


    public Task<int> SaveOverrideAsync(Data.Override item, CancellationToken cancellationToken = default(CancellationToken))
    {
      // Same rule as SaveProfileAsync: Id 0 inserts, anything else updates.
      if (item.Id == 0)
      {
        return Database.GetConnection(cancellationToken).InsertAsync(item);
    }
      else
    {
        return Database.GetConnection(cancellationToken).UpdateAsync(item);
    }
    }
  }
}
