/*
 * Stores profile credentials in the local database, exposing read, save and delete operations as
 * tasks on a connection obtained per call with the caller's cancellation token.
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
  public class ProfileCredentialsService : IProfileCredentialsService
  {
    ILog _log = LogManager.GetLogger(typeof(ProfileService));

    public Task<List<ProfileCredential>> GetProfileCredentialsAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
      return Database.GetConnection(cancellationToken).Table<ProfileCredential>().ToListAsync();
    }

    public Task<int> DeleteProfileCredentialAsync(ProfileCredential profileCredential, CancellationToken cancellationToken = default(CancellationToken))
    {
      return Database.GetConnection(cancellationToken).DeleteAsync(profileCredential);
    }

    public Task<int> DeleteAllProfileCredentialsAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
      // Removes every row in the table in one statement, regardless of profile.
      return Database.GetConnection(cancellationToken).ExecuteAsync("DELETE from PROFILECREDENTIAL");
    }

    public Task<int> SaveProfileCredentialAsync(ProfileCredential profileCredential, CancellationToken cancellationToken = default(CancellationToken))
    {
      // An Id of 0 marks a credential that has not been stored yet, so it is inserted; any other
      // Id updates the existing row.
      if (profileCredential.Id == 0)
      {
      return Database.GetConnection(cancellationToken).InsertAsync(profileCredential);
    }
      else
      {
        return Database.GetConnection(cancellationToken).UpdateAsync(profileCredential);
}
    }
  }
}
