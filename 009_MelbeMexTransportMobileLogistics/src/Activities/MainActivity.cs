/*
 * Runs the app's main screen. It starts on a summary fragment, then swaps content fragments
 * according to the summary view model's pending notification, the first display alert and the
 * options menu. OnResume subscribes handlers to the jobs, apps, login and app-settings view
 * models, and OnPause removes the same four, so their events only reach the activity between
 * resume and pause. UpdateFromModelNotification maps each notification to one or more fragments
 * and clears it afterwards. Where the current profile requires login for that app, it sends the
 * user to login first. The options menu shows logout or profiles depending on login state, plus an
 * unlock or relock item for kiosk mode on NextGen hardware, and it is refreshed when login or
 * kiosk settings change.
 */
using System;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using log4net;
using MelbeMex.Services.Phone;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Dialogs;
using MelbeMex.Transport.Mobile.Logistics.Fragments;
using MelbeMex.Transport.Mobile.Logistics.Fragments.Inspection;
using MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Fragments.SafeJourney;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using System.ComponentModel;

namespace MelbeMex.Transport.Mobile.Logistics.Activities
{
    /// <summary>
    /// Launcher activity. The soft keyboard starts hidden, and the window pans instead of resizing
    /// when the keyboard opens.
    /// </summary>
    [Activity(Theme = "@style/LogisticsTheme.Splash", MainLauncher = true,
        WindowSoftInputMode = SoftInput.AdjustPan | SoftInput.StateHidden)]
    public class MainActivity : BaseActivity
    {
        /// <summary>
        /// Keeps the inflated options menu so SetActionMenus can change its items later. It is null
        /// until OnCreateOptionsMenu runs, which is why SetActionMenus checks it first.
        /// </summary>
        private IMenu _menu;
        /// <summary>
        /// These view models are resolved once, when the activity object is constructed, and kept
        /// for the activity's lifetime.
        /// </summary>
        private readonly PhoneViewModel _phoneViewModel = ServiceContainer.Resolve<PhoneViewModel>();
        private readonly FuelViewModel _fuelViewModel = ServiceContainer.Resolve<FuelViewModel>();
        private readonly SafeJourneyViewModel _safeJourneyViewModel = ServiceContainer.Resolve<SafeJourneyViewModel>();
        private readonly AppsViewModel _appsViewModel = ServiceContainer.Resolve<AppsViewModel>();
		private readonly ILog _log = LogManager.GetLogger(typeof(MainActivity));
		
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Window features must be requested before SetContentView. This enables the
            // indeterminate progress indicator that UpdateBusyState toggles.
            RequestWindowFeature(WindowFeatures.IndeterminateProgress);

            base.OnCreate(savedInstanceState); 
            SetContentView(Resource.Layout.MainLayout);

            // Only on a fresh start. On recreation the fragment manager restores its back stack,
            // so adding Summary again would put a second summary on it.
            if (savedInstanceState == null)
            {
                ReplaceContentFragment(new SummaryFragment(), "Summary");
            }

			// The usage-stats check runs from OnCreate only, so its prompt is offered at most once
			// per activity creation.
			if (IsKioskMode())
			{
				CheckUsageStatsPermission();
			}
		}

        protected override void OnResume()
        {
            base.OnResume();

            // The forced logout flag arrives as an extra on the intent that launched or
            // re-delivered this activity. FromBase selects which of the two messages is shown.
            if (Intent.GetBooleanExtra("ForceLogout", false))
            {
                var message = "You have been logged out as you have logged into another terminal";

                if (Intent.GetBooleanExtra("FromBase", false))
                {
                    message = "You have been logged out of this unit from base.";
                }

                // The dialog callback clears both extras on the activity's intent. Without this,
                // the same logout dialog would appear again on every later OnResume.
                Message("LOGGED OUT", message,
                    (sender1, args, a) =>
                    {
                        BaseActivity baseActivity = a as BaseActivity;
                        baseActivity.Intent.PutExtra("ForceLogout", false);
                        baseActivity.Intent.PutExtra("FromBase", false);
                    });
            }

            // display next alert
            DisplayNextAlert();

            // Paired with the unsubscribe in OnPause. UpdateBusyState runs straight away because
            // busy changes made while paused were not delivered.
            _jobsViewModel.IsBusyChanged += ViewModelOnIsBusyChanged;
            UpdateBusyState();

            // Acts on any notification the summary view model received while this activity was
            // paused.
            UpdateFromModelNotification();

            CheckGpsEnabled();

            _appsViewModel.OnQuestionAnswered += AppsViewModel_OnQuestionAnswered;

            _loginViewModel.PropertyChanged += LoginViewModel_PropertyChanged;
            ServiceContainer.Resolve<AppSettingsViewModel>().PropertyChanged += AppSettingViewModel_PropertyChanged;

            // Does nothing if the options menu has not been created yet. OnCreateOptionsMenu calls
            // it again once it exists.
            SetActionMenus();
        }
        
        /// <summary>
        /// No alert screen is opened while a call is ringing or connected. The alert stays first
        /// and is shown on a later call to this method, such as from OnResume or OnBackPressed.
        /// </summary>
        protected override void DisplayNextAlert()
        {
            if (_phoneViewModel.PhoneState == PhoneStateEnum.Ringing ||
                _phoneViewModel.PhoneState == PhoneStateEnum.Connected)
            {
                return;
            }

            var alert = _alertViewModel.FirstDisplayAlert;
			if (alert != null)
			{
				_log.Debug("firstDisplayAlert type details, type name: " + alert.GetType().Name + " Details: " + alert.ToString());
			}
			// A ShowMessage alert opens the AlertMessage screen unless that screen is already
			// current, so repeated calls do not stack copies. The return means ShowAppScreen is
			// not also handled in the same pass.
			if (alert != null && alert.ActionFlags.HasFlag(Services.Models.Alert.AlertActionFlags.ShowMessage) &&
                CurrentFragmentName != "AlertMessage")
            {
				_log.Debug("firstDisplayAlert Show message - updating...");
				RunOnUiThread(() =>
				{
					FragmentManager.ExecutePendingTransactions();
				}); 

				ReplaceContentFragment(new AlertMessageFragment(), "AlertMessage");
                return;
            }

            // A ShowAppScreen alert is routed through the summary notification path. For example,
            // StartInspection sets ShowInspection, and UpdateFromModelNotification then opens
            // InspectionSummary and resets the notification to None.
            if (alert != null && alert.ActionFlags.HasFlag(Services.Models.Alert.AlertActionFlags.ShowAppScreen))
            {
				_log.Debug("firstDisplayAlert Show app screen - updating...");
                switch (alert.AlertType)
                {
                    case Services.Models.Alert.AlertTypes.DriverPointInteraction:
                        _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowDriverPoints;
                        UpdateFromModelNotification();
                        break;
                    case Services.Models.Alert.AlertTypes.LoginWhenMoving:
                        Login();
                        break;
                    case Services.Models.Alert.AlertTypes.StartInspection:
                        _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowInspection;
                        UpdateFromModelNotification();
                        break;
                    case Services.Models.Alert.AlertTypes.PassengerBarCodePassengerAdded:
                        _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowCurrentJob;
                        UpdateFromModelNotification();
                        break;
                }

                // Completed for every ShowAppScreen alert, including alert types the switch does
                // not name, which change no screen.
                alert.AlertActionComplete();
            }
        }

        /// <summary>
        /// Each login-gated case returns right after Login(). That skips the reset at the end of
        /// this method, so the notification stays pending and is acted on the next time this method
        /// runs.
        /// </summary>
        public override void UpdateFromModelNotification()
        {
            // Login state is read once and used by every gate below.
            var loggedIn = AnyUserLoggedIn();

            switch (_summaryViewModel.ShowNotification)
            {
                case SummaryViewModel.ShowNotifications.ShowDeclarations:
                case SummaryViewModel.ShowNotifications.ShowCommentDeclaration:
                    if (!loggedIn && _logisticsViewModel.Logistics.CurrentProfile.IsLoginRequiredForApp(AppNames.IAP))
                    {
                        Login();
                        return;
                    }

                    // For ShowCommentDeclaration, the mass fragment is pushed on top of the
                    // declarations list, so going back lands on the list instead of leaving IAP.
                    ReplaceContentFragment(new IAPDeclarationsFragment(), "IAP");

                    if (_summaryViewModel.ShowNotification ==
                        SummaryViewModel.ShowNotifications.ShowCommentDeclaration)
                    {
                        ReplaceContentFragment(new IAPDeclareMassFragment(), "IAPDeclareMass");
                    }

                    break;
                case SummaryViewModel.ShowNotifications.ShowJobs:
                case SummaryViewModel.ShowNotifications.ShowJob:
                case SummaryViewModel.ShowNotifications.ShowCurrentJob:
                    if (!loggedIn && _logisticsViewModel.Logistics.CurrentProfile.IsLoginRequiredForApp(AppNames.Jobs))
                    {
                        Login();
                        return;
                    }

                    // ShowJobs opens the list only. ShowCurrentJob uses the jobs model's current
                    // job, and ShowJob uses the selected job. Both pass true, so the jobs list is
                    // pushed under the job screen.
                    if (_summaryViewModel.ShowNotification == SummaryViewModel.ShowNotifications.ShowJobs)
                    {
                        ReplaceContentFragment(new JobsFragment(), "Jobs");
                    }
                    else if (_summaryViewModel.ShowNotification == SummaryViewModel.ShowNotifications.ShowCurrentJob)
                    {
						var currentJob = _jobsViewModel.JobsModel.CurrentJob;
						ShowJob(currentJob, true);
                    }
                    else
                    {
                        ShowJob(_jobsViewModel.SelectedJob, true);
                    }

                    break;
                case SummaryViewModel.ShowNotifications.ShowMessages:
                case SummaryViewModel.ShowNotifications.ShowMessage:
                    if (!loggedIn && _logisticsViewModel.Logistics.CurrentProfile.IsLoginRequiredForApp(AppNames.Messages))
                    {
                        Login();
                        return;
                    }

                    ReplaceContentFragment(new MessagesFragment(), "Messages");

                    if (_summaryViewModel.ShowNotification == SummaryViewModel.ShowNotifications.ShowMessage)
                    {
                        // The selected message is marked read before its screen is opened.
                        _jobsViewModel.SelectedMessage.SetMessageRead();
                        ReplaceContentFragment(new MessageFragment(), "Message");
                    }

                    break;
                // Summary, the safe journey screens, Phone, StopWork, Inspection, RetroBreak,
                // CreateNewJob and JobQuestion open without a login check.
                case SummaryViewModel.ShowNotifications.ShowSummary:
                    ReplaceContentFragment(new SummaryFragment(), "Summary");
                    break;
                case SummaryViewModel.ShowNotifications.ShowBreak:
                    if (!loggedIn && _logisticsViewModel.Logistics.CurrentProfile.IsLoginRequiredForApp(AppNames.Break))
                    {
                        Login();
                        return;
                    }

                    ReplaceContentFragment(new FatigueBreakFragment(), "Break");
                    break;
                case SummaryViewModel.ShowNotifications.ShowMass:
                    if (!loggedIn && _logisticsViewModel.Logistics.CurrentProfile.IsLoginRequiredForApp(AppNames.Mass))
                    {
                        Login();
                        return;
                    }

                    ReplaceContentFragment(new MassManagementFragment(), "Mass");
                    break;
                case SummaryViewModel.ShowNotifications.ShowFuel:
                    if (!loggedIn && _logisticsViewModel.Logistics.CurrentProfile.IsLoginRequiredForApp(AppNames.Fuel))
                    {
                        Login();
                        return;
                    }

                    // Wizard stages are reloaded before the fuel fragment is created, so the new
                    // screen reads the refreshed stages.
                    _fuelViewModel.ReloadWizardStages();

                    ReplaceContentFragment(new FuelFragment(), "Fuel");
                    break;
                case SummaryViewModel.ShowNotifications.ShowSMS:
                    if (!loggedIn && _logisticsViewModel.Logistics.CurrentProfile.IsLoginRequiredForApp(AppNames.SMS))
                    {
                        Login();
                        return;
                    }

                    ReplaceContentFragment(new SmsesFragment(), "Smses");
                    break;
                case SummaryViewModel.ShowNotifications.ShowJobState:
                    if (!loggedIn && _logisticsViewModel.Logistics.CurrentProfile.IsLoginRequiredForApp(AppNames.JobState))
                    {
                        Login();
                        return;
                    }

                    ReplaceContentFragment(new JobStateFragment(), "JobState");
                    break;
                case SummaryViewModel.ShowNotifications.ShowDriverPoints:
                    if (!loggedIn && _logisticsViewModel.Logistics.CurrentProfile.IsLoginRequiredForApp(AppNames.DriverPoints))
                    {
                        Login();
                        return;
                    }

                    ReplaceContentFragment(new DriverPointsDashFragment(), "DriverPointsDash");
                    break;
                case SummaryViewModel.ShowNotifications.ShowSafeJourneyPlan:
                    ReplaceContentFragment(new SafeJourneyPlanListFragment(), "SafeJourneyPlanList");
                    // The plan list is always pushed. The plan itself and, for messages, the
                    // message list are stacked on top only when a plan is selected, so back steps
                    // through them in reverse.
                    if (_safeJourneyViewModel.SelectedSJP != null)
                    {
                        ReplaceContentFragment(new SafeJourneyPlanFragment(), "SafeJourneyPlan");
                    }
                    break;
                case SummaryViewModel.ShowNotifications.ShowSafeJourneyPlanMessage:
                    ReplaceContentFragment(new SafeJourneyPlanListFragment(), "SafeJourneyPlanList");
                    if (_safeJourneyViewModel.SelectedSJP != null)
                    {
                        ReplaceContentFragment(new SafeJourneyPlanFragment(), "SafeJourneyPlan");
                        ReplaceContentFragment(new SafeJourneyMessageListFragment(), "SafeJourneyMessageList");
                    }
                    break;
                case SummaryViewModel.ShowNotifications.ShowPhone:
                    ReplaceContentFragment(new PhoneFragment(), "Phone");
                    break;
                case SummaryViewModel.ShowNotifications.ShowStopWork:
                    ReplaceContentFragment(new StopWorkFragment(), "StopWork");
                    break;
                case SummaryViewModel.ShowNotifications.ShowInspection:
                    ReplaceContentFragment(new InspectionSummaryFragment(), "InspectionSummary");
                    break;
                case SummaryViewModel.ShowNotifications.ShowRetroBreak:
                    // The question type is set before the fragment is created, so the same Break
                    // screen used by ShowBreak opens on the retro break question.
                    _fatigueBreakViewModel.QuestionType = FatigueBreakViewModel.FatigueBreakQuestions.RetroBreakType;
                    ReplaceContentFragment(new FatigueBreakFragment(), "Break");
                    break;
                case SummaryViewModel.ShowNotifications.ShowCreateNewJob:
                    ReplaceContentFragment(new JobsFragment(), "Jobs");
                    ReplaceContentFragment(new CreateNewJobFragment(), "CreateNewJob");
                    break;
                case SummaryViewModel.ShowNotifications.ShowJobQuestion:
                    ReplaceContentFragment(new JobsFragment(), "Jobs");
                    break;
			}

            // ShowPhone is left in place and every other value is cleared. A value no case names,
            // such as None, changes no screen.
            if (_summaryViewModel.ShowNotification != SummaryViewModel.ShowNotifications.ShowPhone)
            {
                _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.None;
            }
        }

        /// <summary>
        /// Removes exactly the handlers added in OnResume, so view model events are not handled
        /// while the activity is in the background.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();

            _jobsViewModel.IsBusyChanged -= ViewModelOnIsBusyChanged;
            _appsViewModel.OnQuestionAnswered -= AppsViewModel_OnQuestionAnswered;
            _loginViewModel.PropertyChanged -= LoginViewModel_PropertyChanged;
            ServiceContainer.Resolve<AppSettingsViewModel>().PropertyChanged -= AppSettingViewModel_PropertyChanged;
        }

        /// <summary>
        /// Keeps the menu for later updates and sets item visibility and status now. Returning true
        /// makes the menu display.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.MenuMain, menu);
            _menu = menu;

            SetActionMenus();

            SetStatusIcon();

            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // any button press clears all alerts
            CancelCurrentAlert();

            // Logging out and opening profiles are mutually exclusive in the menu, because
            // SetActionMenus shows only one of them at a time.
            if (item.ItemId == Resource.Id.menuStandardItemLogout)
            {
                Logout(true, false);
                return true;
            }

            if (item.ItemId == Resource.Id.menuStandardItemProfiles)
            {
                // The profiles activity type comes from the service container rather than being
                // fixed here. Its result is requested with code 0, as for About.
                var activity = new Intent(this, ServiceContainer.ProfilesActivity);
                StartActivityForResult(activity, 0);
                return true;
            }

            if (item.ItemId == Resource.Id.menuStandardItemAbout)
            {
                var activity = new Intent(this, typeof (AboutActivity));
                StartActivityForResult(activity, 0);
                return true;
            }

            // One item toggles kiosk mode. When locked, it asks for a numeric code and compares it
            // with the device's unlock key. When unlocked, it relocks immediately without a code.
            if (item.ItemId == Resource.Id.menuStandardItemUnlock)
            {
                if (IsKioskMode())
                {
                    var deviceId = AndroidExtensions.GetAndroidID(this);
                    // The device ID is shown in the prompt alongside the request for the unlock
                    // code.
                    var message = $"Please enter the unlock code.  \nYour Device ID is {deviceId}.";
                    var dialog = Input("Unlock Device", message, "Enter Unlock Code", "Unlock", null,
                        InputTypes.ClassNumber);
                    dialog.Cancelable = true;
                    dialog.SetRightButtonClick((sender, args, a) =>
                    {
                        var unlockDialog = sender as InputDialog;
                        var mainActivity = a as MainActivity;

                        // Exact string comparison, so a code with extra spaces or a different
                        // length fails.
                        if (AndroidExtensions.GetAndroidUnlockKey(mainActivity) == unlockDialog.Input)
                        {
                            mainActivity.Settings.KioskModeEnabled = false;
                            mainActivity.SaveSettings();
                            // Invalidating the menu makes the system call OnCreateOptionsMenu
                            // again, where SetActionMenus retitles the item to Relock now that
                            // kiosk mode is off.
                            mainActivity.InvalidateOptionsMenu();
                            mainActivity.Message("Unlock Successful", "Your device has been unlocked.", null);
                        }
                        else
                        {
                            mainActivity.Message("Unlock Failed", "Incorrect unlock code.", null);
                        }
                    });
                }
                else
                {
                    Settings.KioskModeEnabled = true;
                    SaveSettings();
                    // Relocking retitles the item directly instead of rebuilding the menu.
                    item.SetTitle("Unlock");
                }
                return true;
            }

            if (item.ItemId == 16908332)
            {
                OnBackPressed();
                return true;
            }

            // Any item not handled above goes to the base activity.
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Back has three paths. On the summary screen, Android hardware asks before finishing and
        /// other hardware ignores back. On an alert screen, the screen is popped and the alert
        /// cancelled. Otherwise, sub-view-models are reset before popping.
        /// </summary>
        public override void OnBackPressed()
        {
            if (IsCurrentFragmentSummary())
            {
                if (ServiceContainer.Hardware == HardwareType.Android)
                {
                    Confirm(
                        "EXIT APP?",
                        "Are you sure you want to exit the app?",
                        (sender, args, a) => (a as BaseActivity).Finish());
                }
                return;
            }

            if (CurrentFragmentName == "AlertMessage")
            {
                // The alert is read before the pop, so the one cancelled is the alert that was
                // being shown.
                var alert = _alertViewModel.FirstDisplayAlert;
                RunOnUiThread(() =>
                {
                    base.OnBackPressed();
                });
                if (alert != null)
                {
                    alert.AlertCancelled(true);
                }
                return;
            }
            
            // ensure member models reset their internal state
            ServiceContainer.Resolve<IncidentReportViewModel>().BackPressed();
            // Each of these view models is told about the back press before the fragment is
            // popped.
            ServiceContainer.Resolve<DefectReportViewModel>().BackPressed();
            ServiceContainer.Resolve<InspectionViewModel>().BackPressed();
            ServiceContainer.Resolve<PassengerJobViewModel>().QuestionBackPressed();
            
            base.OnBackPressed();
            // After popping, the next pending alert can open over the screen the user returned to.
            DisplayNextAlert();
        }

        public override void ResetToSummary()
        {
            // reset to the first screen, essentially
            if (CurrentFragmentName != "Summary")
            {
                CancelCurrentAlert();
                try
                {
                    // With flag 0, every entry above the Summary entry is popped and Summary
                    // itself stays. Any exception from the pop is swallowed.
                    FragmentManager.PopBackStack("Summary", 0);
                }
                catch
                {
                }
            }
        }

        protected override bool IsCurrentFragmentSummary()
        {
            try
            {
                var count = FragmentManager.BackStackEntryCount;
                // A stack with fewer than two entries counts as the summary screen. For example, a
                // count of 1 returns true, and a count of 3 checks the name of the entry at index
                // 2.
                if (count < 2)
                {
                    return true;
                }

                return FragmentManager.GetBackStackEntryAt(count - 1).Name == "Summary";
            }
            catch
            {
                // If the back stack cannot be read, the screen is treated as not the summary, so
                // back falls through to normal handling.
                return false;
            }
        }

        public override void ShowStopWork()
        {
            ReplaceContentFragment(new StopWorkFragment(), "StopWork");
        }

        public override void ShowJob(Services.Models.Jobs.ShellJob job, bool addJobsFragment = false)
        {
            // find the actual job
            _jobsViewModel.SelectedJob = job;

            // The selected job is read back after being set. If it is null or its dispatch id
            // differs from the requested job's, no screen is opened and the job is not marked
            // read.
            if (_jobsViewModel.SelectedJob == null || _jobsViewModel.SelectedJob.Job.DispatchId != job.Job.DispatchId)
            {
                return;
            }

            // Marked read by the driver once it is confirmed as the selected job.
            job.IsJobReadByDriver = true;
            
            if (addJobsFragment)
            {
                ReplaceContentFragment(new JobsFragment(), "Jobs");
            }

            // bus job?
            if (job.Job.JobType == GenericProtocol.Logistics.Jobs.JobTypes.Simple)
            {
                ReplaceContentFragment(new SimpleLegDetailsFragment(), "LegDetails");
            }
            else if (job.Job.JobType == GenericProtocol.Logistics.Jobs.JobTypes.BusJob)
            {
                ReplaceContentFragment(new BusJobDetailsFragment(), "BusJobDetails");
            }
            else if (job.Job.JobType == GenericProtocol.Logistics.Jobs.JobTypes.BusJobPassenger)
            {
                // A BusJobPassenger job is cast to the passenger job type to read its manifest
                // flag.
                if (((Services.Models.Jobs.ShellPassengerJob)job).PassengerManifestJob)
                {
                    ReplaceContentFragment(new PassengerManifestFragment(), "PassengerManifest");
                }
                else
                {
                    ReplaceContentFragment(new PassengerJobDetailsFragment(), "PassengerJobDetails");
                }
            }
            else
            {
                ReplaceContentFragment(new LegsFragment(), "Legs");
            }
        }

        public void UpdateBusyState()
        {
            // The indicator is switched on the UI thread, so this method can be called from any
            // thread.
            RunOnUiThread(() =>
            {
                if (_jobsViewModel.IsBusy)
                {
                    SetProgressBarIndeterminateVisibility(true);
                }
                else
                {
                    SetProgressBarIndeterminateVisibility(false);
                }
            });
        }

        private void AppsViewModel_OnQuestionAnswered(AppsViewModel.AppsQuestions appsQuestion, string answer)
        {
            // Only a "Y" answer acts. It opens the system usage access or location settings page,
            // depending on which question was answered.
            if (appsQuestion == AppsViewModel.AppsQuestions.ConfirmAccessUsageData &&
                answer == "Y")
            {
                StartActivity(new Intent(Android.Provider.Settings.ActionUsageAccessSettings));
            }
            else if (appsQuestion == AppsViewModel.AppsQuestions.ConfirmEnableGps && answer == "Y")
            {
                StartActivity(new Intent(Android.Provider.Settings.ActionLocationSourceSettings));
            }
        }

        private void ViewModelOnIsBusyChanged(object sender, EventArgs eventArgs)
        {
            UpdateBusyState();
        }

        private void CheckGpsEnabled()
        {
            // The check applies only when GPS comes from LocationHandlerGpsService. It runs at
            // most once, because CheckGpsComplete is set and saved before the provider is checked,
            // even if the user declines.
            if (_logisticsViewModel.Logistics != null && _logisticsViewModel.Logistics.Gps is LocationHandlerGpsService &&
                !Settings.CheckGpsComplete)
            {
                Settings.CheckGpsComplete = true;
                SaveSettings();
                LocationManager locationManager = GetSystemService(LocationService) as LocationManager;

                // Not asked if a question screen is already current, so it does not replace a
                // question in progress.
                if (!locationManager.IsProviderEnabled(LocationManager.GpsProvider) && CurrentFragmentName != "Question")
                {
                    _appsViewModel.AskSingleQuestion(AppsViewModel.AppsQuestions.ConfirmEnableGps);
                    ReplaceContentFragment(new QuestionFragment(), "Question");
                }
            }
        }

        private void LoginChanged(string providerName, LoginResult result)
        {
            // Menus are refreshed only after a successful status change, on the UI thread, because
            // menu items are view state.
            if (result.IsStatusChangeSuccessful)
            {
                RunOnUiThread(() =>
                {
                    SetActionMenus();
                });
            }
        }

        private void SetActionMenus()
        {
            if (_menu != null)
            {
                var logoutItem = _menu.FindItem(Resource.Id.menuStandardItemLogout);
                var profilesItem = _menu.FindItem(Resource.Id.menuStandardItemProfiles);

                // Logged in shows logout and hides profiles, otherwise the reverse. This is
                // skipped if either item is missing from the menu.
                if (logoutItem != null && profilesItem != null)
                {
                    if (AnyUserLoggedIn())
                    {
                        logoutItem.SetVisible(true);
                        profilesItem.SetVisible(false);
                    }
                    else
                    {
                        logoutItem.SetVisible(false);
                        profilesItem.SetVisible(true);
                    }
                }

                var unlockItem = _menu.FindItem(Resource.Id.menuStandardItemUnlock);
                if (unlockItem != null)
                {
                    var show = false;

                    // The unlock item is shown only on NextGen hardware. While logistics is
                    // running, a true RemoveKiosk override on the current profile hides it. Its
                    // title is Unlock in kiosk mode and Relock otherwise.
                    if (ServiceContainer.Hardware == HardwareType.NextGen)
                    {
                        var enabled = true;

                        if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
                        {
                            enabled = !((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).GetOverrideBool("RemoveKiosk", false);
                        }

                        if (enabled)
                        {
                            show = true;

                            if (IsKioskMode())
                            {
                                unlockItem.SetTitle("Unlock");
                            }
                            else
                            {
                                unlockItem.SetTitle("Relock");
                            }
                        }
                    }
                    unlockItem.SetVisible(show);
                }
            }
        }

        /// <summary>
        /// Check for PACKAGE_USAGE_STATS permission state here. On API 21+  versions of the OS this is required for kiosk mode to function fully
        /// If it hasn't been apporoved, send the user to the settings page, where they can manually enable "permit usage access" for this app.
        /// </summary>
        private void CheckUsageStatsPermission()
        {
            // Only NextGen hardware on API 21 or later is checked. The app-ops mode for usage
            // stats is read for this app's uid and package, and any mode other than Allowed leads
            // to the prompt.
            if (ServiceContainer.Hardware == HardwareType.NextGen)
            {
                if ((int)Build.VERSION.SdkInt >= 21)
                {
                    AppOpsManager appOps = (AppOpsManager)GetSystemService(AppOpsService);
                    var usageModeCheck = appOps.CheckOpNoThrow("android:get_usage_stats", Android.OS.Process.MyUid(), PackageName);
                    if (usageModeCheck != AppOpsManagerMode.Allowed)
                    {
                        // The question is not asked if a question screen is already current, so it
                        // does not replace one in progress.
                        if (CurrentFragmentName != "Question")
                        {
                            _appsViewModel.AskSingleQuestion(AppsViewModel.AppsQuestions.ConfirmAccessUsageData);
                            ReplaceContentFragment(new QuestionFragment(), "Question");
                        }
                    }
                }
            }
        }

        private void LoginViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only login and logout results change the menu. Other login view model properties are
            // ignored.
            if (e.PropertyName == "LoginComplete" ||
                e.PropertyName == "ForcedLoggedOut" ||
                e.PropertyName == "ForcedLoggedOutBase" ||
                e.PropertyName == "LogoutComplete")
            {
                SetActionMenus();
            }
        }

        private void AppSettingViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only this property name refreshes the menu, which re-evaluates the kiosk override
            // that controls the unlock item.
            if (e.PropertyName == "KisokProfileOverrideChanged")
            {
                SetActionMenus();
            }
        }
    }
}
