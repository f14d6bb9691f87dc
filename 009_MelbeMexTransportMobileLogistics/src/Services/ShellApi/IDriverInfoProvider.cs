namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
    using System;

    /// <summary>
    /// Provides access to the current drivers information.
    /// </summary>
    public interface IDriverInfo
    {
        /// <summary>
        /// Identifies the driver record, separate from LoginId.
        /// </summary>
        int DriverId { get; }

        /// <summary>
        /// Driver login id.
        /// </summary>
        int LoginId { get; }

        int PinNumber { get; }

        DateTime LastLogin { get; }

        string DriverName { get; }
    }

    public interface IDriverInfoProvider
    {
        #region Public Methods

        /// <summary>
        /// Returns the current driver's details as one snapshot.
        /// </summary>
        IDriverInfo GetDriverInfo();

        #endregion // Public Methods
    }
}
