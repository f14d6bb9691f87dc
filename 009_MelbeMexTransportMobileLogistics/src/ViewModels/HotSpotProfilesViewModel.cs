/*
 * Keeps a list of Wi-Fi hot spots from the wifi service and turns a chosen hot spot into a saved
 * profile that becomes the selected one. The constructor subscribes to the service's
 * network-change event and then runs the handler once directly, so HotSpots is filled before any
 * scan finishes. RefreshHotSpots sets IsBusy and starts a scan. When results arrive, the handler
 * replaces the list, raises the HotSpots change notice and clears IsBusy. HotSpotSelected matches
 * the hot spot to existing Profiles by unit serial number.
 */
namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    using System;
    using System.Collections.Generic;

    using log4net;

    using Data;

    using Services.Network;

    using Utilities;

    public class HotSpotProfilesViewModel : ProfilesViewModel
    {
        private readonly IWifiService _wifiService;

        /// <summary>
        /// The handler replaces this list rather than editing it in place, so a caller holding the
        /// old list keeps old data until it rereads HotSpots after the change notice.
        /// </summary>
        private List<HotSpot> _hotSpots = new List<HotSpot>();
        public List<HotSpot> HotSpots { get { return _hotSpots; } }

        #region LOGGING

        private readonly ILog _log = LogManager.GetLogger(typeof(HotSpotProfilesViewModel));

        #endregion

        public HotSpotProfilesViewModel()
        {
            _wifiService = ServiceContainer.Resolve<IWifiService>();

            _wifiService.AvailableNetworksChanged += WifiServiceOnAvailableNetworksChanged;
            WifiServiceOnAvailableNetworksChanged(null, null);
        }

        public void RefreshHotSpots()
        {
            IsBusy = true;
            _wifiService.StartScan();
        }

        public override Profile SelectedProfile
        {
            get
            {
                return base.SelectedProfile;
            }
            set
            {
                base.SelectedProfile = value;
            }
        }

        void WifiServiceOnAvailableNetworksChanged(object sender, EventArgs eventArgs)
        {
            var hotSpots = new List<HotSpot>();
            foreach (var scanResult in _wifiService.GetAllWifiInfo())
            {
                hotSpots.Add(scanResult);
            }
            _hotSpots = hotSpots;
            OnPropertyChanged("HotSpots");
            IsBusy = false;
        }

        public void HotSpotSelected(HotSpot hotSpot)
        {
            var usingProfile = false;

            foreach (var profile in Profiles)
            {
                // The first profile with a matching serial number wins. Its SSID and key are
                // updated and saved only when the hot spot title differs, so picking an unchanged
                // hot spot again does not save.
                if(hotSpot.UnitSerialNumber.Equals(profile.UnitSerialNumber))
                {
                    if(hotSpot.Title != profile.SSID)
                    {
                        profile.SSID = hotSpot.Title;
                        profile.PreSharedKey = hotSpot.PreSharedKey;
                        SaveProfileAsync(profile);
                    }
                
                    SelectedProfile = profile;
                    usingProfile = true;
                    break;
                }
            }

            if(!usingProfile)
            {
                // With no matching profile, a new one is created and titled with the hot spot's
                // unit serial number.
                Profile profile = new Profile();
                profile.Title = hotSpot.UnitSerialNumber;
                profile.SSID = hotSpot.Title;
                profile.PreSharedKey = hotSpot.PreSharedKey;

                SaveProfileAsync(profile);

                SelectedProfile = profile;
            }
        }
    }
}
