/*
 * Runs a status strip and the host activity's action bar. It shows a clock, job and message
 * counters, speed, speed limit, connectivity, ignition, satellite and fatigue or break indicators,
 * and it offers tap targets for jobs, messages, login and home. Values come from view models
 * resolved through ServiceContainer, and StatusBarViewModel.PropertyChanged is handled from attach
 * to detach, with each property name routed to one or more Update methods on the UI thread.
 * OnViewCreated finds the views, sizes fonts from the device height, starts a one-second clock
 * timer and hooks job and summary events that OnDestroy unhooks. Many Update methods return early
 * while the activity or their view is still null, because property events can arrive before the
 * views exist.
 */
using Android.App;
using Android.OS;
using Android.Views;
using System;
using MelbeMex.Transport.Mobile.Logistics.Services;
using System.Timers;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using Android.Content;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class StatusBarFragment : Fragment
    {
        /// <summary>
        /// Host activity cast to BaseActivity, set in OnAttach; it supplies ActionBarView,
        /// DeviceHeight, SetTypeface, RunOnUiThread and the navigation calls (Login, Logout,
        /// ResetToSummary) used below.
        /// </summary>
        BaseActivity _activity;

        /// <summary>
        /// Ticks once a second to refresh the clock text; created in OnViewCreated and disposed in
        /// OnDestroy.
        /// </summary>
        Timer _clockTimer;

        /// <summary>
        /// Tap targets and containers from the fragment's own layout; the clock container may be
        /// absent, so it is null-checked before use.
        /// </summary>
        Android.Views.View _layJob;
        Android.Views.View _layMessage;
        LinearLayout _layLogin;
        LinearLayout _layHome;
        Android.Views.View _layGps;
        Android.Views.View _laySat;
        Android.Views.View _layClock;

        TextView _tvJobCount;
        TextView _tvMessageCount;

        TextView _tvSpeed, _tvSpeedUnit;

        TextView _tvClock;
        TextView _tvGpsCount;

        TextView _driverTextView, _driverPointsTextView, _driverPointsLabel;
        TextView _statusTextView, _breakForTextView, _breakInTextView, _breakForLabel, _breakInLabel;

        TextView _tvSatSignal;
        TextView _tvDate;

        ImageView _ivSpeedLimit;
        ImageView _ivWifi;
        ImageView _ivGprs;
        ImageView _ivGps;
        ImageView _ivIgnition;
        ImageView _ivSat;
        ImageView _ivHome;

        /// <summary>
        /// View models are resolved when the fragment object is constructed, before OnAttach, so
        /// they are available to every lifecycle method and event handler.
        /// </summary>
        StatusBarViewModel _statusBarViewModel = ServiceContainer.Resolve<StatusBarViewModel>();
        JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
        SummaryViewModel _summaryViewModel = ServiceContainer.Resolve<SummaryViewModel>();
        /// <summary>
        /// Resolved through the interface and converted with "as", so this field is null if the
        /// registered implementation is not a ProfilesViewModel.
        /// </summary>
        ProfilesViewModel _profilesViewModel = ServiceContainer.Resolve<IProfilesViewModel>() as ProfilesViewModel;
        LoginViewModel _loginViewModel = ServiceContainer.Resolve<LoginViewModel>();
        TripViewModel _tripViewModel = ServiceContainer.Resolve<TripViewModel>();
        VehicleUsageViewModel _vehicleUsageViewModle = ServiceContainer.Resolve<VehicleUsageViewModel>();
        InspectionViewModel _inspectionViewModel = ServiceContainer.Resolve<InspectionViewModel>();

        /// <summary>
        /// Subscribes to status bar property changes as soon as the fragment is attached, before
        /// its views exist; this is why the property handler and many Update methods check their
        /// views for null.
        /// </summary>
        public override void OnAttach(Android.App.Activity activity)
        {
            base.OnAttach(activity);

            _activity = activity as BaseActivity;

            _statusBarViewModel.PropertyChanged += StatusBarViewModel_PropertyChanged;
        }

        /// <summary>
        /// Unsubscribes the handler added in OnAttach so a detached fragment no longer reacts to
        /// view model changes.
        /// </summary>
        public override void OnDetach()
        {
            base.OnDetach();

            _statusBarViewModel.PropertyChanged -= StatusBarViewModel_PropertyChanged;
        }

        /// <summary>
        /// Inflates without attaching to the container (false), leaving the fragment manager to add
        /// the view.
        /// </summary>
        public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.StatusBarLayout, container, false);
        }

        /// <summary>
        /// Wires every view, applies fonts, starts the clock and hooks the remaining events; it
        /// must run before any Update method that touches views without a null check.
        /// </summary>
        public override void OnViewCreated(Android.Views.View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            _layJob = View.FindViewById<Android.Views.View>(Resource.Id.layJob);
            _layMessage = View.FindViewById<Android.Views.View>(Resource.Id.layMessage);
            _layLogin = View.FindViewById<LinearLayout>(Resource.Id.layLogin);
            _layHome = View.FindViewById<LinearLayout>(Resource.Id.layHome);
            _layGps = View.FindViewById<Android.Views.View>(Resource.Id.layGps);
            _laySat = View.FindViewById<Android.Views.View>(Resource.Id.laySat);
            _layClock = View.FindViewById<Android.Views.View>(Resource.Id.layClock);

            _tvJobCount = View.FindViewById<TextView>(Resource.Id.tvJobCount);
            _tvMessageCount = View.FindViewById<TextView>(Resource.Id.tvMessageCount);
            _tvSpeed = View.FindViewById<TextView>(Resource.Id.tvSpeed);
            _tvSpeedUnit = View.FindViewById<TextView>(Resource.Id.tvSpeedUnit);
            _tvClock = View.FindViewById<TextView>(Resource.Id.tvClock);
            _tvDate = View.FindViewById<TextView>(Resource.Id.tvDate);
            _tvGpsCount = View.FindViewById<TextView>(Resource.Id.tvGpsCount);
            _tvSatSignal = View.FindViewById<TextView>(Resource.Id.tvSatSignal);

            _ivSpeedLimit = View.FindViewById<ImageView>(Resource.Id.ivSpeedLimit);
            _ivWifi = View.FindViewById<ImageView>(Resource.Id.ivWiFi);
            _ivGprs = View.FindViewById<ImageView>(Resource.Id.ivGprs);
            _ivGps = View.FindViewById<ImageView>(Resource.Id.ivGps);
            _ivIgnition = View.FindViewById<ImageView>(Resource.Id.ivIgnition);
            _ivSat = View.FindViewById<ImageView>(Resource.Id.ivSat);
            _ivHome = View.FindViewById<ImageView>(Resource.Id.ivHome);

            // These views belong to the activity's action bar, not to this fragment's layout, so
            // they are looked up through ActionBarView.
            _driverTextView = _activity.ActionBarView.FindViewById<TextView>(Resource.Id.tvDriverName);
            _driverPointsTextView = _activity.ActionBarView.FindViewById<TextView>(Resource.Id.tvPoints);
            _driverPointsLabel = _activity.ActionBarView.FindViewById<TextView>(Resource.Id.tvPointsLabel);
            _statusTextView = _activity.ActionBarView.FindViewById<TextView>(Resource.Id.tvStatus);
            _breakForTextView = _activity.ActionBarView.FindViewById<TextView>(Resource.Id.tvBreakFor);
            _breakForLabel = _activity.ActionBarView.FindViewById<TextView>(Resource.Id.tvBreakForLabel);
            _breakInTextView = _activity.ActionBarView.FindViewById<TextView>(Resource.Id.tvBreakIn);
            _breakInLabel = _activity.ActionBarView.FindViewById<TextView>(Resource.Id.tvBreakInLabel);


            // Sets the clock text right away so it is not blank for the first second before the
            // timer ticks.
            UpdateDateTime();

            _driverTextView.Text = _statusBarViewModel.DriverName;

            // A one-second interval lets the formats with seconds advance on every tick.
            _clockTimer = new Timer(1000);
            _clockTimer.Start();

            // Counts and indicators are drawn from the view models' current state here; later
            // changes arrive through events.
            UpdateJobCount();
            UpdateMessageCount();
            InitialiseStatusBar();

            // Font sizes scale with the device height through Utility.GetPercent, with factors 1.7
            // for small counters and date, 2.1 for the speed unit, 2.6 for the clock and 6.0 for
            // the speed; UpdateTimeView uses the same 2.6 and 1.7 as defaults.
            int dateFontSize = Utility.GetPercent(_activity.DeviceHeight, 1.7);
            int dtFontSize = Utility.GetPercent(_activity.DeviceHeight, 2.1);
            int clockFontSize = Utility.GetPercent(_activity.DeviceHeight, 2.6);
            int speedFontSize = Utility.GetPercent(_activity.DeviceHeight, 6.0);

            _activity.SetTypeface(_tvJobCount, "fonts/effra_heavy.ttf", dateFontSize);
            _activity.SetTypeface(_tvMessageCount, "fonts/effra_heavy.ttf", dateFontSize);
            _activity.SetTypeface(_tvSpeed, "fonts/effra_heavy.ttf", speedFontSize);
            _activity.SetTypeface(_tvSpeedUnit, "fonts/effra_regular.ttf", dtFontSize);
            _activity.SetTypeface(_tvClock, "fonts/effra_heavy.ttf", clockFontSize);
            // The date view is optional in the layout, and the same null check later decides which
            // clock format path UpdateDateTime takes.
            if (_tvDate != null)
            {
                _activity.SetTypeface(_tvDate, "fonts/effra_heavy.ttf", dateFontSize);
            }
            _activity.SetTypeface(_tvGpsCount, "fonts/effra_heavy.ttf", dateFontSize);
            _activity.SetTypeface(_tvSatSignal, "fonts/effra_heavy.ttf", dateFontSize);

            // Applies the regular face to the whole action bar view at clock size.
            _activity.SetTypeface(_activity.ActionBarView, "fonts/effra_regular.ttf", clockFontSize);

            // Sets the home icon from the current summary visibility, because the visibility event
            // subscribed below only reports later changes.
            SummaryViewModel_OnSummaryVisibilityChanged(_summaryViewModel.SummaryVisible);

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the handler has to
            // marshal to the UI thread before it touches the clock view.
            _clockTimer.Elapsed += ClockTimer_Elapsed;

            _layJob.Click += Job_Click;
            _layMessage.Click += Message_Click;
            _layLogin.Click += Login_Click;
            _layHome.Click += Home_Click;

            // Job and summary events are hooked here and unhooked in OnDestroy, unlike the status
            // bar event, which follows attach and detach.
            _jobsViewModel.OnJobsModelInitialised += JobsViewModel_OnJobsModelInitialised;

            _summaryViewModel.OnSummaryPageNumberChanged += SummaryViewModel_OnSummaryPageNumberChanged;
            _summaryViewModel.OnSummaryVisibilityChanged += SummaryViewModel_OnSummaryVisibilityChanged;
            // Tapping the clock to cycle time display modes is only enabled when the layout
            // provides the clock container; UpdateTimeView then applies the current mode.
            if (_layClock != null)
            {
                _layClock.Click += Time_Click;
                UpdateTimeView();
            }
        }

        /// <summary>
        /// Removes the handlers added in OnViewCreated and disposes the timer; the null check
        /// covers a fragment destroyed before its view was created.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();

            _jobsViewModel.OnJobsModelInitialised -= JobsViewModel_OnJobsModelInitialised;

            _summaryViewModel.OnSummaryPageNumberChanged -= SummaryViewModel_OnSummaryPageNumberChanged;
            _summaryViewModel.OnSummaryVisibilityChanged -= SummaryViewModel_OnSummaryVisibilityChanged;

            if (_clockTimer != null)
            {
                _clockTimer.Dispose();
            }
        }

        /// <summary>
        /// The page number argument is ignored and CurrentPageNumber is read instead; the summary
        /// icon appears only when the summary is visible and on page 1, and the home icon is used
        /// in every other case.
        /// </summary>
        void SummaryViewModel_OnSummaryPageNumberChanged(int currentPageNumber)
        {
            if (_summaryViewModel.SummaryVisible)
            {
                if (_summaryViewModel.CurrentPageNumber == 1)
                {
                    _ivHome.SetImageResource(Resource.Drawable.summary);
                }
                else
                {
                    _ivHome.SetImageResource(Resource.Drawable.home);
                }
            }
            else
            {
                _ivHome.SetImageResource(Resource.Drawable.home);
            }
        }

        /// <summary>
        /// Unlike the page handler, this shows the summary icon whenever the summary is visible,
        /// whatever the page.
        /// </summary>
        void SummaryViewModel_OnSummaryVisibilityChanged(bool summaryVisible)
        {
            if (summaryVisible)
                _ivHome.SetImageResource(Resource.Drawable.summary);
            else
                _ivHome.SetImageResource(Resource.Drawable.home);
        }

        /// <summary>
        /// The jobs model argument is not used; both counters are simply reread from JobsViewModel
        /// on the UI thread, since Android views may only be changed there.
        /// </summary>
        void JobsViewModel_OnJobsModelInitialised(JobsModel jobsModel)
        {
            _activity.RunOnUiThread(() =>
                {
                    UpdateJobCount();
                    UpdateMessageCount();
                });
        }

        /// <summary>
        /// Each timer tick marshals one clock refresh onto the UI thread.
        /// </summary>
        void ClockTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _activity.RunOnUiThread(() =>
                {
                    UpdateDateTime();
                });
        }

        /// <summary>
        /// The text depends on whether the layout has a date view, on TimeDisplay and on Locality.
        /// For example, at 14:05:09 in TimeOnly mode, UnitedStates shows "02:05" and any other
        /// locality shows "14:05".
        /// </summary>
        void UpdateDateTime()
        {
            if (_tvDate != null)
            {
                // In TimeOnly mode seconds are dropped; every other mode, including DateOnly where
                // the clock view is hidden, still formats hours, minutes and seconds.
                if (_statusBarViewModel.TimeDisplay == DateAndTimeDisplay.TimeOnly)
                {
                    switch (_statusBarViewModel.Locality)
                    {
                        case Locality.UnitedStates:
                            _tvClock.Text = DateTime.Now.ToString("hh:mm");
                            break;

                        default:
                            _tvClock.Text = DateTime.Now.ToString("HH:mm");
                            break;
                    }
                }
                else
                {
                    switch (_statusBarViewModel.Locality)
                    {
                        case Locality.UnitedStates:
                            _tvClock.Text = DateTime.Now.ToString("hh:mm:ss");
                            break;

                        default:
                            _tvClock.Text = DateTime.Now.ToString("HH:mm:ss");
                            break;
                    }
                }

                // DateOnly uses the LongDayMonth format; DateAndTime and TimeOnly both use
                // LongWeekDayMonth, although in TimeOnly the date view is hidden by
                // UpdateTimeView.
                if (_statusBarViewModel.TimeDisplay == DateAndTimeDisplay.DateOnly)
                {
                    _tvDate.Text = Utility.ToLocalString(DateTime.Now, _statusBarViewModel.Locality,
                        DateTimeFormatType.LongDayMonth);
                }
                else
                {
                    _tvDate.Text = Utility.ToLocalString(DateTime.Now, _statusBarViewModel.Locality,
                        DateTimeFormatType.LongWeekDayMonth);
                }
            }
            else
            {
                // Layouts without a date view always show seconds, in 12-hour form for
                // UnitedStates and 24-hour form otherwise.
                switch (_statusBarViewModel.Locality)
                {
                    case Locality.UnitedStates:
                        _tvClock.Text = DateTime.Now.ToString("hh:mm:ss");
                        break;

                    default:
                        _tvClock.Text = DateTime.Now.ToString("HH:mm:ss");
                        break;
                }
            }
        }

        /// <summary>
        /// Clearing the notification first means a refused tap leaves no notification request
        /// pending. The jobs list opens only when a user is logged in and no asset inspection is
        /// outstanding; otherwise the reason appears in the status text.
        /// </summary>
        void Job_Click(object sender, EventArgs e)
        {
            _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.None;

            if (_summaryViewModel.IsUserLoggedIn)
            {
                if (!_inspectionViewModel.AssetInspectionRequired)
                {
                    // The request is recorded on SummaryViewModel and then acted on by the
                    // activity through UpdateFromModelNotification, so the two calls must stay in
                    // this order.
                    _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowJobs;
                    _activity.UpdateFromModelNotification();
                }
                else
                {
                    _statusBarViewModel.UpdateStatusText("Please finish inspection", true);
                }
            }
            else
            {
                _statusBarViewModel.UpdateStatusText("Please login", true);
            }
        }

        /// <summary>
        /// Follows the same gates as Job_Click, but requests the messages view instead of the jobs
        /// list.
        /// </summary>
        void Message_Click(object sender, EventArgs e)
        {
            _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.None;

            if (_summaryViewModel.IsUserLoggedIn)
            {
                if (!_inspectionViewModel.AssetInspectionRequired)
                {
                    _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowMessages;
                    _activity.UpdateFromModelNotification();
                }
                else
                {
                    _statusBarViewModel.UpdateStatusText("Please finish inspection", true);
                }
            }
            else
            {
                _statusBarViewModel.UpdateStatusText("Please login", true);
            }
        }

        /// <summary>
        /// Checks run in priority order. A pending post-trip goes first, even before the login
        /// state. Next, a logged-in user with an inspection outstanding is blocked. Otherwise the
        /// tap toggles the session, logging out if someone is logged in, or else logging in once a
        /// profile is selected.
        /// </summary>
        void Login_Click(object sender, EventArgs e)
        {
            if (_tripViewModel.CurrentTripState == TripViewModel.TripState.PostTrip)
            {
                // need to forward on with Post Trip
                _statusBarViewModel.UpdateStatusText("Please complete Post Trip", true);
                // Opens TripActivity in post-trip mode (PreTrip false); ClearTop lets an existing
                // TripActivity instance be reused instead of stacking a new one.
                var intent = new Intent(_activity, typeof(TripActivity));
                intent.PutExtra("PreTrip", false);
                intent.SetFlags(ActivityFlags.ClearTop);
                StartActivity(intent);
            }
            else if (_summaryViewModel.IsUserLoggedIn && _inspectionViewModel.AssetInspectionRequired)
            {
                _statusBarViewModel.UpdateStatusText("Please finish inspection", true);
            }
            else
            {
                // The current alert and any pending notification are cleared before the session
                // changes, so neither outlives a logout or login.
                _activity.CancelCurrentAlert();

                _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.None;

                if (_summaryViewModel.IsUserLoggedIn)
                {
                    _activity.Logout();
                }
                else
                {
                    // Before logging in, the activity is returned to the summary, and a message is
                    // shown instead of attempting login when no profile is selected.
                    _activity.ResetToSummary();
                    if (_profilesViewModel.SelectedProfile == null)
                    {
                        _activity.Message("SELECT PROFILE", "No profile is selected. Please select a profile before logging in.");
                    }
                    else
                    {
                        _activity.Login();
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same post-trip priority as Login_Click, but the inspection check here does not
        /// depend on login state. Otherwise it flips between summary pages and makes sure the
        /// summary fragment is shown.
        /// </summary>
        void Home_Click(object sender, EventArgs e)
        {
            if (_tripViewModel.CurrentTripState == TripViewModel.TripState.PostTrip)
            {
                // need to forward on with Post Trip
                _statusBarViewModel.UpdateStatusText("Please complete Post Trip", true);
                var intent = new Intent(_activity, typeof(TripActivity));
                intent.PutExtra("PreTrip", false);
                intent.SetFlags(ActivityFlags.ClearTop);
                StartActivity(intent);
            }
            else if (_inspectionViewModel.AssetInspectionRequired)
            {
                _statusBarViewModel.UpdateStatusText("Please finish inspection", true);
            }
            else
            {
                _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.None;

                // Toggles between the two summary pages: 1 becomes 2, and any other value, such as
                // 2 or 3, becomes 1.
                if (_summaryViewModel.CurrentPageNumber == 1)
                {
                    _summaryViewModel.CurrentPageNumber = 2;
                }
                else
                {
                    _summaryViewModel.CurrentPageNumber = 1;
                }

                // The fragment name is compared as a literal string; the reset is skipped when the
                // summary is already shown, so only the page change takes effect.
                if (_activity.CurrentFragmentName != "Summary")
                {
                    _activity.ResetToSummary();
                }
            }
        }

        /// <summary>
        /// Property names are compared as literal strings, so each must match exactly the name the
        /// view model raises. Every branch defers its work to the UI thread, and unknown names are
        /// ignored.
        /// </summary>
        void StatusBarViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "DriverName")
            {
                if (_driverTextView != null)
                    _activity.RunOnUiThread(() =>
                    {
                        UpdateDriverText();
                    });
            }
            else if (e.PropertyName == "GpsSpeed")
            {
                if (_tvSpeed != null)
                    _activity.RunOnUiThread(() =>
                    {
                        UpdateGpsSpeed();
                    });
            }
            else if (e.PropertyName == "StatusText")
            {
                if (_statusTextView != null)
                    _activity.RunOnUiThread(() =>
                    {
                        UpdateStatusText();
                    });
            }
            else if (e.PropertyName == "Fatigue")
            {
                if (_breakForTextView != null)
                    _activity.RunOnUiThread(() =>
                    {
                        UpdateFatigue();
                    });
            }
            else if (e.PropertyName == "DriverPoints")
            {
                if (_driverPointsTextView != null)
                    _activity.RunOnUiThread(() =>
                    {
                        UpdateDriverPoints();
                    });
            }
            else if (e.PropertyName == "SpeedLimit")
            {
                if (_ivSpeedLimit != null)
                    _activity.RunOnUiThread(() =>
                    {
                        UpdateSpeedLimit();
                    });
            }
            else if (e.PropertyName == "Ignition")
            {
                // Ignition also redraws the speed, since speed is shown only while the ignition is
                // on.
                _activity.RunOnUiThread(() =>
                {
                    UpdateIgnition();
                    UpdateGpsSpeed();
                });
            }
            else if (e.PropertyName == "IsCurrentProfileConnected")
            {
                // A change in connection affects every connection-dependent indicator, so they are
                // all redrawn together.
                _activity.RunOnUiThread(() =>
                {
                    UpdateGpsSpeed();
                    UpdateSpeedLimit();
                    UpdateWifi();
                    UpdateGprs();
                    UpdateGps();
                    UpdateIgnition();
                    UpdateSat();
                });
            }
            else if (e.PropertyName == "SignalStrength" || e.PropertyName == "GprsActive")
            {
                // Two different property names both affect the GPRS icon.
                _activity.RunOnUiThread(() =>
                {
                    UpdateGprs();
                });
            }
            else if (e.PropertyName == "CurrentCommsState")
            {
                _activity.RunOnUiThread(() =>
                {
                    UpdateSat();
                });
            }
            else if (e.PropertyName == "SatCount")
            {
                _activity.RunOnUiThread(() =>
                {
                    UpdateGps();
                });
            }
            else if (e.PropertyName == "DriverMessages")
            {
                _activity.RunOnUiThread(() =>
                {
                    UpdateMessageCount();
                });
            }
            else if (e.PropertyName == "JobsCount")
            {
                _activity.RunOnUiThread(() =>
                {
                    UpdateJobCount();
                });
            }
            else if (e.PropertyName == "JobStatus")
            {
                // Job status and read changes also redraw the job counter, though the count itself
                // comes from JobsViewModel.JobsCount.
                _activity.RunOnUiThread(() =>
                {
                    UpdateJobCount();
                });
            }
            else if (e.PropertyName == "JobRead")
            {
                _activity.RunOnUiThread(() =>
                {
                    UpdateJobCount();
                });
            }
            else if (e.PropertyName == "DistanceSetting")
            {
                // A distance unit change redraws both the speed value and its unit label.
                if (_ivSpeedLimit != null)
                    _activity.RunOnUiThread(() =>
                    {
                        UpdateGpsSpeed();
                        UpdateSpeedUnit();
                    });
            }
            else if (e.PropertyName == "InitiliseStatusBar")
            {
                // This name lets the view model ask for a full redraw of the status bar.
                _activity.RunOnUiThread(() =>
                {
                    InitialiseStatusBar();
                });
            }
        }

        /// <summary>
        /// Redraws every status bar and action bar indicator from the current view model state; it
        /// does not touch the job and message counters or the clock, which have their own refresh
        /// paths. It returns when the fragment is not attached (Activity null).
        /// </summary>
        void InitialiseStatusBar()
        {
            if (Activity == null)
                return;
            UpdateDriverText();
            UpdateDriverPoints();
            UpdateFatigue();
            UpdateStatusText();
            UpdateGpsSpeed();
            UpdateSpeedUnit();
            UpdateSpeedLimit();
            UpdateWifi();
            UpdateGprs();
            UpdateGps();
            UpdateIgnition();
            UpdateSat();
        }

        /// <summary>
        /// Shows JobsViewModel.JobsCount as plain text, for example 3 becomes "3".
        /// </summary>
        void UpdateJobCount()
        {
            _tvJobCount.Text = _jobsViewModel.JobsCount.ToString();
        }

        void UpdateMessageCount()
        {
            _tvMessageCount.Text = _jobsViewModel.ReceivedMessagesCount.ToString();
        }

        void UpdateDriverText()
        {
            if (Activity == null || _driverTextView == null)
                return;
            _driverTextView.Text = _statusBarViewModel.DriverName;
        }

        /// <summary>
        /// Speed and its unit appear only when the current profile is connected and the ignition is
        /// Connected_On. Invisible rather than Gone keeps their space in the layout, and the old
        /// speed text stays in place while hidden.
        /// </summary>
        void UpdateGpsSpeed()
        {
            if (Activity == null || _tvSpeed == null)
                return;

            if ((_statusBarViewModel.IsCurrentProfileConnected) && (_statusBarViewModel.Ignition == TriStateStatus.Connected_On))
            {
                _tvSpeed.Visibility = ViewStates.Visible;
                _tvSpeedUnit.Visibility = ViewStates.Visible;
                _tvSpeed.Text = _statusBarViewModel.GpsSpeed;
            }
            else
            {
                _tvSpeed.Visibility = ViewStates.Invisible;
                _tvSpeedUnit.Visibility = ViewStates.Invisible;
            }
        }

        /// <summary>
        /// A non-blank status text takes over the action bar line and removes all break views with
        /// Gone. When the text is blank or whitespace, the status view is removed instead, and
        /// UpdateFatigue decides again which break views to show.
        /// </summary>
        void UpdateStatusText()
        {
            if (Activity == null || _statusTextView == null)
                return;

            _statusTextView.Text = _statusBarViewModel.StatusText;

            if (!String.IsNullOrWhiteSpace(_statusBarViewModel.StatusText))
            {
                _statusTextView.Visibility = ViewStates.Visible;
                _breakForLabel.Visibility = ViewStates.Gone;
                _breakForTextView.Visibility = ViewStates.Gone;
                _breakInLabel.Visibility = ViewStates.Gone;
                _breakInTextView.Visibility = ViewStates.Gone;
            }
            else
            {
                _statusTextView.Visibility = ViewStates.Gone;

                UpdateFatigue();
            }
        }

        /// <summary>
        /// An image appears only when the profile is connected and a limit is known. Each multiple
        /// of ten from 10 to 130 has its own drawable, and any other value, such as 65 or 140,
        /// falls back to the plain circle. Invisible keeps the icon's space when it is hidden.
        /// </summary>
        void UpdateSpeedLimit()
        {
            if (Activity == null || _ivSpeedLimit == null)
                return;

            int? speedLimit = _statusBarViewModel.SpeedLimit;

            if ((_statusBarViewModel.IsCurrentProfileConnected) && (speedLimit != null))
            {
                _ivSpeedLimit.Visibility = ViewStates.Visible;

                switch (speedLimit)
                {
                    case 130:
                        _ivSpeedLimit.SetImageResource(Resource.Drawable.speed_limit_130);
                        break;
                    case 120:
                        _ivSpeedLimit.SetImageResource(Resource.Drawable.speed_limit_120);
                        break;
                    case 110:
                        _ivSpeedLimit.SetImageResource(Resource.Drawable.speed_limit_110);
                        break;
                    case 100:
                        _ivSpeedLimit.SetImageResource(Resource.Drawable.speed_limit_100);
                        break;
                    case 90:
                        _ivSpeedLimit.SetImageResource(Resource.Drawable.speed_limit_90);
                        break;
                    case 80:
                        _ivSpeedLimit.SetImageResource(Resource.Drawable.speed_limit_80);
                        break;
                    case 70:
                        _ivSpeedLimit.SetImageResource(Resource.Drawable.speed_limit_70);
                        break;
                    case 60:
                        _ivSpeedLimit.SetImageResource(Resource.Drawable.speed_limit_60);
                        break;
                    case 50:
                        _ivSpeedLimit.SetImageResource(Resource.Drawable.speed_limit_50);
                        break;
                    case 40:
                        _ivSpeedLimit.SetImageResource(Resource.Drawable.speed_limit_40);
                        break;
                    case 30:
                        _ivSpeedLimit.SetImageResource(Resource.Drawable.speed_limit_30);
                        break;
                    case 20:
                        _ivSpeedLimit.SetImageResource(Resource.Drawable.speed_limit_20);
                        break;
                    case 10:
                        _ivSpeedLimit.SetImageResource(Resource.Drawable.speed_limit_10);
                        break;
                    default:
                        _ivSpeedLimit.SetImageResource(Resource.Drawable.speed_limit_circle);
                        break;
                }
            }
            else
            {
                _ivSpeedLimit.Visibility = ViewStates.Invisible;
            }
        }

        /// <summary>
        /// A null DriverPoints hides both the label and the value; otherwise the value is shown as
        /// a whole number.
        /// </summary>
        void UpdateDriverPoints()
        {
            if (Activity == null || _driverPointsTextView == null)
                return;

            int? driverPoints = _statusBarViewModel.DriverPoints;
            if (driverPoints != null)
            {
                _driverPointsLabel.Visibility = ViewStates.Visible;
                _driverPointsTextView.Visibility = ViewStates.Visible;
                _driverPointsTextView.Text = driverPoints.Value.ToString();
            }
            else
            {
                _driverPointsLabel.Visibility = ViewStates.Invisible;
                _driverPointsTextView.Visibility = ViewStates.Invisible;
            }
        }

        /// <summary>
        /// States are tested in priority order. A fatigue break comes first, then vehicle usage,
        /// then an upcoming break, and if none applies all break views are hidden. Only the first
        /// matching state is drawn.
        /// </summary>
        void UpdateFatigue()
        {
            if (Activity == null)
                return;

            // On a break, only the first label is kept visible and carries the whole message. A
            // FatigueBreakType other than the two handled cases leaves the label text as it was.
            if (_statusBarViewModel.FatigueEnabled && _statusBarViewModel.IsDriverLoggedIn && _statusBarViewModel.FatigueOnBreak)
            {
                _breakForTextView.Visibility = ViewStates.Invisible;
                _breakInLabel.Visibility = ViewStates.Invisible;
                _breakInTextView.Visibility = ViewStates.Invisible;
                _breakForLabel.Visibility = ViewStates.Visible;

                switch (_statusBarViewModel.FatigueBreakType)
                {
                    case BreakType.BreakOrLocalWork:
                        _breakForLabel.Text = "On Break";
                        break;

                    case BreakType.NonDrivingWork:
                        _breakForLabel.Text = "On Non Driving Work";
                        break;
                }
            }
            else if (_vehicleUsageViewModle.UsageStarted)
            {
                _breakForTextView.Visibility = ViewStates.Invisible;
                _breakInLabel.Visibility = ViewStates.Invisible;
                _breakInTextView.Visibility = ViewStates.Invisible;
                _breakForLabel.Visibility = ViewStates.Visible;
                _breakForLabel.Text = "On Vehicle Usage";
            }
            else if (_statusBarViewModel.FatigueEnabled && _statusBarViewModel.IsDriverLoggedIn && (!String.IsNullOrEmpty(_statusBarViewModel.BreakFor)))
            {
                _breakForLabel.Visibility = ViewStates.Visible;
                _breakForLabel.Text = "Break for ";
                _breakForTextView.Visibility = ViewStates.Visible;
                _breakInLabel.Visibility = ViewStates.Visible;
                _breakInTextView.Visibility = ViewStates.Visible;
                _breakForTextView.Text = _statusBarViewModel.BreakFor;
                _breakInTextView.Text = _statusBarViewModel.BreakIn;
                // The exact string "Overdue" switches to the warning colour and drops the "within"
                // wording; any other BreakIn value uses the normal text colour.
                if (_statusBarViewModel.BreakIn == "Overdue")
                {
                    _breakInLabel.Text = " ";
                    _breakInTextView.SetTextColor(Resources.GetColor(Resource.Color.fatigue_warning));
                }
                else
                {
                    _breakInLabel.Text = " within ";
                    _breakInTextView.SetTextColor(Resources.GetColor(Resource.Color.text));
                }
            }
            else
            {
                _breakForLabel.Visibility = ViewStates.Invisible;
                _breakForTextView.Visibility = ViewStates.Invisible;
                _breakInLabel.Visibility = ViewStates.Invisible;
                _breakInTextView.Visibility = ViewStates.Invisible;
            }
        }

        /// <summary>
        /// The icon shows whenever the current profile is connected; no other Wi-Fi state is
        /// consulted.
        /// </summary>
        void UpdateWifi()
        {
            if (_activity == null || _ivWifi == null)
                return;

            if (_statusBarViewModel.IsCurrentProfileConnected)
            {
                _ivWifi.Visibility = ViewStates.Visible;
            }
            else
            {
                _ivWifi.Visibility = ViewStates.Invisible;
            }
        }

        /// <summary>
        /// The icon shows only when the profile is connected and GprsStatus is true. Signal levels
        /// 0 to 7 map onto five drawables, and a level outside that range leaves the previous image
        /// showing.
        /// </summary>
        void UpdateGprs()
        {
            if (_activity == null || _ivGprs == null)
                return;

            if (_statusBarViewModel.IsCurrentProfileConnected && _statusBarViewModel.GprsStatus)
            {
                _ivGprs.Visibility = ViewStates.Visible;
                switch (_statusBarViewModel.SignalStrength)
                {
                    case 0: // 0 = No Signal
                        _ivGprs.SetImageResource(Resource.Drawable.gprs0);
                        break;

                    case 1: // 1 = Lowest Level
                    case 2: // 2 = Lowest Level
                        _ivGprs.SetImageResource(Resource.Drawable.gprs1);
                        break;

                    case 3: // 3 = Low Level
                        _ivGprs.SetImageResource(Resource.Drawable.gprs2);
                        break;

                    case 4: // 4 = Medium Level
                    case 5: // 5 = Medium Level
                        _ivGprs.SetImageResource(Resource.Drawable.gprs3);
                        break;

                    case 6: // 6 = Full Strength
                    case 7: // 7 = Full Strength
                        _ivGprs.SetImageResource(Resource.Drawable.gprs);
                        break;
                }
            }
            else
            {
                _ivGprs.Visibility = ViewStates.Invisible;
            }
        }

        /// <summary>
        /// The whole GPS container shows while connected, with the satellite count as text. A count
        /// of 0 selects the empty icon, and any positive count selects the normal one.
        /// </summary>
        void UpdateGps()
        {
            if (_activity == null || _ivGps == null)
                return;

            if (_statusBarViewModel.IsCurrentProfileConnected)
            {
                _layGps.Visibility = ViewStates.Visible;
                _tvGpsCount.Text = _statusBarViewModel.SatCount.ToString();
                if (_statusBarViewModel.SatCount > 0)
                {
                    _ivGps.SetImageResource(Resource.Drawable.gps);
                }
                else
                {
                    _ivGps.SetImageResource(Resource.Drawable.gps0);
                }
            }
            else
            {
                _layGps.Visibility = ViewStates.Invisible;
            }
        }

        /// <summary>
        /// While connected, the key icon is green for Connected_On and red for any other ignition
        /// state.
        /// </summary>
        void UpdateIgnition()
        {
            if (_activity == null || _ivIgnition == null)
                return;

            if (_statusBarViewModel.IsCurrentProfileConnected)
            {
                _ivIgnition.Visibility = ViewStates.Visible;
                if (_statusBarViewModel.Ignition == TriStateStatus.Connected_On)
                {
                    _ivIgnition.SetImageResource(Resource.Drawable.key_green);
                }
                else
                {
                    _ivIgnition.SetImageResource(Resource.Drawable.key_red);
                }
            }
            else
            {
                _ivIgnition.Visibility = ViewStates.Invisible;
            }
        }

        /// <summary>
        /// The satellite container appears only when a satellite modem is in use and the profile is
        /// connected. RxOnly shows the red icon with no strength figure, and any other status shows
        /// the normal icon and SatelliteSignalStrength.
        /// </summary>
        void UpdateSat()
        {
            if (_activity == null)
                return;

            if ((_statusBarViewModel.IsSatelliteModemUsed) && (_statusBarViewModel.IsCurrentProfileConnected))
            {
                _laySat.Visibility = ViewStates.Visible;

                if (_statusBarViewModel.SatelliteStatus == TriStateStatus.RxOnly)
                {
                    _ivSat.SetImageResource(Resource.Drawable.sat_red);
                    _tvSatSignal.Visibility = ViewStates.Invisible;
                }
                else
                {
                    _tvSatSignal.Visibility = ViewStates.Visible;
                    _tvSatSignal.Text = _statusBarViewModel.SatelliteSignalStrength.ToString();
                    _ivSat.SetImageResource(Resource.Drawable.sat);
                }
            }
            else
            {
                _laySat.Visibility = ViewStates.Invisible;
            }
        }


        /// <summary>
        /// Km shows "km/h" and any other DistanceSpeed value shows "mph".
        /// </summary>
        void UpdateSpeedUnit()
        {
            if (_statusBarViewModel.Distance == DistanceSpeed.Km)
            {
                _tvSpeedUnit.Text = "km/h";
            }
            else
            {
                _tvSpeedUnit.Text = "mph";
            }
        }


        /// <summary>
        /// Moves the view model to its next display mode first, so UpdateTimeView reads the new
        /// TimeDisplay.
        /// </summary>
        void Time_Click(object sender, EventArgs e)
        {
            _statusBarViewModel.GoToNextTimeDisplay();
            _activity.RunOnUiThread(() =>
            {
                UpdateTimeView();
            });
        }

        /// <summary>
        /// Lays out the clock and date for the current mode and resizes their fonts. DateAndTime
        /// splits the space by weights 70 and 30, with zero height so the weights share the
        /// parent's height. TimeOnly removes the date and enlarges the clock factor from 2.6 to 4.
        /// DateOnly removes the clock, gives the date the full weight and raises its factor from
        /// 1.7 to 3.5.
        /// </summary>
        void UpdateTimeView()
        {
            double clockFontSize = 2.6;

            double dateFontSize = 1.7;
            switch (_statusBarViewModel.TimeDisplay)
            {
                case DateAndTimeDisplay.DateAndTime:
                    _tvClock.Visibility = ViewStates.Visible;
                    _tvDate.Visibility = ViewStates.Visible;
                    _tvClock.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 0, 70f);
                    _tvDate.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 0, 30f);
                    break;

                case DateAndTimeDisplay.TimeOnly:
                    _tvClock.Visibility = ViewStates.Visible;
                    _tvDate.Visibility = ViewStates.Gone;
                    clockFontSize = 4;
                    break;

                case DateAndTimeDisplay.DateOnly:
                    _tvClock.Visibility = ViewStates.Gone;
                    _tvDate.Visibility = ViewStates.Visible;
                    dateFontSize = 3.5;
                    _tvDate.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 0, 100f);
                    break;
            }

            // The factors are converted with the same GetPercent call on DeviceHeight that
            // OnViewCreated uses, so a mode change scales the fonts the same way.
            int clockFontSizeValue = Utility.GetPercent(_activity.DeviceHeight, clockFontSize);
            int dateFontSizeValue = Utility.GetPercent(_activity.DeviceHeight, dateFontSize);
            _activity.SetTypeface(_tvClock, "fonts/effra_heavy.ttf", clockFontSizeValue);
            _activity.SetTypeface(_tvDate, "fonts/effra_heavy.ttf", dateFontSizeValue);

            // Refreshes the text at once so the new mode's format shows without waiting for the
            // next timer tick.
            UpdateDateTime();
        }

    }
}
