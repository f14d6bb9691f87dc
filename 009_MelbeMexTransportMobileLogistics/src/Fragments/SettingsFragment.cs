/*
 * Shows the app's settings screen and writes user choices straight back to shared view models, the
 * host BaseActivity's Settings object and Android system settings. OnViewCreated looks up every
 * control through the Activity, fills each from its stored value and attaches handlers, so edits
 * take effect as they are made and there is no separate save step. Notification and text-size
 * choices are stored together by SaveNotifications, while seek bars for alert, phone and ringer
 * volume and screen brightness apply their values only when the user lets go of the bar. Event
 * subscriptions are paired across lifecycle calls: OnCreate/OnDestroy for app settings changes and
 * OnResume/OnPause for job busy state and connection changes. Which controls appear depends on
 * ServiceContainer.Hardware.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
	using System;
	using System.ComponentModel;
	using Activities;
	using Android.App;
	using Android.OS;
	using Android.Util;
	using Android.Views;
	using Android.Widget;
	using GenericProtocol;
	using log4net;
	using ViewModels;
	using Services.Models;
	using Utilities;
    using Android.Content;

    /// <summary>
    /// Acts as its own seek bar listener; the four bars are told apart by the string Tag set on
    /// each, which OnStopTrackingTouch compares.
    /// </summary>
    public class SettingsFragment : Fragment, SeekBar.IOnSeekBarChangeListener
    {
        /// <summary>
        /// View models come from ServiceContainer when the fragment is constructed, so the fragment
        /// shares state with other screens that resolve the same types.
        /// </summary>
        private readonly PhoneViewModel _phoneViewModel = ServiceContainer.Resolve<PhoneViewModel>();
		protected readonly AlertViewModel _alertViewModel = ServiceContainer.Resolve<AlertViewModel>();

        protected readonly AppSettingsViewModel _appSettingsViewModel = ServiceContainer.Resolve<AppSettingsViewModel>();
		
        protected readonly StatusBarViewModel _statusBarViewModel = ServiceContainer.Resolve<StatusBarViewModel>();
        protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
        protected readonly LogisticsViewModel _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();

		private readonly ILog _log = LogManager.GetLogger(typeof (SettingsFragment));

        private LinearLayout _laySettings;
        private CheckBox _alertSound;
        private ToggleButton _jobsToggle;
        private CheckBox _jobsSound;
        private ToggleButton _messagesToggle;
        private CheckBox _messagesSound;
        private CheckBox _checkTracking;
        private CheckBox _useLightTheme;
        private CheckBox _cbAutoBrightness;
        private RadioGroup _rgTextSizes;
        private SeekBar _alertVolume;
        private SeekBar _phoneVolume;
        private SeekBar _ringerVolume;
        private SeekBar _brightness;
		private RadioGroup _rgDistance;
		private RadioGroup _rgCurrency;

		private TextView _alertVolumeLabel;
		private TextView _defaultPhoneVolumeLabel;
		private TextView _phoneRingerVolumeLabel;
		

		/// <summary>
		/// Text sizes in pixels, computed in OnViewCreated from the device height. They are also
		/// stored as radio button tags and compared by exact float equality against the saved size.
		/// </summary>
		private float _defaultTextSize;
		private float _smallTextSize;
		private float _mediumTextSize;
		private float _largeTextSize;
		private float _xLargeTextSize;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

			// Subscribed for the fragment's whole life rather than only while visible, so the
			// handler can run when no view is shown; OnDestroy removes it.
			_appSettingsViewModel.PropertyChanged += AppSettingsViewModel_PropertyChanged;
        }

		public override void OnDestroy()
		{
			_appSettingsViewModel.PropertyChanged -= AppSettingsViewModel_PropertyChanged;

			base.OnDestroy();
		}

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View settingsLayout = inflater.Inflate(Resource.Layout.SettingsLayout, container, false);
            return settingsLayout;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

			var baseActivity = Activity as BaseActivity;

			// Default and large both use 3, so they hold the same value and a saved size equal to
			// it selects the large button.
			_defaultTextSize = Utility.GetPercent(baseActivity.DeviceHeight, 3d);
			_smallTextSize = Utility.GetPercent(baseActivity.DeviceHeight, 2d);
			_mediumTextSize = Utility.GetPercent(baseActivity.DeviceHeight, 2.5);
			_largeTextSize = Utility.GetPercent(baseActivity.DeviceHeight, 3d);
			_xLargeTextSize = Utility.GetPercent(baseActivity.DeviceHeight, 3.5);

            var layNotifications = Activity.FindViewById<LinearLayout>(Resource.Id.layNotifications);
			_laySettings = Activity.FindViewById<LinearLayout>(Resource.Id.laySettings);
            _alertSound = Activity.FindViewById<CheckBox>(Resource.Id.settingsAlertSpeechOn);
            // Every notification control saves the whole set of settings on click instead of only
            // its own value.
            _alertSound.Click += delegate
            {
                SaveNotifications();
            };
            _jobsToggle = Activity.FindViewById<ToggleButton>(Resource.Id.settingsJobNotifications);
            // The handler reads _jobsSound at click time, by which point the field has been
            // assigned below. Turning job notifications off greys out the job sound option.
            _jobsToggle.Click += delegate
            {
                _jobsSound.Enabled = _jobsToggle.Checked;
                SaveNotifications();
            };
            _jobsSound = Activity.FindViewById<CheckBox>(Resource.Id.settingsJobNotificationSound);
            _jobsSound.Click += delegate
            {
                SaveNotifications();
            };

            _messagesToggle = Activity.FindViewById<ToggleButton>(Resource.Id.settingsMessageNotifications);
            _messagesToggle.Click += delegate
            {
                _messagesSound.Enabled = _messagesToggle.Checked;
                SaveNotifications();
            };
            _messagesSound = Activity.FindViewById<CheckBox>(Resource.Id.settingsMessageNotificationSound);
            _messagesSound.Click += delegate
            {
                SaveNotifications();
            };

			_useLightTheme = Activity.FindViewById<CheckBox>(Resource.Id.settingsUseLightTheme);
			// Saves first so the new theme value is stored before Activity.Recreate rebuilds the
			// screen.
			_useLightTheme.Click += delegate
			{
				SaveNotifications();
				Activity.Recreate();
			};
			_useLightTheme.Visibility = ViewStates.Invisible;
	
            _rgTextSizes = Activity.FindViewById<RadioGroup>(Resource.Id.rgTextSizes);

            // Runs before the CheckedChange handler below is attached, so checking the saved text
            // size here does not trigger a save.
            LoadNotifications();

			// Stores the newly checked size and then calls LoadTextSizeSetting again; because a
			// button is now checked, that call only resets the typeface and button sizes and does
			// not change the selection.
			_rgTextSizes.CheckedChange += delegate { SaveNotifications(); LoadTextSizeSetting(baseActivity.Settings.CurrentTextSize); };

			_checkTracking = Activity.FindViewById<CheckBox>(Resource.Id.settingsChangeTrackingWhenLoggedOut);
			// Hidden until InitialiseTracking in OnResume decides whether the user may change this
			// option.
			_checkTracking.Visibility = ViewStates.Invisible;

		    _checkTracking.Click += delegate
		        {
		            CheckTrackingClicked();
		        };

            _alertVolume = Activity.FindViewById<SeekBar>(Resource.Id.alertVolumeSeekBar);
			_phoneVolume = Activity.FindViewById<SeekBar>(Resource.Id.defaultPhoneVolumeSeekBar);
			_ringerVolume = Activity.FindViewById<SeekBar>(Resource.Id.phoneRingerVolumeSeekBar);
            _brightness = Activity.FindViewById<SeekBar>(Resource.Id.brightnessSeekBar);
            _cbAutoBrightness = Activity.FindViewById<CheckBox>(Resource.Id.cbAutoBrightness);
            var layBrightnessLabel = Activity.FindViewById<LinearLayout>(Resource.Id.layBrightnessLabel);
            var layBrightness = Activity.FindViewById<LinearLayout>(Resource.Id.layBrightness);
			_rgDistance = Activity.FindViewById<RadioGroup>(Resource.Id.rgDistance);
			_rgCurrency = Activity.FindViewById<RadioGroup>(Resource.Id.rgCurrency);

			_alertVolumeLabel = Activity.FindViewById<TextView>(Resource.Id.alertVolumeLabel);
			_defaultPhoneVolumeLabel = Activity.FindViewById<TextView>(Resource.Id.defaultPhoneVolumeLabel);
			_phoneRingerVolumeLabel = Activity.FindViewById<TextView>(Resource.Id.phoneRingerVolumeLabel);
            // On generic hardware the volume, brightness, distance and currency controls are
            // hidden and no seek bar listener, tag or brightness handler is attached, so those
            // settings cannot be changed there.
            if (ServiceContainer.Hardware == HardwareType.Generic)
            {
                var brightnessLabel = Activity.FindViewById<TextView>(Resource.Id.brightnessLabel);
				var utcTimeLabel = Activity.FindViewById<TextView>(Resource.Id.DistanceLabel);
				var displayCurrencyLabel = Activity.FindViewById<TextView>(Resource.Id.CurrencyLabel);

                _alertVolume.Visibility = ViewStates.Gone;
                _phoneVolume.Visibility = ViewStates.Gone;
                _ringerVolume.Visibility = ViewStates.Gone;
                layBrightness.Visibility = ViewStates.Gone;

                _alertVolumeLabel.Visibility = ViewStates.Gone;
                _defaultPhoneVolumeLabel.Visibility = ViewStates.Gone;
                _phoneRingerVolumeLabel.Visibility = ViewStates.Gone;
                layBrightnessLabel.Visibility = ViewStates.Gone;

				_rgDistance.Visibility = ViewStates.Gone;
				_rgCurrency.Visibility = ViewStates.Gone;
				utcTimeLabel.Visibility = ViewStates.Gone;
                displayCurrencyLabel.Visibility = ViewStates.Gone;
            }
            else
            {
                // Each bar starts at the current level from its view model. The Tag string is what
                // OnStopTrackingTouch uses to pick which value to update.
                _alertVolume.Max = _alertViewModel.AlertVolumeMax;
                _alertVolume.Progress = _alertViewModel.AlertVolume;
                _alertVolume.Tag = "Alert";
                _alertVolume.SetOnSeekBarChangeListener(this);

                _phoneVolume.Max = _phoneViewModel.VolumeSteps;
                _phoneVolume.Progress = _phoneViewModel.VolumeLevel;
                _phoneVolume.Tag = "Phone";
                _phoneVolume.SetOnSeekBarChangeListener(this);

				_ringerVolume.Max = _phoneViewModel.VolumeSteps;
				_ringerVolume.Progress = _phoneViewModel.RingerLevel;
				_ringerVolume.Tag = "Ringer";
				_ringerVolume.SetOnSeekBarChangeListener(this);

                DisplayBrightness();
                // Attached after DisplayBrightness has set the checkbox from the system mode, so
                // loading the current mode does not write it back.
                _cbAutoBrightness.CheckedChange += AutoBrightness_CheckedChange;
				SetDistance();
				SetCurrency();
            }

			Activity.FindViewById<Button>(Resource.Id.btnSetTimeZone).Click += ButtonSetTimeZone_Click;
			Activity.FindViewById<TextView>(Resource.Id.TimeZoneLabel).Text = Java.Util.Calendar.Instance.TimeZone.GetFriendlyName();

			// Applies on top of the hardware check above: this hardware type also hides the
			// notification options.
			if (ServiceContainer.Hardware == HardwareType.SmartManagerData)
			{
				layNotifications.Visibility = ViewStates.Gone;
			}
        }

        public override void OnResume()
        {
            base.OnResume();

            // Refreshes the busy indicator at once, because IsBusy may have changed while the
            // fragment was paused and no event was received.
            _jobsViewModel.IsBusyChanged += ViewModelOnIsBusyChanged;
            UpdateBusyState();

			ServiceContainer.Resolve<ButtonsViewModel>().ButtonsVisible = false;

			// Resolve failures and subscription errors are ignored, so the screen still opens
			// without a reachability service; the volume controls then stay in whatever enabled
			// state they already have.
			try
			{
                ServiceContainer.Resolve<Services.Network.IReachabilityService>().CurrentProfileConnectionChanged += ReachabilityServiceCurrentProfileConnectionChanged;
			}
			catch
			{
				//Do nothing
			}

            InitialiseTracking();
        }

		public override void OnPause()
		{
			base.OnPause();

			_jobsViewModel.IsBusyChanged -= ViewModelOnIsBusyChanged;

			try
			{
				ServiceContainer.Resolve<Services.Network.IReachabilityService>().CurrentProfileConnectionChanged -= ReachabilityServiceCurrentProfileConnectionChanged;
			}
			catch
			{
				//Do nothing
			}
		}

        private void InitialiseTracking()
        {
            // With no tracking settings the option is removed from the layout. With tracking
            // settings that do not allow changes it keeps its current visibility, which starts as
            // invisible.
            if (_logisticsViewModel.Logistics.Tracking != null)
            {
                if (_logisticsViewModel.Logistics.Tracking.CanUserChangeTrackWhenLoggedOut)
                {
                    _checkTracking.Visibility = ViewStates.Visible;
                    _checkTracking.Checked = _logisticsViewModel.Logistics.Tracking.TrackWhenLoggedOut;
                }
            }
            else
            {
                _checkTracking.Visibility = ViewStates.Gone;
            }
        }

        private void ViewModelOnIsBusyChanged(object sender, EventArgs eventArgs)
        {
            UpdateBusyState();
        }

        private void UpdateBusyState()
        {
            if (_jobsViewModel.IsBusy)
            {
                Activity.SetProgressBarIndeterminateVisibility(true);
            }
            else
            {
                Activity.SetProgressBarIndeterminateVisibility(false);
            }
        }

        private void AutoBrightness_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            SetBrightness(_cbAutoBrightness.Checked);
        }

		#region Notifications

		/// <summary>
		/// Copies stored settings into the controls. Each sound checkbox is enabled only while its
		/// matching notification toggle is on, the same rule the toggle click handlers enforce.
		/// </summary>
		private void LoadNotifications()
		{
			var baseActivity = Activity as BaseActivity;
			_alertSound.Checked = baseActivity.Settings.AlertSound;
			_jobsToggle.Checked = baseActivity.Settings.ShowJobNotifications;
			_jobsSound.Checked = baseActivity.Settings.JobSound;
			_jobsSound.Enabled = _jobsToggle.Checked;

			_messagesToggle.Checked = baseActivity.Settings.ShowMessageNotifications;
			_messagesSound.Checked = baseActivity.Settings.MessageSound;

			_useLightTheme.Checked = baseActivity.Settings.UseLightTheme;

			_messagesSound.Enabled = _messagesToggle.Checked;

			LoadTextSizeSetting(baseActivity.Settings.CurrentTextSize);
		}

		/// <summary>
		/// Shows every size button at its own size and tags it with that size as a float, which
		/// GetSelectedTextSize reads back.
		/// </summary>
		private void LoadTextSizeSetting(float textSize)
		{
			(Activity as BaseActivity).SetTypefaceToSettings(_laySettings);

			RadioButton rbSmall = Activity.FindViewById<RadioButton>(Resource.Id.rbSmall);
			RadioButton rbMedium = Activity.FindViewById<RadioButton>(Resource.Id.rbMedium);
			RadioButton rbLarge = Activity.FindViewById<RadioButton>(Resource.Id.rbLarge);
			RadioButton rbXLarge = Activity.FindViewById<RadioButton>(Resource.Id.rbXLarge);

			rbSmall.SetTextSize(ComplexUnitType.Px, _smallTextSize);
			rbMedium.SetTextSize(ComplexUnitType.Px, _mediumTextSize);
			rbLarge.SetTextSize(ComplexUnitType.Px, _largeTextSize);
			rbXLarge.SetTextSize(ComplexUnitType.Px, _xLargeTextSize);

			rbSmall.Tag = _smallTextSize;
			rbMedium.Tag = _mediumTextSize;
			rbLarge.Tag = _largeTextSize;
			rbXLarge.Tag = _xLargeTextSize;

			// CheckedRadioButtonId is -1 when nothing is checked, so a saved size is applied only
			// on first load and a user's choice is never overwritten. If the saved size matches
			// none of the five values, for example 0 or a size computed for another device height,
			// no button is checked.
			if (_rgTextSizes.CheckedRadioButtonId < 1)
			{
				if (textSize == _defaultTextSize)
				{
					rbLarge.Checked = true;
				}
				else if (textSize == _smallTextSize)
				{
					rbSmall.Checked = true;
				}
				else if (textSize == _mediumTextSize)
				{
					rbMedium.Checked = true;
				}
				else if (textSize == _largeTextSize)
				{
					rbLarge.Checked = true;
				}
				else if (textSize == _xLargeTextSize)
				{
					rbXLarge.Checked = true;
				}
			}
		}

		/// <summary>
		/// Writes all options at once and then asks the app settings view model to save them.
		/// </summary>
		private void SaveNotifications()
		{
			var baseActivity = Activity as BaseActivity;

			baseActivity.Settings.AlertSound = _alertSound.Checked;
			baseActivity.Settings.ShowJobNotifications = _jobsToggle.Checked;
			baseActivity.Settings.JobSound = _jobsSound.Checked;
			baseActivity.Settings.ShowMessageNotifications = _messagesToggle.Checked;
			baseActivity.Settings.MessageSound = _messagesSound.Checked;
			baseActivity.Settings.UseLightTheme = _useLightTheme.Checked;
			baseActivity.Settings.CurrentTextSize = GetSelectedTextSize();

			_appSettingsViewModel.SaveSettings();
		}

		/// <summary>
		/// With no button checked the lookup finds no view and reading its Tag throws; that
		/// exception, like any other here, is caught and 0 is returned as the size.
		/// </summary>
		private float GetSelectedTextSize()
		{
			try
			{
				RadioButton rb = Activity.FindViewById<RadioButton>(_rgTextSizes.CheckedRadioButtonId);
				return (float)rb.Tag;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Left empty so dragging does not apply anything; values are applied only in
		/// OnStopTrackingTouch when the user releases the bar.
		/// </summary>
		public void OnProgressChanged (SeekBar seekBar, int progress, bool fromUser)
		{
		}

		public void OnStartTrackingTouch (SeekBar seekBar)
		{
		}

		public void OnStopTrackingTouch (SeekBar seekBar)
		{
			if (seekBar.Tag.ToString() == "Phone")
			{
				_phoneViewModel.VolumeLevel = seekBar.Progress;
			}
			else if (seekBar.Tag.ToString() == "Ringer")
			{
				_phoneViewModel.RingerLevel = seekBar.Progress;
			}
			else if (seekBar.Tag.ToString() == "Alert")
			{
				// A minimum of 0 or less turns the clamp off. Otherwise a low value is raised to
				// the minimum but never above the bar's Max: with minimum 3 and Max 7, progress 1
				// becomes 3; with minimum 10 and Max 7 it becomes 7.
				if (_appSettingsViewModel.MinimumAlertVolumn > 0 && seekBar.Progress < _appSettingsViewModel.MinimumAlertVolumn)
				{
					seekBar.Progress = Math.Min(seekBar.Max, _appSettingsViewModel.MinimumAlertVolumn);
				}
				_alertViewModel.AlertVolume = seekBar.Progress;
			}
			else if (seekBar.Tag.ToString() == "Brightness")
				Activity.RunOnUiThread(() =>
				{
					SetBrightness(seekBar);
				});
		}


		#endregion

		#region Brightness

		private void CheckTrackingClicked()
		{
			_logisticsViewModel.Logistics.Tracking.TrackWhenLoggedOut = _checkTracking.Checked;
		}

		/// <summary>
		/// Volume bars and their labels are enabled only while the connection is up. The brightness
		/// bar is not affected.
		/// </summary>
		private void ReachabilityServiceCurrentProfileConnectionChanged(bool isConnected)
		{
			_alertVolume.Enabled = isConnected;
			_phoneVolume.Enabled = isConnected;
			_ringerVolume.Enabled = isConnected;

			_alertVolumeLabel.Enabled = isConnected;
			_defaultPhoneVolumeLabel.Enabled = isConnected;
			_phoneRingerVolumeLabel.Enabled = isConnected;
		}

        private void DisplayBrightness()
        {
            //Get the current mode of the screen brightness
            int autoMode = Android.Provider.Settings.System.GetInt(Activity.ContentResolver,
                Android.Provider.Settings.System.ScreenBrightnessMode);
            // In Android's ScreenBrightnessMode, 1 means automatic and 0 means manual, so any
            // other value shows the box unchecked.
            _cbAutoBrightness.Checked = autoMode == 1 ? true : false;

            //Get current brightness level
            int brightness = Android.Provider.Settings.System.GetInt(
                Activity.ContentResolver, Android.Provider.Settings.System.ScreenBrightness);

            // System screen brightness runs from 0 to 255, so the bar's range is fixed to match.
            // Tag and listener are set again on each call; the listener replaces any earlier one.
            _brightness.Max = 255;
            _brightness.Progress = brightness;
            _brightness.Tag = "Brightness";
            _brightness.SetOnSeekBarChangeListener(this);
        }

        /// <summary>
        /// Switches the system to manual mode so the value written takes effect. Unchecking the box
        /// also raises its CheckedChange, which writes manual mode again through
        /// SetBrightness(bool).
        /// </summary>
        private void SetBrightness(SeekBar seekBar)
        {
            int brightness = seekBar.Progress;

            // Set the system setting to manual, gives our app the power to change the screen brightness
            Android.Provider.Settings.System.PutInt(Activity.ContentResolver, Android.Provider.Settings.System.ScreenBrightnessMode, 0);

            //Update checkbox
            _cbAutoBrightness.Checked = false;

			int temp = brightness;
			// Same clamp rule as the alert volume: with minimum brightness 30 and Max 255, a drag
			// to 10 stores 30. DisplayBrightness then reads the stored value back, so the bar
			// moves to 30.
			if (_appSettingsViewModel.MinimumBrightness > 0 && temp < _appSettingsViewModel.MinimumBrightness)
			{
				temp = Math.Min(seekBar.Max, _appSettingsViewModel.MinimumBrightness);
			}
			
            Android.Provider.Settings.System.PutInt(Activity.ContentResolver, Android.Provider.Settings.System.ScreenBrightness, temp);

            DisplayBrightness();
        }
        /// <summary>
        /// Writes only the mode value; the brightness level stays as it is.
        /// </summary>
        private void SetBrightness(bool auto)
        {
            //Set the brightness to automatic (the light sensor adjusts the brighness based on the ambient light) if auto is true,
            //set it to manual if auto is false
            if (auto)
            {
                Android.Provider.Settings.System.PutInt(Activity.ContentResolver, Android.Provider.Settings.System.ScreenBrightnessMode, 1);
            }
            else
            {
                Android.Provider.Settings.System.PutInt(Activity.ContentResolver, Android.Provider.Settings.System.ScreenBrightnessMode, 0);
            }
        }

		private void SetDistance()
		{
			// Any unit other than Km shows Miles. The radio button is checked before the handler
			// is attached, so loading does not write the value back.
			if (_statusBarViewModel.Distance == DistanceSpeed.Km)
			{
				_rgDistance.Check(Resource.Id.rbKm);
			}
			else
			{
				_rgDistance.Check(Resource.Id.rbMiles);
			}

			// Any checked id other than rbKm, including none, stores Miles.
			_rgDistance.CheckedChange += (object sender, RadioGroup.CheckedChangeEventArgs e) =>
			{
				if (_rgDistance.CheckedRadioButtonId == Resource.Id.rbKm)
				{
					_statusBarViewModel.Distance = DistanceSpeed.Km;
				}
				else
				{
					_statusBarViewModel.Distance = DistanceSpeed.Miles;
				}
			};
		}

		private void SetCurrency()
		{
			// Any currency other than Dollar or Pound shows as Euro, and any checked id other than
			// Dollar or Pound stores Euro.
			if (_statusBarViewModel.Currency == Currency.Dollar)
			{
				_rgCurrency.Check(Resource.Id.rbDollar);
			}
			else if (_statusBarViewModel.Currency == Currency.Pound)
			{
				_rgCurrency.Check(Resource.Id.rbPound);
			}
			else
			{
				_rgCurrency.Check(Resource.Id.rbEuro);
			}

			_rgCurrency.CheckedChange += (object sender, RadioGroup.CheckedChangeEventArgs e) =>
			{
				if (_rgCurrency.CheckedRadioButtonId == Resource.Id.rbDollar)
				{
					_statusBarViewModel.Currency = Currency.Dollar;
				}
				else if (_rgCurrency.CheckedRadioButtonId == Resource.Id.rbPound)
				{
					_statusBarViewModel.Currency = Currency.Pound;
				}
				else
				{
					_statusBarViewModel.Currency = Currency.Euro;
				}
			};
		}

		#endregion
		private void AppSettingsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			try
			{
				string property = e.PropertyName;
				// Only TimeZoneId changes are handled: the system time zone is set through
				// AlarmManager and the label is refreshed from the Java calendar's time zone.
				if (property == "TimeZoneId")
				{
					var am = (Activity.GetSystemService("alarm") as AlarmManager);
					am.SetTimeZone(_appSettingsViewModel.TimeZoneId);

					Activity.FindViewById<TextView>(Resource.Id.TimeZoneLabel).Text = Java.Util.Calendar.Instance.TimeZone.GetFriendlyName();
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex.Message, ex);
			}
		}

		private void ButtonSetTimeZone_Click(object sender, EventArgs e)
		{
			// Sets the view model to the time zone step before loading it, then swaps in the
			// question screen. A chosen zone returns through the TimeZoneId PropertyChanged
			// handler above.
			_appSettingsViewModel.Step = AppSettingsViewModel.SettingSteps.TimeZone;
			_appSettingsViewModel.LoadSettingStep();
			this.ReplaceContentFragment(new QuestionFragment(), "DefectComment");
		}
    }
}
