/*
 * Builds a diagnostic screen that shows device, build, GPS, phone, satellite modem, communications
 * and profile status, each as a labelled "Name : value" text line. OnResume looks up every
 * TextView and fills in the build facts. It then calls ViewModelInitialised, which refreshes every
 * line from AboutViewModel and the selected profile and hides groups of lines by feature flags and
 * hardware type. After that, AboutViewModel's PropertyChanged event drives updates: each property
 * name is mapped to one refresh method, which runs on the UI thread through RunOnUiThread. The
 * WiFi line is fed by the reachability service's connection event. OnPause detaches the busy,
 * property and reachability handlers, so live updates only arrive while the screen is in the
 * foreground.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Telephony;
using Android.Views;
using Android.Widget;
using Java.Text;
using Java.Util;
using log4net;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Activities
{
    /// <summary>
    /// NoHistory keeps this activity out of the back stack, so Android finishes it once the user
    /// navigates away and it is not returned to with Back.
    /// </summary>
    [Activity(NoHistory = true)]
    public class AboutActivity : BaseActivity
    {
        /// <summary>
        /// Every TextView field is null until GetTextViews runs in OnResume and is looked up again
        /// on each resume. All refresh methods write to these fields, so none of them may run
        /// before GetTextViews.
        /// </summary>
        private TextView aboutAlarmCount;
        private TextView aboutAndroidVersion;
        private TextView aboutConfig;
        private TextView aboutCurrentAlarm;
        private TextView aboutDeviceID;
        private TextView aboutFleetId;
        private TextView aboutFirmwareVersion;
        private TextView aboutGPRSActive;
        private TextView aboutGPSAntenna;
        private TextView aboutGPSFix;
        private TextView aboutGPSFixTime;
        private TextView aboutGPSSatelliteCount;
        private TextView aboutGpsUpdateRate;
        private TextView aboutIAPQueueSize;
        private TextView aboutIdpPacketCount;
        private TextView aboutIdpPacketReceived;
        private TextView aboutIdpPacketSent;
        private TextView aboutIgnition;
        private TextView aboutIMEI;
        private TextView aboutInput1;
        private TextView aboutInput2;
        private TextView aboutInput3;
        private TextView aboutInput4;
        private TextView aboutInternalBattery;
        private TextView aboutIridiumQueue;
        private TextView aboutKeepAlive;
        private TextView aboutListenerAddress;
        private TextView aboutM16AckReceived;
        private TextView aboutM16KeepAlive;
        private TextView aboutM16PacketReceived;
        private TextView aboutM16PacketReceivedType;
        private TextView aboutM16PacketSent;
        private TextView aboutM16QueueSize;
        private TextView aboutMccAddress;
        private TextView aboutNecPacketReceived;
        private TextView aboutNecPacketSent;
        private TextView aboutMessageQueue;
        private TextView aboutMotionState;
        private TextView aboutNetwork;
        private TextView aboutPacketAck;
        private TextView aboutPacketReceived;
        private TextView aboutPacketSent;
        private TextView aboutPerformanceLogging;
        private TextView aboutPhoneState;
        private TextView aboutProfileName;
        private TextView aboutReleaseDate;
        private TextView aboutSatMessageQueue;
        private TextView aboutSatelliteIMEI;
        private TextView aboutSatelliteMCCRxdActive;
        private TextView aboutSatelliteMCCTxdActive;
        private TextView aboutSatelliteMOFlags;
        private TextView aboutSatelliteMOMSN;
        private TextView aboutSatelliteMOStatus;
        private TextView aboutSatelliteMTFlags;
        private TextView aboutSatelliteMTLength;
        private TextView aboutSatelliteMTMSN;
        private TextView aboutSatelliteMTQueued;
        private TextView aboutSatelliteMTStatus;
        private TextView aboutSatelliteModemPresent;
        private TextView aboutSatelliteSignalStrength;
        private TextView aboutSatelliteState;
        private TextView aboutSerialNumber;
        private TextView aboutSignalStrength;
        private TextView aboutSimCard;
        private TextView aboutSimCardSlot;
        private TextView aboutStatus;
        private TextView aboutTrackingRate;
        private TextView aboutTrailerHistory;
        private TextView aboutTrailers;
        private TextView aboutVehicleId;
        private TextView aboutVehicleName;
        private TextView aboutVersion;
        private TextView aboutWifi;
        private TextView aboutIMSVersion;
        private TextView aboutIAPVersion;
        private TextView aboutHardwareVersion;
        private TextView aboutModemVersion;
        private TextView aboutCPLDVersion;
        private TextView aboutObm;
        /// <summary>
        /// Resolved in ViewModelInitialised and set back to null if resolving or subscribing
        /// throws. OnPause relies on that null to skip unsubscribing.
        /// </summary>
        private IReachabilityService _reachabilityService;
        private readonly ILog _log = LogManager.GetLogger(typeof(AboutActivity));

        /// <summary>
        /// Both view models are resolved once, when the activity instance is constructed. Many
        /// refresh methods show "Unknown" while SelectedProfile is null.
        /// </summary>
        private readonly IProfilesViewModel _profilesViewModel = ServiceContainer.Resolve<IProfilesViewModel>();
        private readonly AboutViewModel _aboutViewModel = ServiceContainer.Resolve<AboutViewModel>();
        /// <summary>
        /// The locality is read once at construction, and every date on this screen is formatted
        /// with it, from the release date to the packet timestamps.
        /// </summary>
        Data.Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

        /// <summary>
        /// The indeterminate progress feature is requested before base.OnCreate and
        /// SetMainContentLayout, because Android accepts window features only before content is
        /// added. The spinner then starts hidden until UpdateBusyState reflects the real busy
        /// state.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            RequestWindowFeature(WindowFeatures.IndeterminateProgress);
            base.OnCreate(bundle);
            SetProgressBarIndeterminateVisibility(false);
            SetMainContentLayout(Resource.Layout.AboutLayout);
        }

        /// <summary>
        /// The order matters. Views are looked up first, because every later step writes to them.
        /// The busy handler is attached and then synced once with the current state.
        /// PropertyChanged is attached before the initial fill, so a change raised during the fill
        /// is still queued to the UI thread.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            GetTextViews();

            _jobsViewModel.IsBusyChanged += ViewModelOnIsBusyChanged;
            UpdateBusyState();

            // Hides the shared button bar while this screen is in front.
            ServiceContainer.Resolve<ButtonsViewModel>().ButtonsVisible = false;

            _aboutViewModel.PropertyChanged += AboutViewModel_PropertyChanged;

            var tvVersion = FindViewById<TextView>(Resource.Id.aboutVersion);
            // VersionName is the version string declared for the installed package, read through
            // the package manager.
            string version =
                ApplicationContext.PackageManager.GetPackageInfo(ApplicationContext.PackageName,
                    0).VersionName;
            tvVersion.Text = string.Format("Version: {0}", version);

            var txtRelease = FindViewById<TextView>(Resource.Id.aboutReleaseDate);
            // The release date is taken from the modification time of the classes.dex entry inside
            // the installed APK at SourceDir. Any exception, such as a missing entry or an I/O
            // error, leaves the line as "Released: Unknown".
            try
            {
                var ze = new Java.Util.Zip.ZipFile(ApplicationContext.PackageManager.GetApplicationInfo(ApplicationContext.PackageName, 0).SourceDir);
                // ZipEntry.Time is in milliseconds since the epoch, which is the unit the Java
                // Date constructor takes.
                var time = ze.GetEntry("classes.dex").Time;
                var date = new Date(time);
                // Formats with the locality's short day-month-year pattern, so only the date and
                // no time of day appears.
                var format = new SimpleDateFormat(Utility.GetDateTimeFormatString(
                    locality,
                    DateTimeFormatType.ShortDayMonthYear));
                // aboutReleaseDate and txtRelease refer to the same view id, so the success and
                // failure paths write to the same line.
                SetText(aboutReleaseDate, "Released", format.Format(date));
                ze.Close();
            }
            catch (Exception)
            {
                txtRelease.Text = "Released: Unknown";
            }

            // Shows the Android release string followed by the SDK level in brackets.
            aboutAndroidVersion.Text = string.Format("Android Version: {0} ({1})",Build.VERSION.Release, Build.VERSION.SdkInt);

            var tvCopyright = FindViewById<TextView>(Resource.Id.aboutCopyright);
            tvCopyright.Text = string.Format("Copyright: {0}", DateTime.Now.Year);

            ViewModelInitialised();
        }

        /// <summary>
        /// Runs from OnResume and again whenever the view model raises "Initialised". It refreshes
        /// every line and then applies the visibility rules. Visibility is decided here rather than
        /// in the layout because it depends on view model flags and on the hardware type.
        /// </summary>
        private void ViewModelInitialised()
        {
            MessageQueueChanged();

            SatMessageQueueChanged();

            IridiumQueueChanged();

            MccPacketReceived();

            MccPacketAck();

            MccPacketSent();

            MccKeepAliveChanged();

            GpsRateChanged();

            Gps_LocationChanged();

            TrackingChanged();

            ProfileChanged();

            M16_OnM16VersionNumber();

            M16_OnInputStatusChanged();

            M16_OnSatellilteStateChange();

            M16_OnM16CommsUpdate();

            M16_OnKeepAliveChanged();

            M16_OnListenerAddress();

            PhoneModel_OnGprsActiveChanged();

            PhoneModel_OnSignalStrengthChanged();

            PhoneModel_OnSimCardChanged();

            PhoneProvider_NetworkChanged();

            PhoneProvider_PhoneStateChanged();

            PhoneProvider_ImeiNumberUpdated();

            ProcessOperationalStatus();

            VehicleNameChanged();

            M16_OnPacketSentOrRecieved();

            Nec_OnPacketSentOrRecieved();

            IdpMessageQueueCount();

            // The tracking rate line appears only when the view model reports tracking.
            if (_aboutViewModel.HasTracking)
                aboutTrackingRate.Visibility = ViewStates.Visible;
            else
                aboutTrackingRate.Visibility = ViewStates.Gone;

            // The phone group covers the SIM slot, signal strength, GPRS, phone state, network and
            // IMEI lines.
            if (_aboutViewModel.HasPhoneModel)
                SetPhoneTextViewsVisibility(ViewStates.Visible);
            else
                SetPhoneTextViewsVisibility(ViewStates.Gone);

            // The satellite group includes the satellite and Iridium queue lines as well as the
            // modem fields.
            if (_aboutViewModel.IsSatelliteModemUsed)
                SetSatelliteTextViewsVisibility(ViewStates.Visible);
            else
                SetSatelliteTextViewsVisibility(ViewStates.Gone);

            UpdateVersionSerialNumbers();

            // The device ID shown is the Android ID returned by the GetAndroidID extension.
            string androidID = this.GetAndroidID();
            SetText(aboutDeviceID, "Device ID", androidID);

            // If resolving the service, attaching the handler or making the first call throws, the
            // WiFi line is hidden and the service is left null. The direct call fills the line
            // from the current state without waiting for the next connection event.
            try
            {
                _reachabilityService = ServiceContainer.Resolve<IReachabilityService>();
                _reachabilityService.CurrentProfileConnectionChanged += CurrentProfileConnectionChanged;
                CurrentProfileConnectionChanged(_reachabilityService.IsCurrentProfileConnected);
            }
            catch
            {
                _reachabilityService = null;
                aboutWifi.Visibility = ViewStates.Gone;
            }

            // The IAP lines (IAP and IMS versions, IAP queue, OBM, alarm count, current alarm and
            // status) are shown or hidden together.
            if (_aboutViewModel.IsIapEnabled)
            {
                aboutIAPVersion.Visibility = ViewStates.Visible;
                aboutIMSVersion.Visibility = ViewStates.Visible;
                aboutIAPQueueSize.Visibility = ViewStates.Visible;
                aboutObm.Visibility = ViewStates.Visible;
                aboutAlarmCount.Visibility = ViewStates.Visible;
                aboutCurrentAlarm.Visibility = ViewStates.Visible;
                aboutStatus.Visibility = ViewStates.Visible;
                // If the IAP declarations view model cannot be resolved or read, the exception is
                // swallowed and the OBM line keeps whatever text it already had.
                try
                {
                    var iapDeclsViewModel = ServiceContainer.Resolve<IAPDeclarationsViewModel>();
                    SetText(aboutObm, "OBM", iapDeclsViewModel.IsOBM ? "On" : "Off");
                }
                catch
                {
                }
                
            }
            else
            {
                aboutIAPVersion.Visibility = ViewStates.Gone;
                aboutIMSVersion.Visibility = ViewStates.Gone;
                aboutIAPQueueSize.Visibility = ViewStates.Gone;
                aboutObm.Visibility = ViewStates.Gone;
                aboutAlarmCount.Visibility = ViewStates.Gone;
                aboutCurrentAlarm.Visibility = ViewStates.Gone;
                aboutStatus.Visibility = ViewStates.Gone;
            }

            // On FMS3G hardware, the hardware, modem and CPLD versions, the IDP, NEC and M16
            // communication lines, the I/O inputs, ignition, motion, SIM, battery, antenna and
            // firmware lines are hidden. No else branch exists, so on other hardware these lines
            // keep the visibility they already have.
            if (ServiceContainer.Hardware == HardwareType.FMS3G)
            {
                aboutHardwareVersion.Visibility = ViewStates.Gone;
                aboutModemVersion.Visibility = ViewStates.Gone;
                aboutCPLDVersion.Visibility = ViewStates.Gone;
                aboutIdpPacketCount.Visibility = ViewStates.Gone;
                aboutIdpPacketReceived.Visibility = ViewStates.Gone;
                aboutIdpPacketSent.Visibility = ViewStates.Gone;
                aboutNecPacketReceived.Visibility = ViewStates.Gone;
                aboutNecPacketSent.Visibility = ViewStates.Gone;
                aboutListenerAddress.Visibility = ViewStates.Gone;
                aboutM16AckReceived.Visibility = ViewStates.Gone;
                aboutM16KeepAlive.Visibility = ViewStates.Gone;
                aboutM16PacketReceived.Visibility = ViewStates.Gone;
                aboutM16PacketReceivedType.Visibility = ViewStates.Gone;
                aboutM16PacketSent.Visibility = ViewStates.Gone;
                aboutM16QueueSize.Visibility = ViewStates.Gone;
                aboutIgnition.Visibility = ViewStates.Gone;
                aboutMotionState.Visibility = ViewStates.Gone;
                aboutSimCard.Visibility = ViewStates.Gone;
                aboutInternalBattery.Visibility = ViewStates.Gone;
                aboutGPSAntenna.Visibility = ViewStates.Gone;
                aboutInput1.Visibility = ViewStates.Gone;
                aboutInput2.Visibility = ViewStates.Gone;
                aboutInput3.Visibility = ViewStates.Gone;
                aboutInput4.Visibility = ViewStates.Gone;
                aboutFirmwareVersion.Visibility = ViewStates.Gone;

            }

            // The typeface setting is applied to the whole container last, after all text and
            // visibility changes.
            var layAbout = FindViewById<LinearLayout>(Resource.Id.layAbout);
            SetTypefaceToSettings(layAbout);
        }

        /// <summary>
        /// FindViewById returns null for an id that is not in the current layout, and a later
        /// SetText on that field would then throw. Every id here must therefore exist in
        /// AboutLayout.
        /// </summary>
        private void GetTextViews()
        {
            aboutAlarmCount = FindViewById<TextView>(Resource.Id.aboutAlarmCount);
            aboutAndroidVersion = FindViewById<TextView>(Resource.Id.aboutAndroidVersion);
            aboutConfig = FindViewById<TextView>(Resource.Id.aboutConfig);
            aboutCurrentAlarm = FindViewById<TextView>(Resource.Id.aboutCurrentAlarm);
            aboutDeviceID = FindViewById<TextView>(Resource.Id.aboutDeviceID);
            aboutFleetId = FindViewById<TextView>(Resource.Id.aboutFleetId);
            aboutFirmwareVersion = FindViewById<TextView>(Resource.Id.aboutFirmwareVersion);
            aboutGPRSActive = FindViewById<TextView>(Resource.Id.aboutGPRSActive);
            aboutGPSAntenna = FindViewById<TextView>(Resource.Id.aboutGPSAntenna);
            aboutGPSFix = FindViewById<TextView>(Resource.Id.aboutGPSFix);
            aboutGPSFixTime = FindViewById<TextView>(Resource.Id.aboutGPSFixTime);
            aboutGPSSatelliteCount = FindViewById<TextView>(Resource.Id.aboutGPSSatelliteCount);
            aboutGpsUpdateRate = FindViewById<TextView>(Resource.Id.aboutGpsUpdateRate);
            aboutIAPQueueSize = FindViewById<TextView>(Resource.Id.aboutIAPQueueSize);
            aboutIdpPacketCount = FindViewById<TextView>(Resource.Id.aboutIdpPacketCount);
            aboutIdpPacketReceived = FindViewById<TextView>(Resource.Id.aboutIdpPacketReceived);
            aboutIdpPacketSent = FindViewById<TextView>(Resource.Id.aboutIdpPacketSent);
            aboutIgnition = FindViewById<TextView>(Resource.Id.aboutIgnition);
            aboutIMEI = FindViewById<TextView>(Resource.Id.aboutIMEI);
            aboutInput1 = FindViewById<TextView>(Resource.Id.aboutInput1);
            aboutInput2 = FindViewById<TextView>(Resource.Id.aboutInput2);
            aboutInput3 = FindViewById<TextView>(Resource.Id.aboutInput3);
            aboutInput4 = FindViewById<TextView>(Resource.Id.aboutInput4);
            aboutInternalBattery = FindViewById<TextView>(Resource.Id.aboutInternalBattery);
            aboutIridiumQueue = FindViewById<TextView>(Resource.Id.aboutIridiumQueue);
            aboutKeepAlive = FindViewById<TextView>(Resource.Id.aboutKeepAlive);
            aboutListenerAddress = FindViewById<TextView>(Resource.Id.aboutListenerAddress);
            aboutM16AckReceived = FindViewById<TextView>(Resource.Id.aboutM16AckReceived);
            aboutM16KeepAlive = FindViewById<TextView>(Resource.Id.aboutM16KeepAlive);
            aboutM16PacketReceived = FindViewById<TextView>(Resource.Id.aboutM16PacketReceived);
            aboutM16PacketReceivedType = FindViewById<TextView>(Resource.Id.aboutM16PacketReceivedType);
            aboutM16PacketSent = FindViewById<TextView>(Resource.Id.aboutM16PacketSent);
            aboutM16QueueSize = FindViewById<TextView>(Resource.Id.aboutM16QueueSize);
            aboutMccAddress = FindViewById<TextView>(Resource.Id.aboutMccAddress);
            aboutMessageQueue = FindViewById<TextView>(Resource.Id.aboutMessageQueue);
            aboutMotionState = FindViewById<TextView>(Resource.Id.aboutMotionState);
            // The NEC lines use the upper-case NEC resource ids, while the fields use the
            // mixed-case name.
            aboutNecPacketReceived = FindViewById<TextView>(Resource.Id.aboutNECPacketReceived);
            aboutNecPacketSent = FindViewById<TextView>(Resource.Id.aboutNECPacketSent);
            aboutNetwork = FindViewById<TextView>(Resource.Id.aboutNetwork);
            aboutPacketAck = FindViewById<TextView>(Resource.Id.aboutPacketAck);
            aboutPacketReceived = FindViewById<TextView>(Resource.Id.aboutPacketReceived);
            aboutPacketSent = FindViewById<TextView>(Resource.Id.aboutPacketSent);
            aboutPerformanceLogging = FindViewById<TextView>(Resource.Id.aboutPerformanceLogging);
            aboutPhoneState = FindViewById<TextView>(Resource.Id.aboutPhoneState);
            aboutProfileName = FindViewById<TextView>(Resource.Id.aboutProfileName);
            aboutReleaseDate = FindViewById<TextView>(Resource.Id.aboutReleaseDate);
            aboutSatMessageQueue = FindViewById<TextView>(Resource.Id.aboutSatMessageQueue);
            aboutSatelliteIMEI = FindViewById<TextView>(Resource.Id.aboutSatelliteIMEI);
            aboutSatelliteMCCRxdActive = FindViewById<TextView>(Resource.Id.aboutSatelliteMCCRxdActive);
            aboutSatelliteMCCTxdActive = FindViewById<TextView>(Resource.Id.aboutSatelliteMCCTxdActive);
            aboutSatelliteMOFlags = FindViewById<TextView>(Resource.Id.aboutSatelliteMOFlags);
            aboutSatelliteMOMSN = FindViewById<TextView>(Resource.Id.aboutSatelliteMOMSN);
            aboutSatelliteMOStatus = FindViewById<TextView>(Resource.Id.aboutSatelliteMOStatus);
            aboutSatelliteMTFlags = FindViewById<TextView>(Resource.Id.aboutSatelliteMTFlags);
            aboutSatelliteMTLength = FindViewById<TextView>(Resource.Id.aboutSatelliteMTLength);
            aboutSatelliteMTMSN = FindViewById<TextView>(Resource.Id.aboutSatelliteMTMSN);
            aboutSatelliteMTQueued = FindViewById<TextView>(Resource.Id.aboutSatelliteMTQueued);
            aboutSatelliteMTStatus = FindViewById<TextView>(Resource.Id.aboutSatelliteMTStatus);
            aboutSatelliteModemPresent = FindViewById<TextView>(Resource.Id.aboutSatelliteModemPresent);
            aboutSatelliteSignalStrength = FindViewById<TextView>(Resource.Id.aboutSatelliteSignalStrength);
            aboutSatelliteState = FindViewById<TextView>(Resource.Id.aboutSatelliteState);
            aboutSerialNumber = FindViewById<TextView>(Resource.Id.aboutSerialNumber);
            aboutSignalStrength = FindViewById<TextView>(Resource.Id.aboutSignalStrength);
            aboutSimCard = FindViewById<TextView>(Resource.Id.aboutSimCard);
            aboutSimCardSlot = FindViewById<TextView>(Resource.Id.aboutSimCardSlot);
            aboutStatus = FindViewById<TextView>(Resource.Id.aboutStatus);
            aboutTrackingRate = FindViewById<TextView>(Resource.Id.aboutTrackingRate);
            aboutTrailerHistory = FindViewById<TextView>(Resource.Id.aboutTrailerHistory);
            aboutTrailers = FindViewById<TextView>(Resource.Id.aboutTrailers);
            aboutVehicleId = FindViewById<TextView>(Resource.Id.aboutVehicleId);
            aboutVehicleName = FindViewById<TextView>(Resource.Id.aboutVehicleName);
            aboutVersion = FindViewById<TextView>(Resource.Id.aboutVersion);
            aboutWifi = FindViewById<TextView>(Resource.Id.aboutWifi);
            aboutIMSVersion = FindViewById<TextView>(Resource.Id.aboutIMSVersion);
            aboutIAPVersion = FindViewById<TextView>(Resource.Id.aboutIAPVersion);
            aboutHardwareVersion = FindViewById<TextView>(Resource.Id.aboutHardwareVersion);
            aboutModemVersion = FindViewById<TextView>(Resource.Id.aboutModemVersion);
            aboutCPLDVersion = FindViewById<TextView>(Resource.Id.aboutCPLDVersion);
            aboutObm = FindViewById<TextView>(Resource.Id.aboutObm);

            //SatelliteCount and GPSFix are not shown here; the status bar shows the satellites and the fix.
            aboutGPSSatelliteCount.Visibility = ViewStates.Gone;
            aboutGPSFix.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// The event can be raised from outside the UI thread, so the text is set through
        /// RunOnUiThread. When connected, CurrentWifi is read when the lambda runs, not when the
        /// event fires.
        /// </summary>
        private void CurrentProfileConnectionChanged(bool isConnected)
        {
            RunOnUiThread(() =>
                SetText(aboutWifi, "WIFI", isConnected ? _reachabilityService.CurrentWifi : "Not Connected"));
        }

        /// <summary>
        /// Undoes each subscription made in OnResume and ViewModelInitialised, so no view model or
        /// service keeps calling into a paused screen.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            _jobsViewModel.IsBusyChanged -= ViewModelOnIsBusyChanged;

            _aboutViewModel.PropertyChanged -= AboutViewModel_PropertyChanged;

            if (_reachabilityService != null)
            {
                _reachabilityService.CurrentProfileConnectionChanged -= CurrentProfileConnectionChanged;
            }
        }

        /// <summary>
        /// Forwards the jobs view model's busy events to the title bar spinner.
        /// </summary>
        private void ViewModelOnIsBusyChanged(object sender, EventArgs eventArgs)
        {
            UpdateBusyState();
        }

        /// <summary>
        /// The spinner shown is the indeterminate progress feature that OnCreate requested.
        /// </summary>
        private void UpdateBusyState()
        {
            if (_jobsViewModel.IsBusy)
            {
                SetProgressBarIndeterminateVisibility(true);
            }
            else
                SetProgressBarIndeterminateVisibility(false);
        }

        /// <summary>
        /// Inflates the logged-in or logged-out menu variant depending on whether any user is
        /// logged in, then refreshes the status icon. Returning true lets Android display the menu.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            if (AnyUserLoggedIn())
                MenuInflater.Inflate(Resource.Menu.MenuAboutLoggedIn, menu);
            else
                MenuInflater.Inflate(Resource.Menu.MenuAboutLoggedOut, menu);

            SetStatusIcon();
            return true;
        }

        /// <summary>
        /// The logout item calls Logout(true, false). The action bar Home item behaves like Back,
        /// which finishes this activity. Both return true to mark the selection as handled, and
        /// other items go to the base class.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.menuStandardItemLogout)
            {
                Logout(true, false);
                return true;
            }

            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }


        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            switch (resultCode)
            {
                case Result.Ok:
                    break;
                case Result.Canceled:
                    break;
                case Result.FirstUser:
                    break;
            }
        }

        /// <summary>
        /// Property names are compared exactly as written, so a property renamed in AboutViewModel
        /// silently stops its line from updating. Each match queues one refresh on the UI thread
        /// and returns. A name with no match is ignored.
        /// </summary>
        private void AboutViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {

            #region Initialisation

            // "Initialised" refreshes every line and reapplies every visibility rule in one pass.
            if (e.PropertyName == "Initialised")
            {
                RunOnUiThread(() => ViewModelInitialised());
                return;
            }
            #endregion

            if (e.PropertyName == "MccMessageQueueCount")
            {
                RunOnUiThread(() => MessageQueueChanged());
                return;
            }

            if (e.PropertyName == "SatMccMessageQueueCount")
            {

                RunOnUiThread(() => SatMessageQueueChanged());
                return;
            }

            if (e.PropertyName == "IridiumMessageQueueCount")
            {
                RunOnUiThread(() => IridiumQueueChanged());
                return;
            }

            if (e.PropertyName == "LastMccPacketReceived")
            {
                RunOnUiThread(() => MccPacketReceived());
                return;
            }

            if (e.PropertyName == "LastMccPacketAck")
            {
                RunOnUiThread(() => MccPacketAck());
                return;
            }

            if (e.PropertyName == "LastMccPacketSent")
            {
                RunOnUiThread(() => MccPacketSent());
                return;
            }

            if (e.PropertyName == "MccKeepAliveSeconds")
            {
                RunOnUiThread(() => MccKeepAliveChanged());
                return;
            }

            if (e.PropertyName == "GpsRateSeconds")
            {
                RunOnUiThread(() => GpsRateChanged());
                return;
            }

            // A new fix time refreshes only the GPS fix time line, because the satellite count and
            // fix lines are hidden.
            if (e.PropertyName == "GPSFixTime")
            {
                RunOnUiThread(() => Gps_LocationChanged());
                return;
            }

            if (e.PropertyName == "TrackingRateSeconds")
            {
                RunOnUiThread(() => TrackingChanged());
                return;
            }

            if (e.PropertyName == "ProfileChanged")
            {
                RunOnUiThread(() => ProfileChanged());
                return;
            }

            if (e.PropertyName == "M16VersionNumber")
            {
                RunOnUiThread(() => M16_OnM16VersionNumber());
                return;
            }

            // One "InputsChanged" notification refreshes all four input lines together.
            if (e.PropertyName == "InputsChanged")
            {
                RunOnUiThread(() => M16_OnInputStatusChanged());
                return;
            }

            if (e.PropertyName == "SatelliteStatus")
            {
                RunOnUiThread(() => M16_OnSatellilteStateChange());
                return;
            }

            // One "M16CommsUpdate" notification refreshes the five M16 lines: sent, ack, received,
            // received type and queue size.
            if (e.PropertyName == "M16CommsUpdate")
            {
                RunOnUiThread(() => M16_OnM16CommsUpdate());
                return;
            }

            if (e.PropertyName == "M16KeepAliveSeconds")
            {
                RunOnUiThread(() => M16_OnKeepAliveChanged());
                return;
            }

            if (e.PropertyName == "ListenerAddress")
            {
                RunOnUiThread(() => M16_OnListenerAddress());
                return;
            }

            if (e.PropertyName == "GprsActive")
            {
                RunOnUiThread(() => PhoneModel_OnGprsActiveChanged());
                return;
            }

            if (e.PropertyName == "SignalStrength")
            {
                RunOnUiThread(() => PhoneModel_OnSignalStrengthChanged());
                return;
            }

            if (e.PropertyName == "SimCardSlot")
            {
                RunOnUiThread(() => PhoneModel_OnSimCardChanged());
                return;
            }

            if (e.PropertyName == "PhoneNetwork")
            {
                RunOnUiThread(() => PhoneProvider_NetworkChanged());
                return;
            }

            if (e.PropertyName == "PhoneState")
            {
                RunOnUiThread(() => PhoneProvider_PhoneStateChanged());
                return;
            }

            if (e.PropertyName == "ImeiNumber")
            {
                RunOnUiThread(() => PhoneProvider_ImeiNumberUpdated());
                return;
            }

            if (e.PropertyName == "OpertionalStatus")
            {
                RunOnUiThread(() => ProcessOperationalStatus());
                return;
            }

            // "VersionNumbers" refreshes the hardware, modem, CPLD, IAP and IMS version lines.
            if (e.PropertyName == "VersionNumbers")
            {
                RunOnUiThread(() => UpdateVersionSerialNumbers());
                return;
            }

            if (e.PropertyName == "M16PacketSentOrRecieved")
            {
                RunOnUiThread(() => M16_OnPacketSentOrRecieved());
                return;
            }

            if (e.PropertyName == "NecPacketSentOrRecieved")
            {
                RunOnUiThread(() => Nec_OnPacketSentOrRecieved());
                return;
            }

            if (e.PropertyName == "IdpMessageQueueCount")
            {
                RunOnUiThread(() => IdpMessageQueueCount());
                return;
            }
        }

        private void PhoneProvider_ImeiNumberUpdated()
        {
            SetText(aboutIMEI, "IMEI", _aboutViewModel.ImeiNumber);
        }

        /// <summary>
        /// The firmware line is labelled "Tracking" and shows the M16 version number.
        /// </summary>
        private void M16_OnM16VersionNumber()
        {
            SetText(aboutFirmwareVersion, "Tracking", _aboutViewModel.M16VersionNumber);
        }

        /// <summary>
        /// The fix time is formatted with the locality's day-month-year hour-minute-second pattern.
        /// </summary>
        private void Gps_LocationChanged()
        {
            SetText(aboutGPSFixTime, "GPS Fix Time", _aboutViewModel.GPSFixTime.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
        }

        /// <summary>
        /// Each boolean input is shown as On or Off. For example, Input2 true gives "Input 2 Status
        /// : On".
        /// </summary>
        private void M16_OnInputStatusChanged()
        {
            SetText(aboutInput1, "Input 1 Status", _aboutViewModel.Input1 ? "On" : "Off");
            SetText(aboutInput2, "Input 2 Status", _aboutViewModel.Input2 ? "On" : "Off");
            SetText(aboutInput3, "Input 3 Status", _aboutViewModel.Input3 ? "On" : "Off");
            SetText(aboutInput4, "Input 4 Status", _aboutViewModel.Input4 ? "On" : "Off");
        }

        /// <summary>
        /// Applies a single visibility to all six phone lines so they appear or disappear as a
        /// group.
        /// </summary>
        private void SetPhoneTextViewsVisibility(ViewStates visibility)
        {
            aboutSimCardSlot.Visibility = visibility;
            aboutSignalStrength.Visibility = visibility;
            aboutGPRSActive.Visibility = visibility;
            aboutPhoneState.Visibility = visibility;
            aboutNetwork.Visibility = visibility;
            aboutIMEI.Visibility = visibility;
        }

        /// <summary>
        /// Applies a single visibility to all sixteen satellite-related lines, including both queue
        /// lines.
        /// </summary>
        private void SetSatelliteTextViewsVisibility(ViewStates visibility)
        {
            aboutSatelliteIMEI.Visibility = visibility;
            aboutSatelliteMCCRxdActive.Visibility = visibility;
            aboutSatelliteMCCTxdActive.Visibility = visibility;
            aboutSatelliteMOFlags.Visibility = visibility;
            aboutSatelliteMOMSN.Visibility = visibility;
            aboutSatelliteMOStatus.Visibility = visibility;
            aboutSatelliteMTFlags.Visibility = visibility;
            aboutSatelliteMTLength.Visibility = visibility;
            aboutSatelliteMTMSN.Visibility = visibility;
            aboutSatelliteMTQueued.Visibility = visibility;
            aboutSatelliteMTStatus.Visibility = visibility;
            aboutSatelliteModemPresent.Visibility = visibility;
            aboutSatelliteSignalStrength.Visibility = visibility;
            aboutSatelliteState.Visibility = visibility;
            aboutSatMessageQueue.Visibility = visibility;
            aboutIridiumQueue.Visibility = visibility;
        }

        /// <summary>
        /// When there is no operational status, each line still shows its label followed by an
        /// empty value, so stale values are cleared. Alarms and Statuses are read through Length,
        /// so both arrays must be non-null whenever the status object exists.
        /// </summary>
        private void ProcessOperationalStatus()
        {
            if (_aboutViewModel.OpertionalStatus != null)
            {
                // The unit's ignition is 1 off and 3 on; no info (0) and unknown (2) are Disconnected.
                int ignition = _aboutViewModel.OpertionalStatus.IgnitionState;
                // Traced through ConvertToTriState: IgnitionState 3 becomes 1 and shows
                // "Connected: On". 1 becomes 0 and shows "Connected: Off". 0, 2 or any other value
                // becomes -1 and shows "Disconnected".
                SetText(aboutIgnition, "Ignition", ConvertToTriState(ignition == 3 ? 1 : ignition == 1 ? 0 : -1));
                // Antenna and motion states are passed unmapped: 0 shows "Connected: Off", 1 shows
                // "Connected: On", and any other value shows "Disconnected".
                SetText(aboutGPSAntenna, "Gps Antenna", ConvertToTriState(_aboutViewModel.OpertionalStatus.GpsAntenna));
                SetText(aboutMotionState, "Motion State", ConvertToTriState(_aboutViewModel.OpertionalStatus.MotionState));
                SetText(aboutSimCard, "SimCard", _aboutViewModel.OpertionalStatus.SimCard);
                SetText(aboutInternalBattery, "Internal Battery", _aboutViewModel.OpertionalStatus.Battery);
                SetText(aboutIAPQueueSize, "IAP Queue Size", _aboutViewModel.OpertionalStatus.IapQueueSize);
                SetText(aboutAlarmCount, "Alarm Count", _aboutViewModel.OpertionalStatus.Alarms.Length);

                // An empty alarm array shows "None" rather than a blank value.
                if (_aboutViewModel.OpertionalStatus.Alarms.Length == 0)
                {
                    SetText(aboutCurrentAlarm, "Current Alarm", "None");
                }
                else
                {
                    // Alarm values are joined with commas and no spaces. For example, alarms 3 and
                    // 7 show "Current Alarm : 3,7".
                    var alarmString = string.Join(",",
                        _aboutViewModel.OpertionalStatus.Alarms.Select(n => n.ToString()));
                    SetText(aboutCurrentAlarm, "Current Alarm", alarmString);
                }

                // Statuses follow the same rule: "None" when empty, otherwise a comma-joined list.
                if (_aboutViewModel.OpertionalStatus.Statuses.Length == 0)
                {
                    SetText(aboutStatus, "Status", "None");
                }
                else
                {
                    var statusString = string.Join(",",
                        _aboutViewModel.OpertionalStatus.Statuses.Select(n => n.ToString()));
                    SetText(aboutStatus, "Status", statusString);
                }
            }
            else
            {
                SetText(aboutIgnition, "Ignition", string.Empty);
                SetText(aboutGPSAntenna, "Gps Antenna", string.Empty);
                SetText(aboutMotionState, "Motion State", string.Empty);
                SetText(aboutSimCard, "SimCard", string.Empty);
                SetText(aboutInternalBattery, "Internal Battery", string.Empty);
                SetText(aboutIAPQueueSize, "IAP Queue Size", string.Empty);
                SetText(aboutAlarmCount, "Alarm Count", string.Empty);
                SetText(aboutCurrentAlarm, "Current Alarm", string.Empty);
                SetText(aboutStatus, "Status", string.Empty);
            }

        }

        /// <summary>
        /// When the satellite status is null, every satellite line is cleared to an empty value.
        /// Otherwise each line reads straight from the status, its modem status and its binary SBD
        /// response.
        /// </summary>
        private void M16_OnSatellilteStateChange()
        {
            if (_aboutViewModel.SatelliteStatus != null)
            {
                SetText(aboutSatelliteModemPresent, "Satellite Modem Present", _aboutViewModel.SatelliteStatus.modemPresent);
                SetText(aboutSatelliteState, "Satellite State", _aboutViewModel.SatelliteStatus.modemState);
                SetText(aboutSatelliteSignalStrength, "Satellite Signal Strength",
                    _aboutViewModel.SatelliteStatus.signalStrength);

                SetText(aboutSatelliteIMEI, "Satellite IMEI", _aboutViewModel.SatelliteStatus.IMEI);
                // The MO status is left blank while the modem state is _Off. In every other state
                // it shows the MO_Status from the binary SBD response.
                SetText(aboutSatelliteMOStatus, "Satellite MO Status",
                    _aboutViewModel.SatelliteStatus.modemState == SatelliteStatusData.BeamModemState_Enum._Off
                        ? string.Empty
                        : _aboutViewModel.SatelliteStatus.GetBinaryModemSBDResponse.MO_Status.ToString());
                SetText(aboutSatelliteMOFlags, "Satellite MO Flags", _aboutViewModel.SatelliteStatus.GetModemStatus.MO_Flags);

                SetText(aboutSatelliteMOMSN, "Satellite MOMSN", _aboutViewModel.SatelliteStatus.GetModemStatus.MOMSN);

                // Unlike the MO status, the MT status and the other MT fields are shown whatever
                // the modem state.
                SetText(aboutSatelliteMTStatus, "Satellite MT_Status", _aboutViewModel.SatelliteStatus.GetBinaryModemSBDResponse.MT_Status);
                SetText(aboutSatelliteMTFlags, "Satellite MT_Flags", _aboutViewModel.SatelliteStatus.GetModemStatus.MT_Flags);
                SetText(aboutSatelliteMTMSN, "Satellite MTMSN", _aboutViewModel.SatelliteStatus.GetModemStatus.MTMSN);
                SetText(aboutSatelliteMTLength, "Satellite MT_Length",
                    _aboutViewModel.SatelliteStatus.GetBinaryModemSBDResponse.MT_Length);

                SetText(aboutSatelliteMTQueued, "Satellite MT_Queued",
                    _aboutViewModel.SatelliteStatus.GetBinaryModemSBDResponse.MT_Queued);

                SetText(aboutSatelliteMCCTxdActive, "Satellite MCC Txd Active",
                    _aboutViewModel.SatelliteStatus.mccDataTxdInSatelliteBuffer);

                SetText(aboutSatelliteMCCRxdActive, "Satellite MCC Rxd Active",
                    _aboutViewModel.SatelliteStatus.mccDataRxdInSatelliteBuffer);


            }
            else
            {
                SetText(aboutSatelliteModemPresent, "Satellite Modem Present", string.Empty);
                SetText(aboutSatelliteState, "Satellite State", string.Empty);
                SetText(aboutSatelliteSignalStrength, "Satellite Signal Strength", string.Empty);
                SetText(aboutSatelliteIMEI, "Satellite IMEI", string.Empty);
                SetText(aboutSatelliteMOStatus, "Satellite MO Status", string.Empty);
                SetText(aboutSatelliteMOFlags, "Satellite MO Flags", string.Empty);
                SetText(aboutSatelliteMOMSN, "Satellite MOMSN", string.Empty);
                SetText(aboutSatelliteMTStatus, "Satellite MT_Status", string.Empty);
                SetText(aboutSatelliteMTFlags, "Satellite MT_Flags", string.Empty);
                SetText(aboutSatelliteMTMSN, "Satellite MTMSN", string.Empty);
                SetText(aboutSatelliteMTLength, "Satellite MT_Length", string.Empty);
                SetText(aboutSatelliteMTQueued, "Satellite MT_Queued", string.Empty);
                SetText(aboutSatelliteMCCTxdActive, "Satellite MCC Txd Active", string.Empty);
                SetText(aboutSatelliteMCCRxdActive, "Satellite MCC Rxd Active", string.Empty);
            }
        }

        /// <summary>
        /// Every line is written as "name : value" using string interpolation, so a null value
        /// leaves just "name : ". For example, GprsActive true gives "GPRS Active : True".
        /// </summary>
        private void SetText(TextView tv, string name, object value)
        {
            tv.Text = $@"{name} : {value}";
        }
        private void PhoneProvider_NetworkChanged()
        {
            SetText(aboutNetwork, "Network", _aboutViewModel.PhoneNetwork);
        }

        private void PhoneProvider_PhoneStateChanged()
        {
            SetText(aboutPhoneState, "Phone State", _aboutViewModel.PhoneState);
        }

        private void PhoneModel_OnGprsActiveChanged()
        {
            SetText(aboutGPRSActive, "GPRS Active", _aboutViewModel.GprsActive);
        }

        /// <summary>
        /// A signal strength with no value shows "No Signal". A value of 18 shows "Signal Strength
        /// : 18".
        /// </summary>
        private void PhoneModel_OnSignalStrengthChanged()
        {
            if (_aboutViewModel.SignalStrength.HasValue)
            {
                SetText(aboutSignalStrength, "Signal Strength", _aboutViewModel.SignalStrength);
            }
            else
            {
                SetText(aboutSignalStrength, "Signal Strength", "No Signal");
            }
        }

        private void PhoneModel_OnSimCardChanged()
        {
            SetText(aboutSimCardSlot, "SimCardSlot", _aboutViewModel.SimCardSlot);
        }

        /// <summary>
        /// DateTime.MinValue means no timestamp yet and gives a blank value. These M16 times are
        /// formatted as stored, while the IDP and NEC lines first convert with ToLocalTime.
        /// </summary>
        private void M16_OnM16CommsUpdate()
        {
            SetText(aboutM16PacketSent, "M16 packet sent",
                _aboutViewModel.LastM16PacketSent == DateTime.MinValue ? string.Empty :
                _aboutViewModel.LastM16PacketSent.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
            SetText(aboutM16AckReceived, "M16 Ack received",
                _aboutViewModel.LastM16PacketAck == DateTime.MinValue ? string.Empty :
                _aboutViewModel.LastM16PacketAck.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
            SetText(aboutM16PacketReceived, "M16 packet received",
                _aboutViewModel.LastM16PacketReceived == DateTime.MinValue ? string.Empty :
                _aboutViewModel.LastM16PacketReceived.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
            SetText(aboutM16PacketReceivedType, "M16 packet received type", _aboutViewModel.LastM16PacketType);
            SetText(aboutM16QueueSize, "M16 Queue size", _aboutViewModel.M16QueueSize);
        }

        /// <summary>
        /// Lines that depend on the selected profile show "Unknown" until a profile is chosen. The
        /// same check recurs in the queue, packet, rate and name methods below.
        /// </summary>
        private void M16_OnKeepAliveChanged()
        {
            if (_profilesViewModel.SelectedProfile == null)
            {
                SetText(aboutM16KeepAlive, "M16 Keep Alive", "Unknown");
                return;
            }

            SetText(aboutM16KeepAlive, "M16 Keep Alive", _aboutViewModel.M16KeepAliveSeconds);
        }

        private void M16_OnListenerAddress()
        {
            if (_profilesViewModel.SelectedProfile == null)
            {
                SetText(aboutListenerAddress, "Listener Address", "Unknown");
                return;
            }
#pragma warning disable
            SetText(aboutListenerAddress, "Listener Address", _aboutViewModel.ListenerAddress);
#pragma warning restore
        }

        /// <summary>
        /// Shows the MCC queue count only when a profile is selected.
        /// </summary>
        private void MessageQueueChanged()
        {
            if (_profilesViewModel.SelectedProfile == null)
            {
                SetText(aboutMessageQueue, "MCC Message Queue", "Unknown");
                return;
            }

            SetText(aboutMessageQueue, "MCC Message Queue", _aboutViewModel.MccMessageQueueCount);




        }

        private void SatMessageQueueChanged()
        {
            if (_profilesViewModel.SelectedProfile == null)
            {
                SetText(aboutSatMessageQueue, "MCC Sat Message Queue", "Unknown");
                return;
            }
            SetText(aboutSatMessageQueue, "MCC Sat Message Queue", _aboutViewModel.SatMccMessageQueueCount);
        }

        private void IridiumQueueChanged()
        {
            if (_profilesViewModel.SelectedProfile == null)
            {
                SetText(aboutIridiumQueue, "MCC Iridium Queue", "Unknown");
                return;
            }

            SetText(aboutIridiumQueue, "MCC Iridium Queue", _aboutViewModel.IridiumMessageQueueCount);
        }

        /// <summary>
        /// Both a missing profile and the DateTime.MinValue sentinel give "Unknown" here. The M16
        /// lines show a blank for the same sentinel.
        /// </summary>
        private void MccPacketSent()
        {
            if (_profilesViewModel.SelectedProfile == null || _aboutViewModel.LastMccPacketSent == DateTime.MinValue)
            {
                SetText(aboutPacketSent, "MCC Packet Sent", "Unknown");
                return;
            }


            SetText(aboutPacketSent, "MCC Packet Sent",
                _aboutViewModel.LastMccPacketSent.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
        }

        /// <summary>
        /// Uses the same "Unknown" rule as packet sent, with a missing profile or a MinValue
        /// timestamp.
        /// </summary>
        private void MccPacketReceived()
        {
            if (_profilesViewModel.SelectedProfile == null || _aboutViewModel.LastMccPacketReceived == DateTime.MinValue)
            {
                SetText(aboutPacketReceived, "MCC Packet Received", "Unknown");
                return;
            }



            SetText(aboutPacketReceived, "MCC Packet Received",
                _aboutViewModel.LastMccPacketReceived.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
        }

        /// <summary>
        /// Uses the same "Unknown" rule for the last acknowledgement time.
        /// </summary>
        private void MccPacketAck()
        {
            if (_profilesViewModel.SelectedProfile == null || _aboutViewModel.LastMccPacketAck == DateTime.MinValue)
            {
                SetText(aboutPacketAck, "MCC Packet Ack", "Unknown");
                return;
            }
            SetText(aboutPacketAck, "MCC Packet Ack",
                _aboutViewModel.LastMccPacketAck.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
        }

        /// <summary>
        /// The rate is shown with a seconds suffix. For example, 30 gives "Gps Update Rate : 30
        /// seconds".
        /// </summary>
        private void GpsRateChanged()
        {
            if (_profilesViewModel.SelectedProfile == null)
            {
                SetText(aboutGpsUpdateRate, "Gps Update Rate", "Unknown");
                return;
            }

            SetText(aboutGpsUpdateRate, "Gps Update Rate", $"{_aboutViewModel.GpsRateSeconds} seconds");
        }

        /// <summary>
        /// A null tracking rate counts as not tracking. A value of 60 gives "Tracking Rate : 60
        /// seconds".
        /// </summary>
        private void TrackingChanged()
        {
            if (_profilesViewModel.SelectedProfile == null || !_aboutViewModel.TrackingRateSeconds.HasValue)
            {
                SetText(aboutTrackingRate, "Tracking Rate", "Not Tracking");
                return;
            }

            SetText(aboutTrackingRate, "Tracking Rate", $"{_aboutViewModel.TrackingRateSeconds} seconds");
        }

        /// <summary>
        /// A null or empty display name shows "Unknown" rather than a blank value.
        /// </summary>
        private void VehicleNameChanged()
        {
            if (_profilesViewModel.SelectedProfile == null || string.IsNullOrEmpty(_aboutViewModel.VehicleDisplayName))
            {
                SetText(aboutVehicleName, "Vehicle Name", "Unknown");
                return;
            }

            SetText(aboutVehicleName, "Vehicle Name", _aboutViewModel.VehicleDisplayName);
        }

        /// <summary>
        /// Without a profile, all six profile lines get fixed placeholder text. With a profile,
        /// they are built from its title, serial number, unit ID, MCC host and port, and fleet ID.
        /// </summary>
        private void ProfileChanged()
        {
            if (_profilesViewModel.SelectedProfile == null)
            {
                aboutProfileName.Text = "Profile : None";
                aboutSerialNumber.Text = "Serial Number : Unknown";
                aboutVehicleId.Text = "Vehicle ID : Unknown";
                aboutFleetId.Text = "Fleet ID : Unknown";
                aboutMccAddress.Text = "MCC Address : Unknown";
                aboutConfig.Text = "Config : Unknown";
                return;
            }

            // A ConfigName of "Unknown" is shown as it is. Otherwise the version is appended:
            // ConfigName "Fleet" with ConfigVersion 4 gives "Config : Fleet v4".
            var cfgString = _aboutViewModel.ConfigName == "Unknown"
                ? "Unknown"
                : $"{_aboutViewModel.ConfigName} v{_aboutViewModel.ConfigVersion}";
            SetText(aboutConfig, "Config", cfgString);

            aboutProfileName.Text = $@"Profile : {_profilesViewModel.SelectedProfile.Title}";
            aboutSerialNumber.Text = $@"Serial Number : {_profilesViewModel.SelectedProfile.UnitSerialNumber}";
            aboutVehicleId.Text = $@"Vehicle ID : {_profilesViewModel.SelectedProfile.UnitId}";
            // The MCC address is shown as host:port from the profile's MccAddress and MccPort.
            aboutMccAddress.Text =
                $@"MCC address : {_profilesViewModel.SelectedProfile.MccAddress}:{_profilesViewModel.SelectedProfile.MccPort}";
            aboutFleetId.Text =
                $@"Fleet ID : {_profilesViewModel.SelectedProfile.FleetId}";
        }

        /// <summary>
        /// Shows the keep-alive rate only when a profile is selected.
        /// </summary>
        private void MccKeepAliveChanged()
        {
            if (_profilesViewModel.SelectedProfile == null)
            {
                SetText(aboutKeepAlive, "MCC Keep Alive Rate", "Unknown");
                return;
            }

            SetText(aboutKeepAlive, "MCC Keep Alive Rate", _aboutViewModel.MccKeepAliveSeconds);
        }

        /// <summary>
        /// Maps 0 to "Connected: Off" and 1 to "Connected: On". Every other value, including
        /// negative ones, maps to "Disconnected".
        /// </summary>
        private string ConvertToTriState(int status)
        {
            if (status == 0)
                return "Connected: Off";
            if (status == 1)
                return "Connected: On";
            return "Disconnected";
        }

        /// <summary>
        /// When VersionInfo is null, the hardware, modem, CPLD and IAP lines are left unchanged
        /// rather than cleared. The IMS line is handled on its own and depends only on ImsVersion.
        /// </summary>
        private void UpdateVersionSerialNumbers()
        {
            if (_aboutViewModel.VersionInfo != null)
            {
                SetText(aboutHardwareVersion, "Hardware Version",
                    $@"{_aboutViewModel.VersionInfo.HardwareVersionMajor}.{_aboutViewModel.VersionInfo.HardwareVersionMinor}");
                SetText(aboutModemVersion, "Modem Version",
                    $@"{_aboutViewModel.VersionInfo.ModemVersionMajor}.{_aboutViewModel.VersionInfo.ModemVersionMinor}");

                var cpldMajor = _aboutViewModel.VersionInfo.CpldVersionMajor.ToString();
                var cpldMinor = _aboutViewModel.VersionInfo.CpldVersionMinor.ToString();

                // With IAP enabled, the CPLD numbers are shown in hexadecimal: major 10 and minor
                // 2 show "A.2" instead of "10.2". The IAP version, built from the Nec major and
                // minor numbers, is also written only in this case.
                if (_aboutViewModel.IsIapEnabled)
                {
                    cpldMajor = _aboutViewModel.VersionInfo.CpldVersionMajor.ToString("X");
                    cpldMinor = _aboutViewModel.VersionInfo.CpldVersionMinor.ToString("X");
                    SetText(aboutIAPVersion, "IAP Version",
                $@"{_aboutViewModel.VersionInfo.NecVersionMajor}.{_aboutViewModel.VersionInfo.NecVersionMinor}");
                }


                SetText(aboutCPLDVersion, "CPLD Version",
                    $@"{cpldMajor}.{cpldMinor}");
            }

            if (_aboutViewModel.ImsVersion != null)
            {
                SetText(aboutIMSVersion, "IMS Version",
                    $@"{_aboutViewModel.ImsVersion.Major}.{_aboutViewModel.ImsVersion.Minor}");
            }
        }

        /// <summary>
        /// Fills the IDP sent and received lines, converting each time with ToLocalTime before
        /// formatting. A MinValue sentinel leaves the value blank.
        /// </summary>
        private void M16_OnPacketSentOrRecieved()
        {
            SetText(aboutIdpPacketReceived, "IDP packet received",
                _aboutViewModel.LastIdpPacketReceived == DateTime.MinValue ? string.Empty :
                _aboutViewModel.LastIdpPacketReceived.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
            SetText(aboutIdpPacketSent, "IDP packet sent",
                _aboutViewModel.LastIdpPacketSent == DateTime.MinValue ? string.Empty :
                _aboutViewModel.LastIdpPacketSent.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
        }

        /// <summary>
        /// Applies the same conversion and blank-on-MinValue rule to the NEC sent and received
        /// times.
        /// </summary>
        private void Nec_OnPacketSentOrRecieved()
        {
            SetText(aboutNecPacketReceived, "NEC packet received",
                _aboutViewModel.LastNecPacketReceived == DateTime.MinValue ? string.Empty :
                _aboutViewModel.LastNecPacketReceived.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
            SetText(aboutNecPacketSent, "NEC packet sent",
                _aboutViewModel.LastNecPacketSent == DateTime.MinValue ? string.Empty :
                _aboutViewModel.LastNecPacketSent.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
        }

        /// <summary>
        /// Shows the IDP queue count only when a profile is selected.
        /// </summary>
        private void IdpMessageQueueCount()
        {
            if (_profilesViewModel.SelectedProfile == null)
            {
                SetText(aboutIdpPacketCount, "IDP packet count", "Unknown");
                return;
            }

            SetText(aboutIdpPacketCount, "IDP packet count", _aboutViewModel.IdpMessageQueueCount);
        }
    }
}
