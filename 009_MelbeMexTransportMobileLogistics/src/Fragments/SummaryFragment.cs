/*
 * Builds and drives the home summary screen: a horizontally paged strip whose first page is a
 * dashboard and whose later pages hold app buttons that open features or other apps when tapped.
 * The dashboard shows speed, over-speed zone counts, fuel usage and a job notification list.
 * OnViewCreated sizes the layout through SummaryViewModel and adds the dashboard once. OnResume
 * rebuilds the button pages, subscribes to the summary, status bar and notification view models
 * and refreshes speed, unit, notifications and zone counts; OnPause removes those subscriptions.
 * View-model events are posted to the UI thread, and portrait lists buttons in one vertical column
 * while landscape pages them eight at a time with a radio group marking the page.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Fragments.DefectReport;
using MelbeMex.Transport.Mobile.Logistics.Fragments.Inspection;
using MelbeMex.Transport.Mobile.Logistics.Fragments.IncidentReport;
using MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Fragments.Phone;
using MelbeMex.Transport.Mobile.Logistics.Fragments.SafeJourney;
using MelbeMex.Transport.Mobile.Logistics.Fragments.TripAnswers;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Android.Net;
using System.Linq;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.Mobile.Logistics.Fragments;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class SummaryFragment : Android.App.Fragment
    {
        /// <summary>
        /// Host activity, set in OnAttach. It supplies the orientation flags, device height, fonts,
        /// navigation and RunOnUiThread used throughout the fragment.
        /// </summary>
        private MainActivity _activity;
        /// <summary>
        /// Scrolls the page strip. Pages sit at fixed pixel offsets, so ScrollToCurrentPage can
        /// jump to a page by position.
        /// </summary>
        private HorizontalScrollView _horizontalScrollView;
        /// <summary>
        /// Present only in landscape, where child i marks page i+1. It stays null in portrait, so
        /// only landscape paths touch it.
        /// </summary>
        private RadioGroup _radioGroup;
        private ImageView _leftArrow;
        private ImageView _rightArrow;
        /// <summary>
        /// Job notification list inside the dashboard, which ProcessNotifications empties and
        /// refills on each rebuild.
        /// </summary>
        private LinearLayout _layNotifications;
        private LinearLayout _layButtons;
        /// <summary>
        /// The speed, unit and zone views stay null on Flailer2 hardware because AddDashboard only
        /// looks them up on other hardware. The update methods return early when they are null.
        /// </summary>
        private TextView _tvSpeed;
        private TextView _tvSpeedUnit;
        private TextView _tvZone1;
        private TextView _tvZone2;
        private TextView _tvZone3;
        private TextView _tvZone4;

        /// <summary>
        /// Horizontal finger positions in raw screen pixels, shared by every touch handler. Down
        /// records the start, Move keeps the last point for incremental scrolling, and Up compares
        /// against the start to decide whether a page swipe happened.
        /// </summary>
        private float _fingerDownPosition;
        private float _fingerUpPosition;
        private float _fingerMovePosition;

        /// <summary>
        /// Text sizes as percentages of device height. AddDashboard computes them during
        /// OnViewCreated, so they are set before OnResume builds the notifications that use them.
        /// </summary>
        private int _textSizeSmall;
        private int _textSizeSmallToMedium;
        private int _textSizeMedium;
        private int _textSizeLarge;
        private int _notificationHeight;

        /// <summary>
        /// Views of the job notification currently being built. AddJobNotification overwrites them
        /// for each job, and AddFirstLeg and AddNextLeg fill them in, so those two methods must run
        /// right after the lookups for the same notification.
        /// </summary>
        private TextView _tvPickupLabel;
        private TextView _tvPickupDate;
        private TextView _tvPickupSuburb;
        private TextView _tvPickupState;
        private TextView _tvDropLabel;
        private TextView _tvDropDate;
        private TextView _tvDropSuburb;
        private TextView _tvDropState;

        private ILog _log = LogManager.GetLogger(typeof (SummaryFragment));

        /// <summary>
        /// View models come from the shared service container when the fragment is constructed, so
        /// this fragment works on the same instances as the rest of the app.
        /// </summary>
        private ProfilesViewModel _profilesViewModel = ServiceContainer.Resolve<IProfilesViewModel>() as ProfilesViewModel;
        private readonly FuelViewModel _fuelViewModel = ServiceContainer.Resolve<FuelViewModel>();
        private LoginViewModel _loginViewModel = ServiceContainer.Resolve<LoginViewModel>();
        private SummaryViewModel _summaryViewModel = ServiceContainer.Resolve<SummaryViewModel>();
        private PhoneViewModel _phoneViewModel = ServiceContainer.Resolve<PhoneViewModel>();
        private AppsViewModel _AppsViewModel = ServiceContainer.Resolve<AppsViewModel>();
        protected StatusBarViewModel _statusBarViewModel = ServiceContainer.Resolve<StatusBarViewModel>();
        protected JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
        protected NotificationViewModel _notificationViewModel = ServiceContainer.Resolve<NotificationViewModel>();
        /// <summary>
        /// Locality is read once when the fragment is created, then used to format leg dates and
        /// times in job notifications.
        /// </summary>
        private Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

        /// <summary>
        /// Holds one entry for each app button on the current pages. The SummaryChanged branch uses
        /// it to update badges without rebuilding the pages.
        /// </summary>
        private List<SummaryButton> _summaryButtons = new List<SummaryButton>();

        /// <summary>
        /// Links a button view to its app and to the count last shown on it, so badge updates can
        /// tell which buttons changed.
        /// </summary>
        private class SummaryButton
        {
            public App App { set; get; }
            public int? Count { set; get; }
            public View ButtonLayout { set; get; }
        }

        /// <summary>
        /// _activity is the host cast to MainActivity. With any other host it is null, and later
        /// calls through it fail.
        /// </summary>
        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as MainActivity;
        }

        /// <summary>
        /// Passing false leaves the view unattached, because the fragment manager adds the returned
        /// view to the container itself.
        /// </summary>
        public override View OnCreateView(LayoutInflater p0, ViewGroup p1, Bundle p2)
        {
            // Use this to return your custom view for this Fragment
            return p0.Inflate(Resource.Layout.SummaryFragmentLayout, p1, false);
        }

        /// <summary>
        /// Looks up the paging views through the activity, wires the arrow and swipe handlers, and
        /// builds the dashboard once per view. SetDetails must run before AddDashboard and before
        /// any page is built, because the page, button and spacer sizes used there come from the
        /// view model once it knows the screen size.
        /// </summary>
        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            _activity.ActionBar.SetDisplayHomeAsUpEnabled(false);

            _horizontalScrollView = Activity.FindViewById<HorizontalScrollView>(Resource.Id.horizontalScrollView);
            _leftArrow = Activity.FindViewById<ImageView>(Resource.Id.leftArrow);
            _rightArrow = Activity.FindViewById<ImageView>(Resource.Id.rightArrow);
            _layButtons = Activity.FindViewById<LinearLayout>(Resource.Id.buttonsLayout);
            
            _horizontalScrollView.HorizontalScrollBarEnabled = false;
            _horizontalScrollView.VerticalFadingEdgeEnabled = false;
            
            _rightArrow.Click += RightArrow_Click;
            _leftArrow.Click += LeftArrow_Click;
            _horizontalScrollView.Touch += HorizontalScrollView_Touch;

            // Only do this for Land, we don't have the radio group in portrait
            if (_activity.IsLandscape)
                _radioGroup = Activity.FindViewById<RadioGroup>(Resource.Id.radioGroup);

            _summaryViewModel.SetDetails(Resources.DisplayMetrics.WidthPixels, Resources.DisplayMetrics.HeightPixels);

            // In portrait the dashboard has its own container. In landscape it becomes the first
            // two children of the buttons strip (dashboard plus spacer), and CreateLandscapePages
            // keeps those two when it rebuilds.
            if (_activity.IsPortrait)
            {
                var layPort = Activity.FindViewById<LinearLayout>(Resource.Id.layDashboardPort);
                AddDashboard(layPort);
            }
            else
                AddDashboard(_layButtons);
        }

        /// <summary>
        /// Order matters here. Pages are built before the event subscriptions, and then speed,
        /// unit, notifications and zone counts are refreshed once, so the screen is current even if
        /// no event arrives. Each subscription made here is removed in OnPause, so handlers only
        /// run while the fragment is resumed and are never attached twice.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            SetHasOptionsMenu(true);

            ServiceContainer.Resolve<ButtonsViewModel>().ButtonsVisible = false;

            LoadPages();

            _summaryViewModel.PropertyChanged += SummaryViewModel_PropertyChanged;
            _statusBarViewModel.PropertyChanged += StatusBarViewModel_PropertyChanged;
            _notificationViewModel.OnNotificationsChanged += NotificationViewModel_OnNotificationsChanged;
            _notificationViewModel.PropertyChanged += NotificationViewModel_PropertyChanged;

            UpdateGpsSpeed();
            UpdateSpeedUnit();
            ProcessNotifications();
            UpdateOverSpeedCounts();

            // SummaryVisible is set last, after the screen is built and refreshed, and OnPause
            // clears it again.
            _summaryViewModel.SummaryVisible = true;
        }

        /// <summary>
        /// Mirrors OnResume. It removes the same four handlers, so the view models keep no
        /// callbacks into a paused fragment.
        /// </summary>
        public override void OnPause()
        {
            base.OnPause();

            _summaryViewModel.PropertyChanged -= SummaryViewModel_PropertyChanged;
            _statusBarViewModel.PropertyChanged -= StatusBarViewModel_PropertyChanged;
            _notificationViewModel.OnNotificationsChanged -= NotificationViewModel_OnNotificationsChanged;
            _notificationViewModel.PropertyChanged -= NotificationViewModel_PropertyChanged;

            _summaryViewModel.SummaryVisible = false;
        }

        /// <summary>
        /// Radio indexes start at 0 and page numbers at 1, so tapping the third radio sets page 3.
        /// The scroll itself follows from the CurrentPageNumber branch of
        /// SummaryViewModel_PropertyChanged.
        /// </summary>
        void Radio_Click(object sender, EventArgs e)
        {
            var page = _radioGroup.IndexOfChild(sender as RadioButton);

            _summaryViewModel.CurrentPageNumber = page + 1;
        }

        /// <summary>
        /// Touch handler for the landscape button slots. Down records the swipe start for the
        /// shared scroll logic. Up selects the app that InsertButton stored in the tvText Tag, and
        /// slots without that tag are ignored.
        /// </summary>
        private void MenuButton_Touch(object sender, View.TouchEventArgs e)
        {
            switch (e.Event.Action)
            {
                case MotionEventActions.Down:
                    _fingerDownPosition = e.Event.RawX;
                    _fingerMovePosition = _fingerDownPosition;
                    break;

                case MotionEventActions.Up:
                    if (!((sender as View).FindViewById<TextView>(Resource.Id.tvText).Tag is Holder<Data.App> holder))
                        break;
                    
                    AppSelected(holder.Value);

                    break;
            }
        }

        /// <summary>
        /// Makes the strip follow the finger while it moves, then snaps to a page when the finger
        /// lifts.
        /// </summary>
        void HorizontalScrollView_Touch(object sender, View.TouchEventArgs e)
        {
            switch (e.Event.Action)
            {
                case MotionEventActions.Down:
                    _fingerDownPosition = e.Event.RawX;
                    _fingerMovePosition = _fingerDownPosition;
                    break;

                case MotionEventActions.Move:

                    // Move scrolls by the distance since the last move. If the last point was 500
                    // and the finger is now at 480, the strip scrolls 20 pixels forward, following
                    // the finger.
                    int scroll = (int)(_fingerMovePosition - e.Event.RawX);
                    _horizontalScrollView.SmoothScrollBy(scroll, 0);
                    _fingerMovePosition = e.Event.RawX;

                    break;

                case MotionEventActions.Up:

                    // Up measures the whole drag from Down. Down at 900 and up at 500 gives 400,
                    // which is more than 300, so the page number rises by one. A drag of 300
                    // pixels or less keeps the page. In every case the strip then snaps to the
                    // current page's offset, replacing any partial scroll from Move.
                    _fingerUpPosition = e.Event.RawX;
                    int scrollMove = (int)(_fingerDownPosition - _fingerUpPosition);

                    if (System.Math.Abs(scrollMove) > 300)
                    {
                        if (scrollMove > 0)
                            _summaryViewModel.CurrentPageNumber++;
                        else if (scrollMove < 0)
                            _summaryViewModel.CurrentPageNumber--;
                    }

                    _activity.RunOnUiThread(() => { ScrollToCurrentPage();});

                    break;
            }
        }

        /// <summary>
        /// Only records where a gesture starts when it begins on the notification list, so the
        /// shared start position matches that touch.
        /// </summary>
        private void Notification_Touch(object sender, View.TouchEventArgs e)
        {
            switch (e.Event.Action)
            {
                case MotionEventActions.Down:
                    _fingerDownPosition = e.Event.RawX;
                    _fingerMovePosition = _fingerDownPosition;
                    break;
            }
        }

        /// <summary>
        /// Up on a job notification opens that job, read from the Holder that AddJobNotification
        /// put in the view's Tag. This only happens for a logged-in user; otherwise a status
        /// message asks the user to log in.
        /// </summary>
        private void JobNotification_Touch(object sender, View.TouchEventArgs e)
        {
            switch (e.Event.Action)
            {
                case MotionEventActions.Down:
                    _fingerDownPosition = e.Event.RawX;
                    _fingerMovePosition = _fingerDownPosition;
                    break;

                case MotionEventActions.Up:

                    if (_summaryViewModel.IsUserLoggedIn)
                    {
                        if (!(sender is View linLayout))
                            break;

                        var holder = linLayout.Tag as Holder<ShellJob>;

                        _activity.ShowJob(holder.Value, true);
                    }

                    else
                        _statusBarViewModel.UpdateStatusText("Please login", true);

                    break;
            }
        }

        /// <summary>
        /// Records the gesture start for touches on the portrait button column, which
        /// CreatePortratePages wires to this handler.
        /// </summary>
        void Buttons_Touch(object sender, View.TouchEventArgs e)
        {
            switch (e.Event.Action)
            {
                case MotionEventActions.Down:
                    _fingerDownPosition = e.Event.RawX;
                    _fingerMovePosition = _fingerDownPosition;
                    break;
            }
        }

        /// <summary>
        /// Click handler for portrait buttons. Like MenuButton_Touch, it reads the app from the
        /// tvText Tag and ignores views that have none.
        /// </summary>
        private void ButtonLayout_Click(object sender, EventArgs e)
        {
            if (!((sender as View).FindViewById<TextView>(Resource.Id.tvText).Tag is Holder<Data.App> holder))
                return;

            AppSelected(holder.Value);
        }

        /// <summary>
        /// The arrows only change the page number. The scroll follows from the CurrentPageNumber
        /// property change.
        /// </summary>
        void RightArrow_Click(object sender, EventArgs e)
        {
            _summaryViewModel.CurrentPageNumber++;
        }

        void LeftArrow_Click(object sender, EventArgs e)
        {
            _summaryViewModel.CurrentPageNumber--;
        }

        /// <summary>
        /// Dispatches on the property name, and each branch posts its view work to the UI thread
        /// whichever thread raised the event. AppsChanged rebuilds all pages, CurrentPageNumber
        /// scrolls, SummaryChanged refreshes the button badges, and OverSpeedCountsChanged
        /// refreshes the zone counts.
        /// </summary>
        void SummaryViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "AppsChanged")
                _activity.RunOnUiThread(() => { LoadPages(); });

            if (e.PropertyName == "CurrentPageNumber")
                _activity.RunOnUiThread(() => { ScrollToCurrentPage();});

            // Only buttons whose count changed are touched. A null or zero count hides the badge,
            // as at creation, and any other value shows it.
            if (e.PropertyName == "SummaryChanged")
                _activity.RunOnUiThread(() =>
                    {
                        foreach (var summaryButton in _summaryButtons)
                        {
                            var newCount = _summaryViewModel.GetAppSummaryCount(summaryButton.App);

                            // Count is written back after a change, so the same update does not
                            // repeat on later notifications.
                            if (newCount == summaryButton.Count)
                                continue;

                            summaryButton.Count = newCount;

                            if (newCount != null && newCount > 0)
                            {
                                // Create a local copy because of the nature of the lambda below
                                bool throb = _summaryViewModel.ShouldCountThrob(summaryButton.App);

                                _activity.RunOnUiThread(() => ShowCount(summaryButton.ButtonLayout, (int) newCount, throb));
                            }
                            else
                                _activity.RunOnUiThread(() => HideCount(summaryButton.ButtonLayout));
                        }
                    });

            if (e.PropertyName == "OverSpeedCountsChanged")
                _activity.RunOnUiThread(UpdateOverSpeedCounts);
        }

        /// <summary>
        /// Speed visibility depends on GPS speed, profile connection and ignition, so a change to
        /// any of them re-runs UpdateGpsSpeed. A distance setting change or a status bar
        /// initialisation also re-labels the speed unit.
        /// </summary>
        private void StatusBarViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "GpsSpeed":
                case "IsCurrentProfileConnected":
                case "Ignition":
                    _activity.RunOnUiThread(UpdateGpsSpeed);
                    break;

                case "DistanceSetting":
                case "InitiliseStatusBar":
                    _activity.RunOnUiThread(() =>
                    {
                        UpdateGpsSpeed();
                        UpdateSpeedUnit();
                    });
                    break;
            }
        }

        /// <summary>
        /// Any notification change rebuilds the whole job notification list on the UI thread.
        /// </summary>
        private void NotificationViewModel_OnNotificationsChanged(MelbeMex.Transport.Mobile.Logistics.Services.Models.Notification notification)
        {
            _activity.RunOnUiThread(() => ProcessNotifications());
        }

        /// <summary>
        /// The list is also rebuilt once the notification view model reports Initialised.
        /// </summary>
        private void NotificationViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Initialised":
                    _activity.RunOnUiThread(() => ProcessNotifications());
                    break;
            }
        }

        /// <summary>
        /// Rebuilds every button page for the current orientation and returns to page 1 without
        /// animation. In landscape the radio group is rebuilt before the pages, so
        /// ScrollToCurrentPage can find and check the radio for page 1.
        /// </summary>
        private void LoadPages()
        { 
            _summaryButtons.Clear();

            if (_activity.IsPortrait)
                CreatePortratePages();
            else
            {
                SetupLandscapePages();
                CreateLandscapePages();
            }

            _summaryViewModel.CurrentPageNumber = 1;
            ScrollToCurrentPage(false);
        }
        
        /// <summary>
        /// Sizes the portrait dashboard, button column, arrow and spacer from widths computed in
        /// SetDetails, then fills the column with one full-width button per app. Each dashboard
        /// panel gets the full dashboard page width, which makes the portrait scroll offset a
        /// multiple of DashboardPageWidthPort. Errors are logged, and the column is left as far as
        /// it got.
        /// </summary>
        private void CreatePortratePages()
        {
            try
            {
                var laysport = Activity.FindViewById<LinearLayout>(Resource.Id.layDashboardPort);
                var laysbuttsport = Activity.FindViewById<LinearLayout>(Resource.Id.layButtonsPort);
                var laysarrowsport = Activity.FindViewById<LinearLayout>(Resource.Id.layArrowPort);
                var spcButtonsPort = Activity.FindViewById<Space>(Resource.Id.spcButtonsPort);

                laysport.LayoutParameters.Width = _summaryViewModel.DashboardPageWidthPort;
                laysbuttsport.LayoutParameters.Width = _summaryViewModel.ButtonsPageWidthPort;
                laysarrowsport.LayoutParameters.Width = _summaryViewModel.ArrowWidthPort;
                spcButtonsPort.LayoutParameters.Width = _summaryViewModel.SpacerWithPort;

                var publiclaybreach = Activity.FindViewById<LinearLayout>(Resource.Id.layBreach);
                var publiclayfuel = Activity.FindViewById<LinearLayout>(Resource.Id.layFuel);
                var publiclayspeed = Activity.FindViewById<LinearLayout>(Resource.Id.laySpeed);
                var publiclaynotify = Activity.FindViewById<LinearLayout>(Resource.Id.layNotify);

                publiclaybreach.LayoutParameters.Width = _summaryViewModel.DashboardPageWidthPort;
                publiclayfuel.LayoutParameters.Width = _summaryViewModel.DashboardPageWidthPort;
                publiclayspeed.LayoutParameters.Width = _summaryViewModel.DashboardPageWidthPort;
                publiclaynotify.LayoutParameters.Width = _summaryViewModel.DashboardPageWidthPort;

                // Column layout: a spacer, then for each app a button row of ButtonHeightPort
                // followed by another spacer. The spacers have zero width and SpacerSize height,
                // so they form vertical gaps. PageBreak entries only split landscape pages, so
                // they are skipped here.
                _layButtons.RemoveAllViews();
                _layButtons.AddView(new Space(_activity), 0, _summaryViewModel.SpacerSize);

                foreach (var buttonPage in _summaryViewModel.CurrentApps)
                {
                    if (buttonPage.AppName == AppNames.PageBreak)
                        continue;

                    var linearLayout = new RelativeLayout(_activity);
                    _layButtons.AddView(linearLayout, LinearLayout.LayoutParams.MatchParent, _summaryViewModel.ButtonHeightPort);
                    _layButtons.AddView(new Space(_activity), 0, _summaryViewModel.SpacerSize);

                    InsertButton(linearLayout, buttonPage);
                    linearLayout.Click += ButtonLayout_Click;
                }
                _layButtons.Touch += Buttons_Touch;
            }
            catch (System.Exception e)
            {
                _log.Error(e);
                return;
            }
        }
        
        /// <summary>
        /// Pages 2 through LastPageNumberLand are button pages. AddButtonPage advances menuIndex
        /// through CurrentApps, so each page continues where the previous one stopped.
        /// </summary>
        private void CreateLandscapePages()
        {
            try
            {
                // Do not clear the list, just remove the views after 1st dashboard set of buttons

                if (_layButtons.ChildCount > 2)
                    _layButtons.RemoveViews(2, _layButtons.ChildCount-2);

                int menuIndex = 0;

                for (int pageNumber = 2; pageNumber <= _summaryViewModel.LastPageNumberLand; pageNumber++)
                {
                    AddButtonPage(_layButtons, ref menuIndex);

                    // Each page is followed by a spacer SpacerSize wide and 2 pixels high. With
                    // the dashboard's own spacer, this gives the page stride of
                    // ButtonsPageWidthLand + SpacerSize that ScrollToCurrentPage uses.
                    _layButtons.AddView(new Space(_activity), _summaryViewModel.SpacerSize, 2);
                }
            }
            catch (System.Exception e)
            {
                _log.Error(e);
                return;
            }
        }

        /// <summary>
        /// Creates one radio button per landscape page, page 1 included, so radio index i stands
        /// for page i+1. It only runs in landscape, where OnViewCreated found _radioGroup.
        /// </summary>
        private void SetupLandscapePages()
        {
            try
            {
                _radioGroup.RemoveAllViews();

                for (int i = 1; i <= _summaryViewModel.LastPageNumberLand; i++)
                {
                    RadioButton radioButton = new RadioButton(_activity);

                    radioButton.Click += Radio_Click;

                    _radioGroup.AddView(radioButton);
                }
            }
            catch (System.Exception e)
            {
                _log.Error(e);
                return;
            }
        }
        
        /// <summary>
        /// Inflate with a parent attaches the button layout to that parent and returns the parent
        /// itself. So incLayout, the stored ButtonLayout and the sender seen by the click and touch
        /// handlers are all the same slot view. The app is kept in the text view's Tag, where those
        /// handlers read it back.
        /// </summary>
        private void InsertButton(ViewGroup parentLayout, App app)
        {
            View incLayout = LayoutInflater.From(_activity).Inflate(Resource.Layout.SummaryButtonLayout, parentLayout);
            ImageView imageView = incLayout.FindViewById<ImageView>(Resource.Id.ivLogo);
            TextView textView = incLayout.FindViewById<TextView>(Resource.Id.tvText);

            imageView.SetImageResource(GetImageResourceId(app));
            textView.Text = app.DisplayName;
            textView.Tag = new Holder<Data.App>(app);
            
            _activity.SetTypeface(textView, _summaryViewModel.ButtonFont, _summaryViewModel.ButtonTextSize);

            var summaryCount = _summaryViewModel.GetAppSummaryCount(app);

            // The badge shows only for a positive count, here and in later updates in
            // SummaryViewModel_PropertyChanged.
            if (summaryCount != null && (int) summaryCount > 0)
            {
                var throb = _summaryViewModel.ShouldCountThrob(app);
                ShowCount(incLayout, (int)summaryCount, throb);
            }

            // Buttons are appended on every page build, and LoadPages clears the list before
            // each rebuild.
            _summaryButtons.Add(new SummaryButton
            {
                App = app,
                Count = summaryCount,
                ButtonLayout = incLayout
            });
        }

        /// <summary>
        /// Inflates the dashboard, adds it with a spacer to the given container, and computes the
        /// shared text sizes. On Flailer2 hardware only the notification area and job count views
        /// among the dashboard's direct children stay visible, and the speed, zone and fuel views
        /// are never looked up. Other hardware gets styled speed and zone texts, and a
        /// FuelUsageFragment is placed in frmFuelUsage as a child fragment.
        /// </summary>
        private void AddDashboard(LinearLayout pagesLayout)
        {
            var incLayout = LayoutInflater.From(_activity).Inflate(Resource.Layout.DashboardLayout, null);
            
            pagesLayout.AddView(incLayout, _summaryViewModel.ButtonsPageWidthLand, ViewGroup.LayoutParams.MatchParent);
            pagesLayout.AddView(new Space(_activity), _summaryViewModel.SpacerSize, 2);

            // _layNotifications is looked up from the fragment's root view, so the dashboard must
            // already be added to the hierarchy at this point.
            _layNotifications = View.FindViewById<LinearLayout>(Resource.Id.layNotifications);
            _layNotifications.Touch += Notification_Touch;

            _textSizeSmall = Utility.GetPercent(_activity.DeviceHeight, 2.0);
            _textSizeSmallToMedium = Utility.GetPercent(_activity.DeviceHeight, 2.5);
            _textSizeMedium = Utility.GetPercent(_activity.DeviceHeight, 3.2);
            _textSizeLarge = Utility.GetPercent(_activity.DeviceHeight, 7.0);

            if (ServiceContainer.Hardware == HardwareType.Flailer2)
            {
                var keep = new List<int> 
                { 
                    Resource.Id.layNotify, 
                    Resource.Id.tvNotifJobCount, 
                    Resource.Id.tvNotifJobs, 
                    Resource.Id.tvNotifJobsUnreadCount, 
                    Resource.Id.tvNotifJobsUnread,
                    Resource.Id.scrollView
                };

                // Only the direct children of the dashboard root are checked. Views nested deeper
                // follow the visibility of their hidden parent.
                if (incLayout is ViewGroup vGroup)
                {
                    for (int i = 0; i < vGroup.ChildCount; i++)
                    {
                        View child = vGroup.GetChildAt(i);

                        if (!keep.Contains(child.Id))
                            child.Visibility = ViewStates.Gone;
                    }
                }
            }
            else
            {
                _tvSpeed = incLayout.FindViewById<TextView>(Resource.Id.tvSpeed);
                _tvSpeedUnit = incLayout.FindViewById<TextView>(Resource.Id.tvSpeedUnit);

                var tvOffenseTitle = incLayout.FindViewById<TextView>(Resource.Id.tvOffenseTitle);
                _tvZone1 = incLayout.FindViewById<TextView>(Resource.Id.tvZoneOne);
                _tvZone2 = incLayout.FindViewById<TextView>(Resource.Id.tvZoneTwo);
                _tvZone3 = incLayout.FindViewById<TextView>(Resource.Id.tvZoneThree);
                _tvZone4 = incLayout.FindViewById<TextView>(Resource.Id.tvZoneFour);
                
                var textSizeSpeed = Utility.GetPercent(_activity.DeviceHeight, 18.0);
                var textSizeOffenses = Utility.GetPercent(_activity.DeviceHeight, 5.0);

                _activity.SetTypeface(tvOffenseTitle, "fonts/effra_regular.ttf", _textSizeSmall);
                _activity.SetTypeface(_tvZone1, "fonts/effra_heavy.ttf", textSizeOffenses);
                _activity.SetTypeface(_tvZone2, "fonts/effra_heavy.ttf", textSizeOffenses);
                _activity.SetTypeface(_tvZone3, "fonts/effra_heavy.ttf", textSizeOffenses);
                _activity.SetTypeface(_tvZone4, "fonts/effra_heavy.ttf", textSizeOffenses);

                _activity.SetTypeface(_tvSpeed, "fonts/effra_heavy.ttf", textSizeSpeed);
                _activity.SetTypeface(_tvSpeedUnit, "fonts/effra_regular.ttf", _textSizeMedium);

                ChildFragmentManager.BeginTransaction().Replace(Resource.Id.frmFuelUsage, new FuelUsageFragment()).Commit();
            }
        }
        
        /// <summary>
        /// Fills up to eight slots from CurrentApps, starting at menuIndex. A PageBreak entry is
        /// consumed and ends the page early. With apps [A, B, PageBreak, C], this page gets A and
        /// B; setting i to 7 lets the loop's i++ reach 8 and stop, menuIndex ends at 3, and the
        /// next page starts with C. Slots left unfilled stay empty.
        /// </summary>
        private void AddButtonPage(LinearLayout pagesLayout, ref int menuIndex)
        {
            View incLayout = LayoutInflater.From(_activity).Inflate(Resource.Layout.SummaryButtonsLayout, null);

            pagesLayout.AddView(incLayout, _summaryViewModel.ButtonsPageWidthLand, ViewGroup.LayoutParams.MatchParent);
            
            for (int i = 0; i < 8 && menuIndex < _summaryViewModel.CurrentApps.Count; i++)
            {
                if (_summaryViewModel.CurrentApps[menuIndex].AppName != AppNames.PageBreak)
                {
                    RelativeLayout relativeLayout = incLayout.FindViewById<RelativeLayout>(GetButtonLayoutId(i));
                    InsertButton(relativeLayout, _summaryViewModel.CurrentApps[menuIndex]);

                    relativeLayout.Touch += MenuButton_Touch;
                }
                else
                    i = 7; // Leave the rest of the buttons blank
                
                menuIndex++;
            }
        }

        /// <summary>
        /// The landscape offset is (page − 1) × (ButtonsPageWidthLand + SpacerSize): page 3 with
        /// 800-pixel pages and 20-pixel spacers gives 2 × 820 = 1640. Landscape also checks the
        /// page's radio, which needs the group built by SetupLandscapePages. Portrait uses (page −
        /// 1) × DashboardPageWidthPort.
        /// </summary>
        private void ScrollToCurrentPage(bool smooth = true)
        {
            int scrollLocation;

            if (_activity.IsLandscape)
            {
                scrollLocation = (_summaryViewModel.CurrentPageNumber - 1) * (_summaryViewModel.ButtonsPageWidthLand + _summaryViewModel.SpacerSize);
                var radio = _radioGroup.GetChildAt(_summaryViewModel.CurrentPageNumber - 1) as RadioButton;
                radio.Checked = true;
            }
            else
                scrollLocation = (_summaryViewModel.CurrentPageNumber - 1) * _summaryViewModel.DashboardPageWidthPort;

            if (smooth)
                _horizontalScrollView.SmoothScrollTo(scrollLocation, 0);
            else
                _horizontalScrollView.ScrollTo(scrollLocation, 0);
            
            // On page 1 the left arrow is hidden, and on the last landscape page the right one is.
            // In portrait, any page after the first hides the right arrow. Landscape uses
            // Invisible, which keeps the arrow's space, and portrait uses Gone, which removes it
            // from the layout.
            ViewStates leftView = ViewStates.Visible;
            ViewStates rightView = ViewStates.Visible;

            if (_summaryViewModel.CurrentPageNumber == 1)
                leftView = _activity.IsLandscape ? ViewStates.Invisible : ViewStates.Gone;
            else if (_summaryViewModel.CurrentPageNumber == _summaryViewModel.LastPageNumberLand || _activity.IsPortrait)
                rightView = _activity.IsLandscape ? ViewStates.Invisible : ViewStates.Gone;

            _leftArrow.Visibility = leftView;
            _rightArrow.Visibility = rightView;
        }

        /// <summary>
        /// Routes a tapped app to its screen. For a logged-out user, a login-required app starts
        /// login instead, or only shows a message when no profile is selected. Most cases swap the
        /// main content fragment, some after first resetting the matching view model; Map and
        /// unlisted names do nothing.
        /// </summary>
        private void AppSelected(Data.App app)
        {
            // Check if we need to login first and that we're not logged in
            if (app.IsLoginRequired && !_summaryViewModel.IsUserLoggedIn)
            {
                if (_profilesViewModel.SelectedProfile == null)
                {
                    _activity.Message("SELECT PROFILE", "No profile is selected. Please select a profile before logging in.", null);
                    return;
                }

                _activity.Login();
                return;
            }

            switch (app.AppName)
            {
                case AppNames.Login:

                    // With a user logged in, the login button logs out; otherwise this case does
                    // nothing.
                    if (_summaryViewModel.IsUserLoggedIn)
                        _activity.Logout(true, false);

                    break;

                case AppNames.Messages:
                    _activity.ReplaceContentFragment(new MessagesFragment(), "Messages");
                    break;

                case AppNames.EDocs:
                    _activity.ReplaceContentFragment(new LibrariesFragment(), "Libraries");
                    break;

                case AppNames.Jobs:
                    _activity.ReplaceContentFragment(new JobsFragment(), "Jobs");
                    break;
				
                case AppNames.Break:
                    _activity.ReplaceContentFragment(new FatigueBreakFragment(), "Break");
                    break;

                case AppNames.Phone:
                    // The phone view model is cleared before the phone screen opens, and the
                    // emergency case below does the same before it starts the call.
                    _phoneViewModel.Clear();
                    _activity.ReplaceContentFragment(new PhoneFragment(), "Phone");
                    break;
				
                case AppNames.SMS:
                    _activity.ReplaceContentFragment(new SmsesFragment(), "Smses");
                    break;
					
                case AppNames.JobState:
                    _activity.ReplaceContentFragment(new JobStateFragment(), "JobState");
                    break;

                case AppNames.DriverPoints:
                    _activity.ReplaceContentFragment(new DriverPointsDashFragment(), "DriverPointsDash");
                    break;

                case AppNames.Fuel:
                    _fuelViewModel.ReloadWizardStages();
                    _activity.ReplaceContentFragment(new FuelFragment(), "Fuel");
                    break;

                case AppNames.Mass:
                    _activity.ReplaceContentFragment(new MassManagementFragment(), "Mass");
                    break;

                case AppNames.IAP:
                    _activity.ReplaceContentFragment(new IAPDeclarationsFragment(), "IAP");
                    break;

                case AppNames.VehicleUsage:
                    _activity.ReplaceContentFragment(new VehicleUsageFragment(), "VehicleUsage");
                    break;

                case AppNames.EngineData:
                    _activity.ReplaceContentFragment(new EngineDataFragment(), "EngineData");
                    break;

                case AppNames.Assets:
                    ServiceContainer.Resolve<TrackableAssetsViewModel>().JobActionInProgress = false;
                    _activity.ReplaceContentFragment(new TrackableAssetsFragment(), "TrackableAssets");
                    break;

                case AppNames.Settings:
                    _activity.ReplaceContentFragment(new SettingsFragment(), "Settings");
                    break;

                // Without a configured emergency number no call starts, and a message is shown
                // instead.
                case AppNames.EmergencyCall:
                    if (_phoneViewModel.HasEmergencyNumber)
                    {
                        _phoneViewModel.Clear();
                        _phoneViewModel.StartEmergencyCall();
                        _activity.ReplaceContentFragment(new PhoneFragment(), "Phone");
                    }
                    else
                        _activity.Message("No Emergency Number", "No Emergency Number has been setup in the config", null);
                    break;

                case AppNames.ThirdParty:

                    // Third-party apps are launched from their package name through the package
                    // manager's launch intent. A blank package name does nothing, and launch
                    // errors are only logged.
                    string packageName = app.PackageName;

                    if (string.IsNullOrWhiteSpace(packageName))
                        break;

                    try
                    {
                        var intentPackage = Activity.ApplicationContext.PackageManager.GetLaunchIntentForPackage(packageName);
                        StartActivity(intentPackage);
                    }
                    catch (System.Exception ex)
                    {
                        _log.Error(ex.Message, ex);
                    }

                    break;

                case AppNames.SafeJourneyPlan:

                    try
                    {
                        var fragment = new SafeJourneyPlanListFragment();
                        _activity.ReplaceContentFragment(fragment, "SafeJourneyPlanList");
                    }
                    catch (System.Exception ex)
                    {
                        _log.Error(ex.Message, ex);
                    }

                    break;

                case AppNames.DefectReport:

                    try
                    {
                        // The question type is reset to None before the report list opens, both
                        // here and on the incident report path below.
                        ServiceContainer.Resolve<DefectReportViewModel>().QuestionType = DefectReportViewModel.DefectQuestions.None;
                        var fragment = new DefectReportListFragment();
                        _activity.ReplaceContentFragment(fragment, "DefectReportList");
                    }
                    catch (System.Exception ex)
                    {
                        _log.Error(ex.Message, ex);
                    }

                    break;

                case AppNames.IncidentReport:

                    try
                    {
                        ServiceContainer.Resolve<IncidentReportViewModel>().QuestionType = IncidentReportViewModel.IncidentQuestions.None;
                        var fragment = new IncidentReportListFragment();
                        _activity.ReplaceContentFragment(fragment, "IncidentReportList");
                    }
                    catch (System.Exception ex)
                    {
                        _log.Error(ex.Message, ex);
                    }

                    break;

                case AppNames.Inspection:

                    try
                    {
                        // The inspection is initialised before its screen opens. Errors from
                        // either step are only logged.
                        ServiceContainer.Resolve<InspectionViewModel>().InititialiseInspection();
                        this.ReplaceContentFragment(new InspectionFragment(), "Inspection");
                    }
                    catch (System.Exception ex)
                    {
                        _log.Error(ex.Message, ex);
                    }

                    break;

                case AppNames.Browser:

                    if (string.IsNullOrWhiteSpace(app.PackageName))
                        break;
                    
                    try
                    {
                        // The browser is launched through its package's launch intent. Arguments
                        // is parsed as the URI to open, and this app's package name is passed in
                        // the browser application id extra.
                        var intentPackage = Activity.ApplicationContext.PackageManager.GetLaunchIntentForPackage(app.PackageName);
                        intentPackage.SetData(Android.Net.Uri.Parse(app.Arguments));
                        intentPackage.PutExtra("com.android.browser.application_id", Activity.ApplicationContext.PackageName);
                        StartActivity(intentPackage);
                    }
                    catch (System.Exception ex)
                    {
                        _log.Error(ex.Message, ex);
                    }

                    break;

                case AppNames.TripAnswer:

                    var tripSummaryFragment = new TripSummaryFragment();
                    _activity.ReplaceContentFragment(tripSummaryFragment, "IncidentReportList");

                    break;

                case AppNames.Map:
                default:
                    break;
            }
        }

        /// <summary>
        /// Maps slot indexes 0 to 7 to the eight slot views of SummaryButtonsLayout, matching
        /// AddButtonPage's limit of eight. Any other index returns 0.
        /// </summary>
        private int GetButtonLayoutId(int index)
        {
            switch (index)
            {
                case 0: return Resource.Id.incLayout0;
                case 1: return Resource.Id.incLayout1;
                case 2: return Resource.Id.incLayout2;
                case 3: return Resource.Id.incLayout3;
                case 4: return Resource.Id.incLayout4;
                case 5: return Resource.Id.incLayout5;
                case 6: return Resource.Id.incLayout6;
                case 7: return Resource.Id.incLayout7;
                    
                default: return 0;
            }
        }

        /// <summary>
        /// Returns the drawable for a known app name. Names without a case, such as ThirdParty and
        /// Browser, get 0.
        /// </summary>
        private int GetImageResourceId(App app)
        {
            int imageId;

            switch (app.AppName)
            {
                case AppNames.Login: imageId = Resource.Drawable.login_key; break;
                case AppNames.Fuel: imageId = Resource.Drawable.fuel; break;
                case AppNames.IAP: imageId = Resource.Drawable.iap; break;
                case AppNames.Break: imageId = Resource.Drawable.breaking; break;
                case AppNames.Jobs: imageId = Resource.Drawable.job_en_route; break;
                case AppNames.VehicleUsage: imageId = Resource.Drawable.vehicle_usage; break;
                case AppNames.Mass: imageId = Resource.Drawable.mass; break;
                case AppNames.Messages: imageId = Resource.Drawable.message; break;
                case AppNames.Phone: imageId = Resource.Drawable.phone; break;
                case AppNames.JobState: imageId = Resource.Drawable.hat; break;
                case AppNames.SMS: imageId = Resource.Drawable.sms; break;
                case AppNames.EDocs: imageId = Resource.Drawable.documents; break;
                case AppNames.Map: imageId = Resource.Drawable.map; break;
                case AppNames.DriverPoints: imageId = Resource.Drawable.driver_points; break;
                case AppNames.EngineData: imageId = Resource.Drawable.engine_data; break;
                case AppNames.Assets: imageId = Resource.Drawable.asset; break;
                case AppNames.EmergencyCall: imageId = Resource.Drawable.phone; break;
                case AppNames.Settings: imageId = Resource.Drawable.setting; break;
                case AppNames.SafeJourneyPlan: imageId = Resource.Drawable.sjp; break;
                case AppNames.DefectReport: imageId = Resource.Drawable.defect; break;
                case AppNames.IncidentReport: imageId = Resource.Drawable.incident; break;
                case AppNames.Inspection: imageId = Resource.Drawable.inspection; break;
                case AppNames.TripAnswer: imageId = Resource.Drawable.login_key; break;
                    
                default:
                    imageId = 0;
                    break;
            }

            return imageId;
        }

        /// <summary>
        /// Shows the badge image and number. A throbbing badge scales between 100% and 80% around
        /// its centre; each half-cycle takes 300 ms, then reverses and repeats indefinitely, on
        /// both image and text. Counts above 99 show X instead, so 150 displays X and 99 displays
        /// 99. Any failure is logged and reported to the user.
        /// </summary>
        private void ShowCount(View incLayout, int count, bool throb)
        {
            try
            {
                var imageView = incLayout.FindViewById<View>(Resource.Id.ivCount);
                imageView.Visibility = ViewStates.Visible;

                var textView = incLayout.FindViewById<TextView>(Resource.Id.tvCount);
                textView.Visibility = ViewStates.Visible;
                textView.Text = count.ToString();

                _activity.SetTypeface(textView, _summaryViewModel.CountFont, _summaryViewModel.ButtonTextSize);

                if (throb)
                {
                    Animation throbAnim = new ScaleAnimation(1.0f, 0.8f, 1.0f, 0.8f, Dimension.RelativeToSelf, .5f, Dimension.RelativeToSelf, .5f);
                    throbAnim.Duration = 300;
                    throbAnim.RepeatMode = RepeatMode.Reverse;
                    throbAnim.RepeatCount = Animation.Infinite;
                    
                    imageView.StartAnimation(throbAnim);
                    textView.StartAnimation(throbAnim);
                }

                if (count > 99)
                    textView.Text = "X";
            }
            catch (System.Exception e)
            {
                _log.Error(e);
                _activity.Message("ERROR", "Could not update the count for one of the items arrived.", null);
            }
        }

        /// <summary>
        /// Uses Invisible rather than Gone, which keeps the badge's space, so the button layout
        /// does not shift when a count drops to zero.
        /// </summary>
        private void HideCount(View incLayout)
        {
            incLayout.FindViewById<View>(Resource.Id.ivCount).Visibility = ViewStates.Invisible;
            incLayout.FindViewById<TextView>(Resource.Id.tvCount).Visibility = ViewStates.Invisible;
        }

        /// <summary>
        /// Speed is shown only while the current profile is connected and ignition is Connected_On.
        /// Otherwise speed and unit become invisible but keep their space. Returns early on
        /// Flailer2, where the speed views were never looked up.
        /// </summary>
        private void UpdateGpsSpeed()
        {
            if (_tvSpeed == null)
                return;

            if (_statusBarViewModel.IsCurrentProfileConnected && _statusBarViewModel.Ignition == TriStateStatus.Connected_On)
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
        /// A Distance value of 0 selects km/h, and any other value selects mph.
        /// </summary>
        private void UpdateSpeedUnit()
        {
            if (_tvSpeedUnit == null)
                return;

            if ((int)_statusBarViewModel.Distance == 0)
                _tvSpeedUnit.Text = "km/h";
            else
                _tvSpeedUnit.Text = "mph";
        }

        /// <summary>
        /// Writes the job and unread totals, then replaces the list with one notification per
        /// ShellJob in JobsModel; a null JobsModel leaves the list empty. Any exception, including
        /// one while building a single notification, is logged and ends the rebuild, so later jobs
        /// are not added.
        /// </summary>
        private void ProcessNotifications()
        {
            try
            {
                var tvNotificationJobCount = View.FindViewById<TextView>(Resource.Id.tvNotifJobCount);
                var tvNotificationJobs = View.FindViewById<TextView>(Resource.Id.tvNotifJobs);
                var tvNotifJobsUnreadCount = View.FindViewById<TextView>(Resource.Id.tvNotifJobsUnreadCount);
                var tvNotifJobsUnread = View.FindViewById<TextView>(Resource.Id.tvNotifJobsUnread);

                _activity.SetTypeface(tvNotificationJobCount, "fonts/effra_heavy.ttf", _textSizeMedium);
                _activity.SetTypeface(tvNotificationJobs, "fonts/effra_regular.ttf", _textSizeMedium);
                _activity.SetTypeface(tvNotifJobsUnreadCount, "fonts/effra_heavy.ttf", _textSizeSmallToMedium);
                _activity.SetTypeface(tvNotifJobsUnread, "fonts/effra_regular.ttf", _textSizeSmallToMedium);

                tvNotificationJobCount.Text = _jobsViewModel.JobsCount.ToString();
                tvNotificationJobs.Text = Utility.GetPlural(_jobsViewModel.JobsCount, " Job", " Jobs");
                tvNotifJobsUnreadCount.Text = _jobsViewModel.UnreadJobsCount.ToString();

                _notificationHeight = Utility.GetPercent(_activity.DeviceHeight, 15);

                _layNotifications.RemoveAllViews();

                if (_jobsViewModel.JobsModel != null)
                {
                    foreach (ShellJob job in _jobsViewModel.JobsModel)
                    {
                        AddJobNotification(job);
                    }
                }

            }
            catch (System.Exception e)
            {
                _log.Error("ProcessNotifications: " + e.Message);
            }
        }

        /// <summary>
        /// Adds one notification view plus a list spacer, tags it with its job for
        /// JobNotification_Touch, and chooses what the two sides show. Passenger jobs that are not
        /// manifest jobs show the passenger count and hide the right side. Jobs with two or more
        /// legs show leg 0 on the left and the next incomplete later leg on the right. A single leg
        /// hides the right side, and no legs hides both.
        /// </summary>
        private void AddJobNotification(ShellJob job)
        {
            View incLayout = LayoutInflater.From(_activity).Inflate(Resource.Layout.SummaryNotificationLayout, null);
            _layNotifications.AddView(incLayout, LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
            _activity.AddListSpace(_layNotifications);

            TextView textView = incLayout.FindViewById<TextView>(Resource.Id.tvTitle);
            _tvPickupLabel = incLayout.FindViewById<TextView>(Resource.Id.tvPickupLabel);
            _tvPickupDate = incLayout.FindViewById<TextView>(Resource.Id.tvPickupDate);
            _tvPickupSuburb = incLayout.FindViewById<TextView>(Resource.Id.tvPickupSuburb);
            _tvPickupState = incLayout.FindViewById<TextView>(Resource.Id.tvPickupState);
            _tvDropLabel = incLayout.FindViewById<TextView>(Resource.Id.tvDropLabel);
            _tvDropDate = incLayout.FindViewById<TextView>(Resource.Id.tvDropDate);
            _tvDropSuburb = incLayout.FindViewById<TextView>(Resource.Id.tvDropSuburb);
            _tvDropState = incLayout.FindViewById<TextView>(Resource.Id.tvDropState);

            RelativeLayout leftLayout = incLayout.FindViewById<RelativeLayout>(Resource.Id.layLeft);
            RelativeLayout rightLayout = incLayout.FindViewById<RelativeLayout>(Resource.Id.layRight);

            _activity.SetTypeface(textView, "fonts/effra_regular.ttf", _textSizeSmallToMedium);
            _activity.SetTypeface(_tvPickupLabel, "fonts/effra_regular.ttf", _textSizeSmall);
            _activity.SetTypeface(_tvDropLabel, "fonts/effra_regular.ttf", _textSizeSmall);
            _activity.SetTypeface(_tvPickupDate, "fonts/effra_regular.ttf", _textSizeSmallToMedium);
            _activity.SetTypeface(_tvDropDate, "fonts/effra_regular.ttf", _textSizeSmallToMedium);
            _activity.SetTypeface(_tvPickupSuburb, "fonts/effra_regular.ttf", _textSizeSmall);
            _activity.SetTypeface(_tvDropSuburb, "fonts/effra_regular.ttf", _textSizeSmall);
            _activity.SetTypeface(_tvPickupState, "fonts/effra_regular.ttf", _textSizeSmall);
            _activity.SetTypeface(_tvDropState, "fonts/effra_regular.ttf", _textSizeSmall);

            incLayout.Tag = new Holder<ShellJob>(job);
            incLayout.Touch += JobNotification_Touch;

            // Title
            textView.Text = job.Job.Title;

            // Passenger jobs are cast to ShellPassengerJob to read the manifest flag and the
            // current passenger list.
            if (job.Job.JobType == MelbeMex.Transport.GenericProtocol.Logistics.Jobs.JobTypes.Passsenger && !((ShellPassengerJob)job).PassengerManifestJob)
            {
                _tvPickupLabel.Text = "";
                _tvPickupDate.Text = string.Format("{0} Passengers", ((ShellPassengerJob)job).CurrentPassengers.Count);
                _tvPickupState.Visibility = ViewStates.Gone;
                _tvPickupSuburb.Visibility = ViewStates.Gone;
                rightLayout.Visibility = ViewStates.Gone;
            }
            else if (job.Job.LegsCount >= 2)
            {
                // First leg
                var firstLeg = job.Job[0];
                AddFirstLeg(firstLeg, job.Job.JobType);

                if (!AddNextLeg(job))
                    rightLayout.Visibility = ViewStates.Gone;
            }
            else if (job.Job.LegsCount == 1)
            {
                // First leg
                var firstLeg = job.Job[0];
                AddFirstLeg(firstLeg, job.Job.JobType);

                rightLayout.Visibility = ViewStates.Gone;
            }
            else // LegCount = 0 So should not happen
            {
                leftLayout.Visibility = ViewStates.Gone;
                rightLayout.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// When there is a comma after the first character, the second comma-separated part is
        /// returned, so '1 High St, Northside, NSW' gives 'Northside'. Otherwise an address of
        /// three or more space-separated words yields the third word from the end, so 'One Two
        /// Three Four' gives 'Two'. Shorter addresses are returned trimmed.
        /// </summary>
        private string ExtractSuburb(string address)
        {
            if (address.IndexOf(',') > 0)
            {
                return address.Split(',')[1].Trim();
            }
            else
            {
                string[] split = address.Split(' ');
                if (split.Length >= 3)
                    address = split[split.Length - 3];
            }
            return address.Trim();
        }

        /// <summary>
        /// Counterpart of ExtractSuburb. It returns the first comma-separated part, so '1 High St,
        /// Northside, NSW' gives '1 High St'. Without a comma it returns the second word from the
        /// end of three or more, so 'One Two Three Four' gives 'Three'.
        /// </summary>
        private string ExtractStreet(string address)
        {
            if (address.IndexOf(',') > 0)
            {
                return address.Split(',')[0].Trim();
            }
            else
            {
                string[] split = address.Split(' ');
                if (split.Length >= 3)
                    address = split[split.Length - 2];
            }
            return address.Trim();
        }

        /// <summary>
        /// Fills the left side from a leg: a label, the arrival date and time or Completed, a name
        /// or street line and a suburb line. Each part that comes out empty is hidden with Gone.
        /// The date is coloured by GetJobNotifDateColour according to how far the arrival time lies
        /// in the past.
        /// </summary>
        private void AddFirstLeg(ILeg leg, MelbeMex.Transport.GenericProtocol.Logistics.Jobs.JobTypes jobType)
        {
            _tvPickupLabel.Text = GetLegLabel(leg, jobType);

            if (string.IsNullOrEmpty(_tvPickupLabel.Text))
                _tvPickupLabel.Visibility = ViewStates.Gone;

            if (leg.IsLegComplete)
                _tvPickupDate.Text = "Completed";
            else
            {
                DateTime d = leg.Time.ArriveTime.ToLocalTime();
                _tvPickupDate.Text = string.Format("{0}  {1}", Utility.GetFriendlyDate(d, locality), Utility.GetFriendlyTime(d, locality));

                _tvPickupDate.SetTextColor(GetJobNotifDateColour(d));

                if (_tvPickupDate.Text.Trim() == string.Empty)
                    _tvPickupDate.Visibility = ViewStates.Gone;
            }

            // The leg's location name is preferred, and the street part of the address is shown
            // only when there is no name.
            _tvPickupSuburb.Text = string.IsNullOrEmpty(leg.Location.Name) ? ExtractStreet(leg.Location.Address) : leg.Location.Name;
            _tvPickupState.Text = ExtractSuburb(leg.Location.Address);

            if (_tvPickupSuburb.Text == string.Empty)
                _tvPickupSuburb.Visibility = ViewStates.Gone;

            if (_tvPickupState.Text == string.Empty)
                _tvPickupState.Visibility = ViewStates.Gone;

        }

        /// <summary>
        /// Maps a leg type to its label text. For Other, a generic-job leg with no actions is
        /// labelled Return; otherwise the first action with a listed type decides. Legs whose
        /// actions match none of those types, and Non legs, get an empty label, which the callers
        /// hide.
        /// </summary>
        private string GetLegLabel(ILeg leg, MelbeMex.Transport.GenericProtocol.Logistics.Jobs.JobTypes jobType)
        {
            switch (leg.LegType)
            {
                case LegTypes.Independent:
                case LegTypes.Delivery:
                    return "Drop Off";
                case LegTypes.Dependent:
                case LegTypes.Return:
                    return "Pickup";
                case LegTypes.Wait:
                    return "Wait";
                case LegTypes.Stop:
                case LegTypes.Transfer:
                    return "Stop";
                case LegTypes.Non:
                    return "";
                case LegTypes.Other:
                    if (jobType == JobTypes.Generic && leg.ActionsCount == 0)
                        return "Return";
                    foreach (ILegAction legAction in leg)
                        switch (legAction.LegActionType)
                        {
                            case LegActionTypes.Dependent:
                            case LegActionTypes.Pickup:
                                return "Pickup";
                            case LegActionTypes.Drop_Off:
                                return "Drop Off";
                            case LegActionTypes.Transfer:
                                return "Transfer";
                            case LegActionTypes.Load:
                                return "Load";
                            case LegActionTypes.Pour:
                                return "Pour";
                        }
                    break;
            }

            return "";
        }

        /// <summary>
        /// Fills the right side like AddFirstLeg, but for the leg from GetNextLegForNotif. When
        /// there is no such leg it returns false without touching the views, and the caller then
        /// hides the right side.
        /// </summary>
        private bool AddNextLeg(ShellJob job)
        {
            var nextLeg = GetNextLegForNotif(job.Job);
            if (nextLeg == null)
                return false;

            _tvDropLabel.Text = GetLegLabel(nextLeg, job.Job.JobType);

            if (string.IsNullOrEmpty(_tvDropLabel.Text))
                _tvDropLabel.Visibility = ViewStates.Gone;

            if (nextLeg.IsLegComplete)
                _tvDropDate.Text = "Completed";
            else
            {
                DateTime d = nextLeg.Time.ArriveTime.ToLocalTime();
                _tvDropDate.Text = string.Format("{0}  {1}", Utility.GetFriendlyDate(d, locality), Utility.GetFriendlyTime(d, locality));

                _tvDropDate.SetTextColor(GetJobNotifDateColour(d));

                if (_tvDropDate.Text.Trim() == string.Empty)
                    _tvDropDate.Visibility = ViewStates.Gone;
            }

            _tvDropSuburb.Text = string.IsNullOrEmpty(nextLeg.Location.Name) ? ExtractStreet(nextLeg.Location.Address) : nextLeg.Location.Name;
            _tvDropState.Text = ExtractSuburb(nextLeg.Location.Address);

            if (_tvDropSuburb.Text == string.Empty)
                _tvDropSuburb.Visibility = ViewStates.Gone;

            if (_tvDropState.Text == string.Empty)
                _tvDropState.Visibility = ViewStates.Gone;

            return true;
        }

        /// <summary>
        /// Colours an arrival time by how far it lies in the past. Now or later uses the normal
        /// text colour, up to one hour ago yellow, one to two hours ago orange, and more than two
        /// hours ago red. For an arrival 90 minutes ago, adding one hour is still before now but
        /// adding two hours is not, so the date is orange. Errors fall back to the normal text
        /// colour.
        /// </summary>
        private Color GetJobNotifDateColour(DateTime time)
        {
            try
            {
                if (time >= DateTime.Now)
                    return Resources.GetColor(Resource.Color.text);
                if (time.AddHours(1.0) >= DateTime.Now)
                    return Resources.GetColor(Resource.Color.yellow);
                if (time.AddHours(2.0) >= DateTime.Now)
                    return Resources.GetColor(Resource.Color.orange);

                return Resources.GetColor(Resource.Color.red);
            }
            catch (System.Exception e)
            {
                _log.Error(e.Message, e);
                return Resources.GetColor(Resource.Color.text);
            }
        }

        private Leg GetNextLegForNotif(IJob job)
        {
            // Find next leg, seems that in notifications we want to go to the "next" incomplete leg if dependent or next if not

            bool first = true;

            // Leg 0 is always skipped, since it is shown on the left, and the first incomplete leg
            // after it is returned. Legs [0, 1 complete, 2 incomplete, 3 incomplete] give leg 2;
            // the result is null when every later leg is complete.
            foreach (Leg l in job)
            {
                if (!first && !l.IsLegComplete)
                    return l;
                first = false;
            }

            return null;
        }
        
        /// <summary>
        /// Writes the four zone counts from OverSpeedCounts indexes 0 to 3, or a dash in each zone
        /// when the counts are null. Returns early on Flailer2, where the zone views were never
        /// looked up.
        /// </summary>
        private void UpdateOverSpeedCounts()
        {
            if (_tvZone1 == null)
                return;

            var counts = _summaryViewModel.OverSpeedCounts;

            if (counts != null)
            {
                _tvZone1.Text = counts[0].ToString();
                _tvZone2.Text = counts[1].ToString();
                _tvZone3.Text = counts[2].ToString();
                _tvZone4.Text = counts[3].ToString();
            }
            else
            {
                _tvZone1.Text = "-";
                _tvZone2.Text = "-";
                _tvZone3.Text = "-";
                _tvZone4.Text = "-";
            }
        }
    }
}
