/*
 * An asynchronous store for saved profile credentials: list them, save one, delete one or delete
 * all. Each method takes an optional CancellationToken that defaults to new CancellationToken(),
 * which never cancels, and the write methods return an int.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
    public delegate void ProfileCredentialsServiceChanged();
    public interface IProfileCredentialsService
    {
        Task<List<ProfileCredential>> GetProfileCredentialsAsync(CancellationToken cancellationToken = new CancellationToken());
        Task<int> DeleteProfileCredentialAsync(ProfileCredential profileCredential, CancellationToken cancellationToken = new CancellationToken());//Deletes the ProfileCredential
        Task<int> DeleteAllProfileCredentialsAsync(CancellationToken cancellationToken = new CancellationToken());
        Task<int> SaveProfileCredentialAsync(ProfileCredential profileCredential, CancellationToken cancellationToken = new CancellationToken());
    }
}
