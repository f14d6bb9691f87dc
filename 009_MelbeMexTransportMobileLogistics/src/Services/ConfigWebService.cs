/*
 * Talks to the remote configuration web service to keep the local profile list in step with the
 * server and to register a device against a profile. RefreshProfiles sends every stored
 * credential, then updates or creates one profile per returned item, matched by title, and deletes
 * local profiles the server no longer lists. RegisterDevice sends the same credentials together
 * with driver and handset details and stores the returned identity on the profile. Both run inside
 * a background task that blocks on the profiles view model's async calls, and both notify that
 * view model when the selected profile is affected.
 */
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.MobileLogisticsClient;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
    public class ConfigWebService : IConfigWebService
    {
        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ConfigWebService));

        /// <summary>
        /// Null when the container cannot resolve it; RefreshProfiles then does nothing, and
        /// RegisterDevice fails.
        /// </summary>
        private ProfileCredentialsViewModel _profileCredentialsViewModel;
        /// <summary>
        /// Resolved by the field initializer, which runs before the constructor body.
        /// </summary>
        protected readonly IProfilesViewModel _profilesViewModel = ServiceContainer.Resolve<IProfilesViewModel>();

        protected MobileLogisticsClient.MobileLogisticsClient _service;

        const string DefaultServiceUrl = "http://config.example/Admin.ConfigWebService/MobileLogisticsClient.asmx";

        public ConfigWebService()
        {
            _service = new MobileLogisticsClient.MobileLogisticsClient();

            _service.Url = DefaultServiceUrl;

            try
            {
                _profileCredentialsViewModel = ServiceContainer.Resolve<ProfileCredentialsViewModel>();
            }
            catch
            {
                _profileCredentialsViewModel = null;
            }
        }

        #region IConfigWebService Members

        public Task RefreshProfiles()
        {
            // Runs on the thread pool and blocks on each async call with Wait. Every exception is
            // logged and swallowed, so the returned task completes without faulting.
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    if ( _profileCredentialsViewModel == null )
                        return;

                    // Credentials are reloaded on each refresh, so newly stored credentials are
                    // included.
                    _profileCredentialsViewModel.LoadProfileCredentialsAsync().Wait();
                    var credentials = new List<MobileLogisticsProfileListCredential>();
                    foreach (var credential in _profileCredentialsViewModel.ProfileCredentials)
                    {
                        credentials.Add(new MobileLogisticsProfileListCredential
                        {
                            Username = credential.Key,
                            Password = credential.Password
                        });
                    }

                    var credentialsArray = credentials.ToArray();

                    // A single request carries every credential, and the returned items drive all
                    // the updates below.
                    var items = _service.GetProfileList(credentialsArray);


                    // Starts as a copy of all local profiles; each profile matched by a returned
                    // item is removed from it, and whatever remains afterwards is deleted.
                    var savedProfiles = new List<Profile>();

                    var configProfiles = _profilesViewModel.Profiles;

                    foreach (var profile in configProfiles)
                    {
                        savedProfiles.Add(profile);
                    }

                    if (items != null && items.Length > 0)
                    {
                        foreach (var profileItem in items)
                        {
                            // Matching is by exact title; an unmatched item becomes a new profile
                            // with Id 0.
                            var existingProfile = configProfiles.Find(p => p.Title == (profileItem.Name));
                            if (existingProfile != null)
                                savedProfiles.Remove(existingProfile);
                            else
                                existingProfile = new Profile { Id = 0 };

                            existingProfile.Title = profileItem.Name;
                            existingProfile.MccAddress = profileItem.MCCAddress;
                            // int.Parse throws on a non-numeric port, which ends the whole
                            // refresh: profiles saved up to that point stay saved, and no
                            // deletions run.
                            existingProfile.MccPort = int.Parse(profileItem.MCCPort);

                            _profilesViewModel.SaveProfileAsync(existingProfile).Wait();

                            // If the saved profile is the selected one, the view model is notified
                            // through SelectedProfileUpdated.
                            if (_profilesViewModel.SelectedProfile != null && _profilesViewModel.SelectedProfile.Title == existingProfile.Title)
                            {
                                _profilesViewModel.SelectedProfileUpdated();
                            }
                        }
                    }

                    //Not in profiles in config anymore, remove
                    foreach (var savedProfile in savedProfiles)
                    {
                        // With local profiles A, B and C and returned items A, C and D, A and C
                        // are updated, D is created, and only B reaches this loop.
                        _log.DebugFormat("deleting profile {0} with id {1}", savedProfile.Title, savedProfile.Id);
                        _profilesViewModel.DeleteProfileAsync(savedProfile).Wait();

                        // Deleting the selected profile also clears the selection.
                        if ( _profilesViewModel.SelectedProfile != null && _profilesViewModel.SelectedProfile.Title == savedProfile.Title )
                        {
                            _profilesViewModel.SelectedProfile = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                }
            });
        }

        /// <summary>
        /// Returns an unstarted task, so the caller must Start it before awaiting it. The task
        /// faults with the server's error text or with any failure below, and yields true only
        /// after the returned identity has been saved on the profile.
        /// </summary>
        public Task<bool> RegisterDevice(Profile profile, int driverId, int driverPIN, string IMIE, string ESN, string phoneNumber, string simCardNumber)
        {
            return new Task<bool>(() =>
                {

                    RegisterDeviceResponse result = null;
                    try
                    {
                        if (this._profileCredentialsViewModel == null)
                            throw new Exception("Error registering device - no credential view model");

                        var credentials = new List<MobileLogisticsProfileListCredential>();
                        // Credentials are loaded only if none are loaded yet, unlike
                        // RefreshProfiles, which always reloads them.
                        if (_profileCredentialsViewModel.ProfileCredentials == null)
                        {
                            _profileCredentialsViewModel.LoadProfileCredentialsAsync().Wait();
                        }

                        foreach (var credential in _profileCredentialsViewModel.ProfileCredentials)
                        {
                            credentials.Add(new MobileLogisticsProfileListCredential
                            {
                                Username = credential.Key,
                                Password = credential.Password
                            });
                        }

                        var credentialsArray = credentials.ToArray();

                        _log.InfoFormat("Start Registration for driver {0} on imei {1}", driverId, IMIE);

                        result =
                            _service.RegisterDevice(credentialsArray,
                                                    (int) MobileLogisticsRegistrationType.LogisticsProfile,
                                                    profile.Title, driverId, driverPIN,
                                                    IMIE, ESN, phoneNumber, simCardNumber);


                        // An empty Error means success, but the identity must still carry a serial
                        // number and positive mobile and vehicle ids before anything is saved.
                        if (String.IsNullOrEmpty(result.Error))
                        {
                            if (String.IsNullOrEmpty(result.MobileLogisticsIdentity.SerialNumber.ToString()))
                                throw new Exception("Error registering device - no serial number returned");
                            if (result.MobileLogisticsIdentity.MobileId <= 0)
                                throw new Exception("Error registering device - no mobile id returned");
                            if (result.MobileLogisticsIdentity.VehicleId <= 0)
                                throw new Exception("Error registering device - no vehicle id returned");

                            profile.UnitSerialNumber = result.MobileLogisticsIdentity.SerialNumber.ToString();
                            profile.MobileId = result.MobileLogisticsIdentity.MobileId;
                            profile.UnitId = result.MobileLogisticsIdentity.VehicleId;
                            // FleetId is stored without any check.
                            profile.FleetId = result.MobileLogisticsIdentity.FleetId;
                            this._profilesViewModel.SaveProfileAsync(profile).Wait();
                            _log.InfoFormat("Registration complete driver {0} new vehicle {1} on fleet {2}", 
                                                    driverId, 
						    profile.UnitId,
                                                    profile.FleetId);

                            // Here the selection is matched by Id, whereas RefreshProfiles matches
                            // it by title.
                            if ( _profilesViewModel.SelectedProfile != null && _profilesViewModel.SelectedProfile.Id == profile.Id )
                                _profilesViewModel.SelectedProfileRegistered();
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Error registering device");
                        _log.Error(ex);
                        // throw ex rethrows the same exception object but resets its stack trace
                        // to this point.
                        throw ex;
                    }

                    // Reached only when the call returned without throwing; a non-empty server
                    // Error is logged and turned into a fault carrying that text.
                    if ( result != null && !String.IsNullOrEmpty(result.Error) )
                    {
                        _log.Error(result.Error);
                        throw new Exception(result.Error);
                    }

                    return true;
                });
        }

        #endregion
    }
}
