/*
 * Configures the shared ServiceContainer for this app once per process: it points the container at
 * the Android startup service and at ProfilesActivity, sets boot and device details, and registers
 * the services and view models that activities later resolve. A lock and a flag make repeated or
 * concurrent calls to Startup do the work only once. Registrations take three forms: a bare type,
 * an interface with a factory delegate, and one instance built here. Startup has to run before any
 * activity resolves from the container, since ProfilesActivity does so in a field initializer.
 */
using Android.OS;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Swift.Activities;

namespace MelbeMex.Transport.Mobile.Swift
{
    public static class ServiceRegistrar
    {
        private static readonly ILog _log = Logger.Create(typeof(ServiceRegistrar));

        /// <summary>
        /// Read and written only inside the lock, so a second caller waits for the first to finish
        /// and then returns here.
        /// </summary>
        static bool _initialised = false;
        static object _lockobject = new object();

        public static void Startup()
        {
            lock (_lockobject)
            {
                if (_initialised)
                    return;

                _log.Info("Startup");

                // TestData.All receives the array object SwiftTestData refers to at this moment;
                // assigning a new array to SwiftTestData afterwards does not change TestData.All.
                TestData.All = SwiftTestData;

                ServiceContainer.ServiceType = typeof(AndroidStartupService);
                ServiceContainer.ProfilesActivity = typeof(ProfilesActivity);

                ServiceContainer.ShowLoginOnBoot = false;

                ServiceContainer.Hardware = GenericProtocol.HardwareType.SwiftPal;
                // Build.VERSION.Release is the device's user-visible Android version string.
                ServiceContainer.OperatingSystemVersion = Build.VERSION.Release;


                ServiceContainer.Register<AppSettingsViewModel>();
                // Interfaces get a factory so that resolving them yields the concrete class named
                // here; ProfilesActivity's cast depends on the IProfilesViewModel factory
                // returning a ProfilesViewModel.
                ServiceContainer.Register<IProfileService>(() => new ProfileService());
                ServiceContainer.Register<IProfileCredentialsService>(() => new ProfileCredentialsService());
                ServiceContainer.Register<IConfigWebService>(() => new ConfigWebService());
                ServiceContainer.Register<IProfilesViewModel>(() => new ProfilesViewModel());
                ServiceContainer.Register<ProfileCredentialsViewModel>();
                ServiceContainer.Register<IAddressLookUp>(() => new AddressLookup());
                ServiceContainer.Register<LogisticsViewModel>();
                ServiceContainer.Register<StatusBarViewModel>();
                ServiceContainer.Register<JobsViewModel>();
                ServiceContainer.Register<CreateNewJobViewModel>();
                ServiceContainer.Register<BusJobViewModel>();
                ServiceContainer.Register<PassengerJobViewModel>();
                ServiceContainer.Register<FatigueBreakViewModel>();
                ServiceContainer.Register<DriverPointsViewModel>();
                ServiceContainer.Register<FuelViewModel>();
                ServiceContainer.Register<VehicleUsageViewModel>();
                ServiceContainer.Register<QuestionsViewModel>();
                ServiceContainer.Register<LoginViewModel>();
                ServiceContainer.Register<TripViewModel>();
                ServiceContainer.Register<DeliveryItemsViewModel>();
                ServiceContainer.Register<ProductsViewModel>();
                ServiceContainer.Register<DocumentsViewModel>();
                ServiceContainer.Register<DialogViewModel>();
                ServiceContainer.Register<SummaryViewModel>();
                ServiceContainer.Register<ButtonsViewModel>();
                ServiceContainer.Register<PhoneViewModel>();
                ServiceContainer.Register<JobStateViewModel>();
                ServiceContainer.Register<TrackableAssetsViewModel>();
                ServiceContainer.Register<AppsViewModel>();
                ServiceContainer.Register<AlertViewModel>();
                // AboutViewModel is the one registration given a ready instance, created now
                // during startup instead of through a type or factory.
                ServiceContainer.Register(new AboutViewModel());
                ServiceContainer.Register<NotificationViewModel>();
                ServiceContainer.Register<PalletItemsViewModel>();


                ServiceContainer.Register<PalletItemsViewModel>();
                ServiceContainer.Register<CheckForUpdatesViewModel>();
                ServiceContainer.Register<SafeJourneyViewModel>();
                ServiceContainer.Register<DefectReportViewModel>();
                ServiceContainer.Register<IncidentReportViewModel>();
                ServiceContainer.Register<InspectionViewModel>();
                ServiceContainer.Register<PalletTransferViewModel>();
                ServiceContainer.Register<LegAssetsViewModel>();
                ServiceContainer.Register<FatigueSummaryViewModel>();
                ServiceContainer.Register<FatigueHourHistoryViewModel>();
                ServiceContainer.Register<FatigueFutureBreaksViewModel>();
                ServiceContainer.Register<FatigueBreachesViewModel>();
                ServiceContainer.Register<IAPDeclarationsViewModel>();
                ServiceContainer.Register<IAPDeclareMassViewModel>();
                ServiceContainer.Register<IAPDeclareCommentViewModel>();
                ServiceContainer.Register<MassManagementViewModel>();
                ServiceContainer.Register<MassSchemeViewModel>();
                ServiceContainer.Register<MassHistoryViewModel>();
                ServiceContainer.Register<IPowerService>(() => new PowerService());
                // The network services are written with their Logistics.Services.Network namespace
                // because that namespace is not imported above.
                ServiceContainer.Register<Logistics.Services.Network.IReachabilityService>(() => new Logistics.Services.Network.ReachabilityService());
                ServiceContainer.Register<Logistics.Services.Network.IWifiService>(() => new Logistics.Services.Network.WifiService());

                // Set only after every registration has run, so if one throws the flag stays false
                // and a later call repeats the whole setup.
                _initialised = true;
            }
        }

        /// <summary>
        /// Public and writable; its value matters only at the point where Startup copies it into
        /// TestData.All, and it starts as an empty array.
        /// </summary>
        public static object[] SwiftTestData = new object[0];
    }
}
