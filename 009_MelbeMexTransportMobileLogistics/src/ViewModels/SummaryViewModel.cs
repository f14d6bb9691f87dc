/*
 * Backs the summary screen. It keeps the list of apps the current profile offers, splits them into
 * landscape pages, and relays change notifications for summary counts and over-speed data. The
 * constructor resolves the shared LogisticsViewModel and calls InitialiseApps whenever that
 * model's CurrentLogisticsState changes. InitialiseApps detaches handlers from the previous
 * profile, login service, summary models and status sources, takes fresh ones while logistics is
 * Running, reattaches them and then calls AppsLoaded. AppsLoaded refills CurrentApps according to
 * login state and may recompute LastPageNumberLand, which bounds CurrentPageNumber. The layout
 * properties stay zero until SetDetails is given the screen size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using log4net;

using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class SummaryViewModel : ViewModelBase
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(SummaryViewModel));

        #region Fields

        /// <summary>
        /// Resolved once in the constructor and never replaced; it is the source of every service
        /// and model below, and its PropertyChanged event drives rewiring.
        /// </summary>
        private readonly LogisticsViewModel _logisticsViewModel;
        /// <summary>
        /// These five references are swapped by InitialiseApps on each logistics state change, and
        /// this class subscribes to events on each of them, so they must only be replaced through
        /// that method.
        /// </summary>
        private CurrentProfileService _currentProfile;
        private LoginService _loginService;
        private List<ISummary> _summaryModels;
        private IStatusModel _statusModel;
        private IDriverPoints _driverPointsModel;
        private bool _summaryVisible;

        /// <summary>
        /// Normalised by SetDetails so that _deviceWidth is the shorter screen side and
        /// _deviceHeight the longer.
        /// </summary>
        private int _deviceHeight;
        private int _deviceWidth;
        private int _buttonsPageWidthLand;
        private int _buttonsPageWidthPort;
        private int _dashboardPageWidthPort;
        private int _spacerWithLand;
        private int _spacerWithPort;
        private int _currentPageNumber;
        private int _buttonHeightPort;
        private int _arrowWidthPort;
        private int _buttonTextSize;
        private string _buttonFont;
        private string _countFont;

        /// <summary>
        /// Read from the profile override in AppsLoaded; it decides which source OverSpeedCounts
        /// reads and which of the two change handlers raises "OverSpeedCountsChanged".
        /// </summary>
        private bool _useDriverPointsOverspeed;

        #endregion

        /// <summary>
        /// Page 1 is the dashboard and button pages start at 2, which is why AppsLoaded adds one to
        /// the page count.
        /// </summary>
        public const int DashboardPageNumber = 1;
        public const int ButtonsPageNumber = 2;

        public delegate void OnSummaryPageNumberChange(int currentPageNumber);

        public delegate void OnSummaryVisibilityChange(bool summaryVisibile);

        public enum ShowNotifications
        {
            None,
            ShowDeclarations,
            ShowMassDeclaration,
            ShowCommentDeclaration,
            ShowJobs,
            ShowJob,
            ShowMessages,
            ShowMessage,
            ShowSummary,
            ShowAlertMessage,
            ShowBreak,
            ShowFuel,
            ShowMass,
            ShowSMS,
            ShowDriverPoints,
            ShowJobState,
            ShowSafeJourneyPlan,
            ShowSafeJourneyPlanMessage,
            ShowPhone,
            ShowStopWork,
            ShowInspection,
            ShowRetroBreak,
            ShowCreateNewJob,
            ShowJobQuestion,
            ShowCurrentJob
        }

        #region Public Properties

        public ShowNotifications ShowNotification { get; set; }

        /// <summary>
        /// PropertyChanged and the OnSummaryVisibilityChanged event are raised only when the value
        /// actually changes, and in that order.
        /// </summary>
        public bool SummaryVisible
        {
            get { return _summaryVisible; }
            set
            {
                if (_summaryVisible != value)
                {
                    _summaryVisible = value;
                    OnPropertyChanged("SummaryVisible");

                    if (OnSummaryVisibilityChanged != null)
                        OnSummaryVisibilityChanged(_summaryVisible);
                }
            }
        }

        /// <summary>
        /// Values are clamped to 1..LastPageNumberLand. The equality check uses the raw value, so
        /// with LastPageNumberLand 3 and the current page 3, setting 5 stores 3 again and still
        /// raises both notifications.
        /// </summary>
        public int CurrentPageNumber
        {
            get { return _currentPageNumber; }
            set
            {
                if (_currentPageNumber != value)
                {
                    if (value < 1)
                        _currentPageNumber = 1;
                    else if (value > LastPageNumberLand)
                        _currentPageNumber = LastPageNumberLand;
                    else
                        _currentPageNumber = value;

                    OnPropertyChanged("CurrentPageNumber");

                    if (OnSummaryPageNumberChanged != null)
                        OnSummaryPageNumberChanged(_currentPageNumber);
                }
            }
        }

        /// <summary>
        /// Starts at 2 in the constructor and is recomputed by AppsLoaded only when CurrentApps is
        /// not empty.
        /// </summary>
        public int LastPageNumberLand { get; private set; }

        public int ButtonsPageWidthLand
        {
            get { return _buttonsPageWidthLand; }
        }

        public int DashboardPageWidthPort
        {
            get { return _dashboardPageWidthPort; }
        }

        public int ButtonsPageWidthPort
        {
            get { return _buttonsPageWidthPort; }
        }

        /// <summary>
        /// Returns the landscape spacer, one percent of the long screen side as set in SetDetails.
        /// </summary>
        public int SpacerSize
        {
            get { return (_spacerWithLand); }
        }

        public int SpacerWithPort
        {
            get { return _spacerWithPort; }
        }

        public int ButtonTextSize
        {
            get { return _buttonTextSize; }
        }

        public int ButtonHeightPort
        {
            get { return _buttonHeightPort; }
        }

        public int ArrowWidthPort
        {
            get { return _arrowWidthPort; }
        }

        public string ButtonFont
        {
            get { return (_buttonFont); }
        }

        public string CountFont
        {
            get { return _countFont; }
        }

        /// <summary>
        /// AppsLoaded clears and refills this same list instance, so holders of the reference see
        /// it change in place; "AppsChanged" is raised after each refill.
        /// </summary>
        public List<App> CurrentApps { get; set; }

        public event OnSummaryPageNumberChange OnSummaryPageNumberChanged;
        public event OnSummaryVisibilityChange OnSummaryVisibilityChanged;

        /// <summary>
        /// Checks the "MccLoginProvider" provider only. Any exception from the login service is
        /// swallowed and reported as not logged in, which in turn makes AppsLoaded show the
        /// logged-out app set.
        /// </summary>
        public bool IsUserLoggedIn
        {
            get
            {
                try
                {
                    return (_loginService != null && _loginService.AnyUserLoggedIn("MccLoginProvider"));
                }
                catch
                {
                }

                return false;
            }
        }

        /// <summary>
        /// Queries the same "MccLoginProvider" provider as IsUserLoggedIn and returns false while
        /// no login service is attached.
        /// </summary>
        public bool IsPretripInProgress
        {
            get { return (_loginService != null && _loginService.IsPretripInProgress("MccLoginProvider")); }
        }            

        /// <summary>
        /// Reads from the status model or the driver points model according to
        /// _useDriverPointsOverspeed, and returns null when the selected source is not attached.
        /// </summary>
        public int[] OverSpeedCounts
        {
            get
            {
                if (!_useDriverPointsOverspeed)
                {
                    return (_statusModel != null) ? _statusModel.OverSpeedCounts : null;
                }
                else
                {
                    return (_driverPointsModel != null) ? _driverPointsModel.OverSpeedCounts : null;
                }
            }
        }

        #endregion

        #region Constructor(s)

        /// <summary>
        /// The handler is attached before InitialiseApps runs, so any later state change rebuilds
        /// the wiring. LogisticsViewModel must already be registered in ServiceContainer.
        /// </summary>
        public SummaryViewModel()
        {
            _currentPageNumber = DashboardPageNumber;

            CurrentApps = new List<App>();

            LastPageNumberLand = 2;

            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

            InitialiseApps();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Landscape sizes come from the long side and portrait sizes from the short side. For
        /// example, both 720x1280 and 1280x720 give width 720 and height 1280, so
        /// ButtonsPageWidthLand is Utility.GetPercent(1280, 86) and ButtonTextSize is
        /// Utility.GetPercent(720, 5).
        /// </summary>
        public void SetDetails(int screenWidth, int screenHeight)
        {
            if (screenWidth < screenHeight)
            {
                _deviceWidth = screenWidth;
                _deviceHeight = screenHeight;
            }
            else
            {
                // this has showed up a couple of devices.
                _deviceWidth = screenHeight;
                _deviceHeight = screenWidth;
            }
            _buttonsPageWidthLand = Utility.GetPercent(_deviceHeight, 86);
            _spacerWithLand = Utility.GetPercent(_deviceHeight, 1);
            _dashboardPageWidthPort = Utility.GetPercent(_deviceWidth, 93);
            _buttonsPageWidthPort = Utility.GetPercent(_deviceWidth, 89);
            _buttonHeightPort = Utility.GetPercent(_deviceHeight, 8);
            _arrowWidthPort = Utility.GetPercent(_deviceWidth, 3);
            _spacerWithPort = Utility.GetPercent(_deviceWidth, 4);
            _buttonTextSize = Utility.GetPercent(_deviceWidth, 5);
            // Fixed asset paths, set here together with the sizes.
            _buttonFont = "fonts/effra_regular.ttf";
            _countFont = "fonts/effra_heavy.ttf";
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Only CurrentLogisticsState triggers rewiring; every other property change is just
        /// logged.
        /// </summary>
        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            _log.DebugFormat("prop changed event {0}", args.PropertyName);

            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                InitialiseApps();
            }
        }

        /// <summary>
        /// Handlers are detached before the references are replaced, so repeated state changes
        /// never leave duplicate subscriptions or handlers on stale objects.
        /// </summary>
        private void InitialiseApps()
        {
            if (_currentProfile != null)
            {
                _currentProfile.OnProfileConfigChanged -= AppsLoaded;
                _currentProfile.OnAndroidConfigUpdated -= AppsLoaded;
            }

            if (_loginService != null)
            {
                _loginService.OnLoginStatusChanged -= LoginChanged;
            }

            if (_summaryModels != null)
            {
                foreach (ISummary summaryModel in _summaryModels)
                {
                    summaryModel.OnSummaryChanged -= SummaryChanged;
                }
            }

            if (_statusModel != null)
            {
                _statusModel.OnOverSpeedCountsChanged -=
                    StatusModel_OnOverSpeedCountsChanged;
            }

            if (_driverPointsModel != null)
            {
                _driverPointsModel.OnDriverPointsChanged -=
                    DriverPointsModel_OnDriverPointsChanged;
            }

            // Outside the Running state the profile, login service, summary models and status
            // model are cleared, so AppsLoaded falls back to the default Login app.
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _log.Debug("initialise apps");

                _currentProfile = _logisticsViewModel.Logistics.CurrentProfile;
                _loginService = _logisticsViewModel.Logistics.LoginService;
                _summaryModels = _logisticsViewModel.Logistics.SummaryModels;
                _statusModel = _logisticsViewModel.Logistics.StatusModel;
                _driverPointsModel = _logisticsViewModel.Logistics.DriverPoints;
            }
            else
            {
                _log.Debug("logistics not running, initialise apps null");
                _currentProfile = null;
                _loginService = null;
                _summaryModels = null;
                _statusModel = null;
            }

            if (_currentProfile != null)
            {
                _currentProfile.OnProfileConfigChanged += AppsLoaded;
                _currentProfile.OnAndroidConfigUpdated += AppsLoaded;
            }

            if (_loginService != null)
            {
                _loginService.OnLoginStatusChanged += LoginChanged;
            }

            if (_summaryModels != null)
            {
                foreach (ISummary summaryModel in _summaryModels)
                {
                    summaryModel.OnSummaryChanged += SummaryChanged;
                }
            }

            // The handler is called once straight away, with null when no status model exists, so
            // listeners refresh over-speed data after each rewiring.
            if (_statusModel != null)
            {
                _statusModel.OnOverSpeedCountsChanged += StatusModel_OnOverSpeedCountsChanged;
                StatusModel_OnOverSpeedCountsChanged(_statusModel.OverSpeedCounts);
            }
            else
            {
                StatusModel_OnOverSpeedCountsChanged(null);
            }

            if (_driverPointsModel != null)
            {
                _driverPointsModel.OnDriverPointsChanged += DriverPointsModel_OnDriverPointsChanged;
                // Called once right after subscribing so listeners refresh straight away when
                // driver points are the active source.
                DriverPointsModel_OnDriverPointsChanged(_driverPointsModel);
            }

            // Runs in every state, so the app list is always rebuilt after rewiring.
            AppsLoaded();
        }

        /// <summary>
        /// Failed login or logout attempts leave the app list unchanged.
        /// </summary>
        private void LoginChanged(string providerName, LoginResult result)
        {
            if (result.IsStatusChangeSuccessful)
            {
                AppsLoaded();
            }
        }

        /// <summary>
        /// Rebuilds CurrentApps from the profile and derives the page count from it. The button
        /// pages hold eight slots each, and a PageBreak entry pushes the next app onto a new page.
        /// </summary>
        private void AppsLoaded()
        {
            CurrentApps.Clear();

            bool userLoggedIn = IsUserLoggedIn;

            if (_currentProfile != null)
            {
                // The override is read before the lists are built. When no profile is attached the
                // flag keeps its previous value.
                _useDriverPointsOverspeed = _currentProfile.GetOverrideBool("UseDriverPointsOverspeed", false);

                // Logged in, every profile app is shown, PageBreak entries included. Logged out,
                // only apps that need no login and are not page breaks are shown, plus the Login
                // app.
                if (userLoggedIn)
                {
                    CurrentApps.AddRange(_currentProfile.Apps.OrderBy(a => a.MenuPosition));
                }
                else
                {
                    CurrentApps
                        .AddRange(_currentProfile.Apps.Where(
                            a => (a.IsLoginRequired == false && a.AppName != AppNames.PageBreak) ||
                                 a.AppName == AppNames.Login).OrderBy(a => a.MenuPosition));
                }
            }

            // Each app takes one slot. A PageBreak rounds the counter up to the next multiple of 8
            // unless it is already one. For example, with A, B, C, PageBreak, D the counter goes
            // 1, 2, 3, then 4 rounds to 8, then D makes 9; Ceiling(9/8) is 2, plus one gives
            // LastPageNumberLand 3.
            if (CurrentApps.Count > 0)
            {
                int pageBreakCounter = 0;
                int pageBreakGroup = 8;

                foreach (App app in CurrentApps)
                {
                    pageBreakCounter++;
                    if (app.AppName == AppNames.PageBreak)
                    {
                        if (pageBreakCounter % pageBreakGroup != 0)
                        {
                            // There are not enough apps between two page breaks
                            // We need to increment the counter so it forces a new page
                            pageBreakCounter = ((pageBreakCounter/pageBreakGroup) + 1)*pageBreakGroup;
                        }
                    }
                }

                LastPageNumberLand = (int) Math.Ceiling(pageBreakCounter/(decimal) pageBreakGroup);
                // Adds the dashboard page ahead of the button pages, matching DashboardPageNumber
                // 1 and ButtonsPageNumber 2.
                LastPageNumberLand = LastPageNumberLand + 1;

                // The Login entry doubles as the logout button, so its label follows the login
                // state read at the start of this method.
                var loginData = CurrentApps.Find(a => a.AppName == AppNames.Login);

                if (loginData != null)
                {
                    loginData.DisplayName = userLoggedIn ? "Logout" : "Login";
                }
            }
            else
            {
                // Any state that leaves the list empty ends with a single Login entry.
                // LastPageNumberLand is not recomputed on this path and keeps its earlier value.
                _log.Info("No Apps, add default login app");
                CurrentApps.Add(new App
                    {
                        AppName = AppNames.Login,
                        MenuPosition = 0,
                        DisplayName = "Login"
                    });
            }

            // Both notifications are raised on every rebuild, because the over-speed source may
            // have changed with the profile override.
            OnPropertyChanged("OverSpeedCountsChanged");
            OnPropertyChanged("AppsChanged");
        }

        /// <summary>
        /// Returns null for apps that have no counter, and 0 when anything throws, for example when
        /// a view model cannot be resolved or NewMissedCallCount or NewSmsCount has no value, since
        /// reading Value on an empty nullable throws.
        /// </summary>
        public int? GetAppSummaryCount(App app)
        {
            try
            {
                switch (app.AppName)
                {
                    case AppNames.Jobs:
                        return ServiceContainer.Resolve<JobsViewModel>().JobsModel.JobsCount;
                    case AppNames.Messages:
                        return ServiceContainer.Resolve<JobsViewModel>().JobsModel.ReceivedMessagesCount;
                    case AppNames.EDocs:
                        return ServiceContainer.Resolve<DocumentsViewModel>().CountAllDocuments();
                    case AppNames.Phone:
                        return ServiceContainer.Resolve<PhoneViewModel>().NewMissedCallCount.Value;
                    case AppNames.SMS:
                        return ServiceContainer.Resolve<PhoneViewModel>().NewSmsCount.Value;
                    case AppNames.SafeJourneyPlan:
                        return ServiceContainer.Resolve<SafeJourneyViewModel>().SafeJourneyPlanList.Count;
                    default:
                        return null;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Any exception gives false. Phone and SMS throb only when their nullable count has a
        /// value above zero, so an empty count here gives false rather than throwing as it would in
        /// GetAppSummaryCount.
        /// </summary>
        public bool ShouldCountThrob(App app)
        {
            try
            {
                switch (app.AppName)
                {
                    case AppNames.Jobs:
                        return ServiceContainer.Resolve<JobsViewModel>().JobsModel.UnreadJobs;
                    case AppNames.Messages:
                        return ServiceContainer.Resolve<JobsViewModel>().JobsModel.UnreadMessages;
                    case AppNames.Phone:
                        PhoneViewModel vm1 = ServiceContainer.Resolve<PhoneViewModel>();
                        return (vm1.NewMissedCallCount.HasValue && (vm1.NewMissedCallCount.Value > 0));
                    case AppNames.SMS:
                        PhoneViewModel vm2 = ServiceContainer.Resolve<PhoneViewModel>();
                        return (vm2.NewSmsCount.HasValue && (vm2.NewSmsCount.Value > 0));                    
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// All summary models share one notification name, so listeners cannot tell which summary
        /// changed.
        /// </summary>
        private void SummaryChanged(ISummary summary)
        {
            OnPropertyChanged("SummaryChanged");
        }

        /// <summary>
        /// The counts argument is ignored. A notification is raised only while the status model is
        /// the active over-speed source, so an inactive source never triggers a refresh.
        /// </summary>
        private void StatusModel_OnOverSpeedCountsChanged(int[] counts)
        {
            if (!_useDriverPointsOverspeed)
            {
                OnPropertyChanged("OverSpeedCountsChanged");
            }
        }

        /// <summary>
        /// Mirror of the status handler: it raises the notification only while driver points are
        /// the active source, and the argument is ignored.
        /// </summary>
        private void DriverPointsModel_OnDriverPointsChanged(IDriverPoints driverPoints)
        {
            if (_useDriverPointsOverspeed)
            {
                OnPropertyChanged("OverSpeedCountsChanged");
            }
        }

        #endregion
    }
}
