/*
 * Defines the root service through which the app reaches the logistics subsystems. These are the
 * profile and login services, pre- and post-trip questions, GPS, and the Mcc comms service. They
 * also include domain models for jobs, lists, fatigue, mass, fuel, defects, incidents and
 * documents, and device integrations such as M16, NEC and the speaker. Initialised and
 * OnInitialised show whether start-up has finished. A separate address lookup returns its result
 * through a callback instead of a return value.
 */
using System.Collections.Generic;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;
using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
    /// <summary>
    /// Hands over the Android IBinder received when a bound service connects.
    /// </summary>
    public delegate void ServiceConnected(Android.OS.IBinder binder);
    /// <summary>
    /// The callback carries addressFor back alongside the address, so one callback can serve
    /// several lookups and tell them apart.
    /// </summary>
    public delegate void AddressFound(string address, object addressFor);

    public interface IAddressLookUp
    {
        void GetAddress(double latitude, double longitude, AddressFound callback, object addressFor);
    }

    public delegate void LogisticsInitialised();
    public interface ILogisticsService
    {
        bool Initialised { get; }
        CurrentProfileService CurrentProfile { get; }
        LoginService LoginService { get; }
        /// <summary>
        /// Pre-trip and post-trip share the IPreTripService type; its IsPreTrip property tells the
        /// two instances apart.
        /// </summary>
        IPreTripService PreTrip { get; }
        IPreTripService PostTrip { get; }
        IGpsService Gps { get; }
        InterfaceCommsService Mcc { get; }

        IFatigueModel FatigueModel { get; }
        IJobsModel JobsModel { get; }
        IListModel ListModel { get; }
        IStatusModel StatusModel { get; }
        IPhoneModel PhoneModel { get; }
        IJobStateModel JobStateModel { get; }
        TrackableAssetsModel TrackableAssetsModel { get; }
        IMassModel MassModel { get; }
        IFuelModel FuelModel { get; }

        IM16Service M16 { get; }
        INECComs NEC { get; }
        IDriverPoints DriverPoints { get; }
        IIAPModel IAPModel { get; }
        IMapsModel MapsModel { get; }
        IAppLauncherModel AppLauncherModel { get; }
        AlertModel AlertModel { get; }
        NotificationModel NotificationModel { get; }
        SafeJourneyModel SafeJourneyModel { get; }
        DefectReportModel DefectReportModel { get; }
        IncidentReportModel IncidentReportModel { get; }

        BusPrintModel BusPrintModel { get; }
        bool HasCommsReceivedData { get; }
        Speaker4000 Speaker { get; }
        void LogCommsData(string message);

        /// <summary>
        /// Summary providers are exposed as one ISummary list so callers can iterate them
        /// uniformly.
        /// </summary>
        List<ISummary> SummaryModels { get; }
        TrackingModel Tracking { get; }

        DocumentsModel DocumentsModel { get; }

        event LogisticsInitialised OnInitialised;
    }
}
