namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    using Data;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Threading.Tasks;

    /// <summary>
    /// Raises PropertyChanged so bound views follow the profile, selection and edit changes.
    /// </summary>
    public interface IProfilesViewModel : INotifyPropertyChanged
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the profiles.
        /// </summary>
        /// <value>The profiles.</value>
        List<Profile> Profiles { get; set; }

        /// <summary>
        /// Gets or sets the selected profile.
        /// </summary>
        /// <value>The selected profile.</value>
        Profile SelectedProfile { get; set; }

        /// <summary>
        /// Gets or sets the edit profile.
        /// </summary>
        /// <value>The edit profile.</value>
        Profile EditProfile { get; set; }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Loads the profiles.
        /// </summary>
        Task LoadProfilesAsync();

        /// <summary>
        /// Save a profile.
        /// </summary>
        Task<Profile> SaveProfileAsync(Profile profile);

        /// <summary>
        /// Gets the profile overrides.
        /// </summary>
        /// <param name="profile">Profile.</param>
        Task<List<Override>> GetProfileOverridesAsync(Profile profile);

        /// <summary>
        /// Returns the saved override, which callers should use in place of the argument.
        /// </summary>
        Task<Override> SaveOverrideAsync(Override item);

        /// <summary>
        /// Removes the profile; its overrides are handled separately through DeleteOverrideAsync.
        /// </summary>
        Task DeleteProfileAsync(Profile profile);

        Task DeleteOverrideAsync(Override item);

        /// <summary>
        /// Call after SelectedProfile has changed so dependants can react.
        /// </summary>
        void SelectedProfileUpdated();

        /// <summary>
        /// Call once the selected profile is registered with the backend.
        /// </summary>
        void SelectedProfileRegistered();

        /// <summary>
        /// Gets the min version that this device should have for the current profile
        /// </summary>
        /// <value>The get current profile minimum version.</value>
        Tuple<int, int> GetCurrentProfileMinVersion { get; }

        #endregion Public Methods
    }
}
