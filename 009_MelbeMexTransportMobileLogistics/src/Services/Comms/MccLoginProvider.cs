/*
 * Manages one driver's login session against the MCC data handler, and keeps a per-profile cache
 * of successful logins in the local database. A login request either completes at once from a
 * fresh cached entry or waits for the handler's OnMccLoginStatus callback, which
 * OnMccLoginStatusChanged turns into LoginResult events. _user holds the fully logged-in driver,
 * _userProcessing the driver whose login or post-trip logout is still pending, and _status records
 * which step is pending, so the pre-trip and post-trip question services can finish or abort the
 * session. Initialise must run before Run, which wires the handlers, loads the cache and may
 * restore the last driver after a reboot. An ignition-off timer can raise an auto-logoff alert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using log4net;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol.Logistics.PreDefinedFunction;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Services.ShellApi;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    /// <summary>
    /// Holds at most one completed user: Login turns away a second one while _user is set, no step
    /// is pending and the handler reports LoggedIn.
    /// </summary>
    public class MccLoginProvider : ILoginProvider, IProvider, IDisposable, IVersion, IRunnable, IDriverInfoProvider
    {
        private static ILog _log = LogManager.GetLogger(typeof(MccLoginProvider));

        /// <summary>
        /// Resolved when the provider is constructed; used only by the auto-logoff timer to count
        /// jobs that are not completed.
        /// </summary>
        private readonly LogisticsViewModel _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();

        /// <summary>
        /// Which step the provider is waiting on; OnMccLoginStatusChanged resets it to None
        /// whenever it fires a result.
        /// </summary>
        public enum ProcessStatus
        {
            None,
            AwaitingMccResponse,
            PreTripQuestions,
            PostTripQuestions,
            MandatoryLogOut
        }

        private string _name;
        private IUser _user;
        /// <summary>
        /// User whose login (awaiting MCC or pre-trip answers) or post-trip logout has not
        /// finished; cleared once that step completes or fails.
        /// </summary>
        private IUser _userProcessing;
        private ProcessStatus _status;
        private IMccDataHandler _dataHandler;

        /// <summary>
        /// Keyed by UserName, so there is one entry per name for the current profile; every change
        /// is mirrored to the database with a fire-and-forget async call.
        /// </summary>
        private Dictionary<string, CachedLogin> _cachedLogins;
        /// <summary>
        /// A cached entry can replace an MCC round trip for this many days after its LoginTime; the
        /// config default is 7.
        /// </summary>
        private int _cachedTimeoutDays;
        /// <summary>
        /// Cache record for the login in progress; on a cache hit it is swapped for the stored
        /// record (Id &gt; 0), so SaveLogin updates that row instead of inserting a new one.
        /// </summary>
        private CachedLogin _loginProcessing;

        private bool _saveLoginStateBetweenReboots;
        private string _lastUserName;
        /// <summary>
        /// Passed to Timer.Change as the due time in milliseconds; 0 disables auto-logoff.
        /// </summary>
        private int _autoLogoffAfterIgnitionTime;
        private bool _autoLogoffOnlyWhenJobsCompleted;
        private Timer _autoLogoffTimer;
        private bool _ignitionOn;

        public MccLoginProvider()
        {
            // Created disabled; only OnIgnitionChanged arms it.
            _autoLogoffTimer = new Timer(AutoLogoutTimerFinished, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Login(string username, string password, int odometer)
        {
            try
            {
                // The request is refused only when a user is fully logged in; in every other state
                // MccLogin starts a new attempt.
                if (_user != null && _status == ProcessStatus.None && _dataHandler.Status == LoginStatus.LoggedIn)
                {
                    _log.DebugFormat("User {0} already logged in, can only have one user", _user.UserName);
                    // The refused request is reported as LoggedOut for the requesting name, and
                    // the current session is left as it is.
                    LoginResult result = new LoginResult("A User is already logged in, can only have one user at a time", CreateUser(username, password, null), LoginStatus.LoggedOut);
                    FireLoginStatusEvent(result);
                }
                else
                {
                    MccLogin(username, password, odometer);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown; the caller learns of the failure only through
                // OnLoginStatusChanged.
                _log.ErrorFormat("Login threw an exception: {0}", ex.Message);
                FireLoginStatusEvent(new LoginResult(ex.Message, CreateUser(username, password, null), LoginStatus.LoggedOut));
            }
        }

        public IUser IsLoggedIn(string username)
        {
            // Needs both a matching name and a handler status of LoggedIn, so a user still on
            // pre-trip questions counts as not logged in.
            if (_user != null && _user.UserName.Equals(username) && _dataHandler.Status == LoginStatus.LoggedIn)
            {
                return _user;
            }
            return null;
        }

        public IUser[] UsersLoggedIn()
        {
            if (_user != null)
            {
                return new IUser[] { _user };
            }
            return new IUser[0];
        }

        /// <summary>
        /// Returns null when no user is logged in or the user has no cache entry; Convert.ToInt32
        /// throws a FormatException if the user name or password is not numeric.
        /// </summary>
        public IDriverInfo GetDriverInfo()
        {
            if (_user == null) return null;
            CachedLogin user;
            if (!_cachedLogins.TryGetValue(_user.UserName, out user)) return null;
            return new DriverInfo(user.DriverId, Convert.ToInt32(user.UserName), Convert.ToInt32(user.Password), user.LoginTime.ToUniversalTime(), user.DriverName);
        }

        /// <summary>
        /// Only the current user can be logged out; any other name gets a LoggedOut event that
        /// carries an explanatory message.
        /// </summary>
        public void Logout(string username, int odometer)
        {
            if (IsLoggedIn(username) != null)
            {
                Logout(odometer);
            }
            else
            {
                LoginResult result = new LoginResult(string.Format("Can't Logout as {0} is not logged in", username),
                                                     CreateUser(username, null, null), LoginStatus.LoggedOut);
                FireLoginStatusEvent(result);
            }
        }

        public void LogoutAllUsers(int odometer)
        {
            // Also reaches a user who is only on pre-trip questions, where _userProcessing is set
            // but _user is still null.
            if (_user != null || (_userProcessing != null && _status == ProcessStatus.PreTripQuestions))
            {
                Logout(odometer);
            }
        }

        public event LoginStatusChanged OnLoginStatusChanged;

        /// <summary>
        /// True from the start of MccLogin until the pending user is completed or released,
        /// including the whole pre-trip and post-trip question stages.
        /// </summary>
        public bool IsLoginInProcess
        {
            get 
            {
                if  (_userProcessing != null) 
                {
                    return true;
                }
                return false;
            }
        }

        public bool SaveLoginStateBetweenReboots
        {
            get { return _saveLoginStateBetweenReboots; }
            set { _saveLoginStateBetweenReboots = value; }
        }


        public bool IsPretripInProgress
        {
            get
            {
                if (_status == ProcessStatus.PreTripQuestions)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// MandatoryLogOut makes the later LoggedOut callback report the logout to M16 as
        /// FailedPreTrip; the odometer falls back to 0 when there is no Status model.
        /// </summary>
        public void ForceLogout()
        {
            _status = ProcessStatus.MandatoryLogOut;
            var models = ServicesList.Instance["Models"] as ModelList;
            var odometer = 0;
            StatusModel statusModel = models.GetModel<StatusModel>("Status");
            if (statusModel != null)
            {
                odometer = statusModel.Odometer;
            }
            _dataHandler.Logout(odometer, false);
        }

        #region IProvider Members

        public string Name
        {
            get { return _name; }
        }

        public string Description
        {
            get { return "logs into the MCC"; }
        }

        /// <summary>
        /// _cachedLogins is created here, so Initialise has to run before Run or any login call.
        /// </summary>
        public void Initialise(string name, IConfigSection configSection)
        {
            _name = name;
            _saveLoginStateBetweenReboots = configSection["SaveLoginStateBetweenReboots", false];
            _autoLogoffAfterIgnitionTime = configSection["AutoLogoffAfterIgnitionTimeout", 0];
            _autoLogoffOnlyWhenJobsCompleted = configSection["AutoLogoffOnlyWhenJobsCompleted", true];
            _status = ProcessStatus.None;
            _cachedLogins = new Dictionary<string, CachedLogin>();
            _cachedTimeoutDays = configSection["LoginCacheTimeoutDays", 7];
        }

        public void Dispose()
        {
        }

        #endregion

        #region logic 
        /// <summary>
        /// Handles every status report from the data handler: a successful LoggedIn saves and
        /// completes the login, a successful LoggedOut ends the session or moves it to post-trip
        /// questions, a forced logout clears everything, and a failure is reported against the
        /// pending user, or against the current user when none is pending.
        /// </summary>
        private void OnMccLoginStatusChanged(bool success, string message)
        {
            try
            {
                LoginResult result = null;
                LoginStatus status = _dataHandler.Status;
                _log.InfoFormat("Login Status Changed, success:{0}, message:{1}, handlerStatus:{2}, ProviderStatus:{3}", success, message, status, _status);
                if (success)
                {

                    if (status == LoginStatus.LoggedIn)
                    {
                        // Runs for every successful LoggedIn report and resets LoginTime to now,
                        // which restarts the cache validity window.
                        SaveLogin(_dataHandler.LoginData, _dataHandler.AllowFreeDial);

                        // A cache hit leaves _status other than AwaitingMccResponse, so
                        // SuccessfulLogin, already run by MccLogin, is not repeated here.
                        if (_status == ProcessStatus.AwaitingMccResponse)
                        {
                            SuccessfulLogin();
                        }
                    }
                    else if (status == LoginStatus.LoggedOut)
                    {
                        if (_user != null)
                        {
                            IM16Service service = ServicesList.Instance["M16"] as IM16Service;
                            if (service != null)
                            {
                                // MandatoryLogOut is set by ForceLogout() or by a wrong pre-trip
                                // answer.
                                if (_status == ProcessStatus.MandatoryLogOut)
                                {
                                    service.MccUserLogin(false, Convert.ToInt32(_user.UserName), "", false, m16LoginLogoutType.FailedPreTrip);
                                }
                                else
                                {
                                    service.MccUserLogin(false, Convert.ToInt32(_user.UserName), "", false, m16LoginLogoutType.ManualLogout);
                                }
                            }
                            // Post-trip questions are offered only when this logout was requested
                            // through Logout (AwaitingMccResponse). The user moves to
                            // _userProcessing, and the early return keeps _status at
                            // PostTripQuestions instead of resetting it to None.
                            var ptiService = ServicesList.Instance["PostTrip"] as IPreTripService;
                            if (_status == ProcessStatus.AwaitingMccResponse && ptiService != null && ptiService.IsPreTripQuestions)
                            {
                                _log.DebugFormat("user {0} Mcclogout success, postTrip questions need to be answered", _user.UserName);
                                _status = ProcessStatus.PostTripQuestions;
                                _userProcessing = _user;
                                _user = null;
                                UpdateIsLoggedIn(_userProcessing.UserName, false);
                                FireLoginStatusEvent(new LoginResult(_userProcessing, LoginStatus.AwaitingPostTripAnswers));
                                return;
                            }

                            // Copies name and password into a fresh user without login data before
                            // _user is cleared, so the event still names the user.
                            IUser user = CreateUser(_user.UserName, _user.Password, null);
                            _user = null;
                            UpdateIsLoggedIn(user.UserName, false);
                            _log.DebugFormat("user {0} Mcclogout success", user.UserName);
                            result = new LoginResult(user, status);
                        }
                        else if (_userProcessing != null)
                        {
                            UpdateIsLoggedIn(_userProcessing.UserName, false);
                            result = new LoginResult(_userProcessing, status);
                            _userProcessing = null;
                        }
                    }
                    else if (status == LoginStatus.ForcedLoggedOut || status == LoginStatus.ForcedLoggedOutBase)
                    {
                        // M16 is told the user number, or -1 when no user was logged in.
                        IM16Service service = ServicesList.Instance["M16"] as IM16Service;
                        IUser user;
                        if (_user != null)
                        {
                            user = CreateUser(_user.UserName, _user.Password, null);
                            if (service != null)
                            {
                                service.MccUserLogin(false, Convert.ToInt32(_user.UserName), "", false, m16LoginLogoutType.ForcedLogout);
                            }
                        }
                        else
                        {
                            user = CreateUser("Unknown", "", null);
                            if (service != null)
                            {
                                service.MccUserLogin(false, -1, "", false, m16LoginLogoutType.ForcedLogout);
                            }
                        }

                        // If the cached login was rejected, its cache entry is deleted so the next
                        // attempt goes to the MCC; otherwise a logout is sent when a user is still
                        // set, flagged as base-initiated for ForcedLoggedOutBase.
                        if (message.Equals(BaseMccDataHandler.FAILED_CACHED_LOGIN))
                        {
                            RemoveCachedLogin(_loginProcessing);
                        }
                        else
                        {
                            ForceLogout(status == LoginStatus.ForcedLoggedOutBase);
                        }
                        // Overrides the AwaitingMccResponse that ForceLogout(bool) may have just
                        // set.
                        _status = ProcessStatus.None;
                        _user = null;
                        UpdateIsLoggedIn(user.UserName, false);
                        _log.DebugFormat("user {0} Forced logout", user.UserName);
                        result = new LoginResult(user, status);
                    }
                }
                else
                {
                    // Failure is reported against the pending user, who is then dropped; without
                    // one it is reported against the current user, who stays in _user.
                    IUser user;
                    if (_userProcessing != null)
                    {
                        user = CreateUser(_userProcessing.UserName, _userProcessing.Password, null);
                        _userProcessing = null;
                    }
                    else
                    {
                        user = CreateUser(_user.UserName, _user.Password, null);
                    }
                    _log.DebugFormat("user {0} Mcclogin error: {1}", user.UserName, status);
                    result = new LoginResult(message, user, status);
                }

                // The pre-trip and successful-login paths fire their own events and leave result
                // null.
                if (result != null)
                {
                    _status = ProcessStatus.None;
                    FireLoginStatusEvent(result);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, so listeners get no event for this report.
                _log.Error(string.Format("Error login status {0} changed success - {1}, message {2}", _dataHandler.Status, success, message), ex);
            }
        }

        private IUser CreateUser(string username, string password, LoginResponseData data)
        {
            return new MccUser(username, password, data);
        }

        /// <summary>
        /// A valid cache hit sends the cached login packet and completes the login right away
        /// without waiting for the MCC; a miss marks AwaitingMccResponse and leaves completion to
        /// OnMccLoginStatusChanged.
        /// </summary>
        private void MccLogin(string username, string password, int odometer)
        {
            try
            {
                _userProcessing = CreateUser(username, password, null);
                // Holds only the name and password until SaveLogin fills in the driver details
                // from the MCC response.
                _loginProcessing = new CachedLogin();
                _loginProcessing.UserName = username;
                _loginProcessing.Password = password;
                _log.DebugFormat("start user {0} Mcclogin", _userProcessing.UserName);
                if (CheckChacheForUser())
                {
                    // The LoginResponseData is rebuilt from the cached record, so driver details
                    // are available without a reply from the MCC.
                    _dataHandler.SendCachedLoginPacket(username, password, odometer,
                        new LoginResponseData(_cachedLogins[_loginProcessing.UserName]),
                        _cachedLogins[_loginProcessing.UserName].AllowFreeDial, true);
                    SuccessfulLogin();
                }
                else
                {
                    _status = ProcessStatus.AwaitingMccResponse;
                    _dataHandler.Login(username, password, odometer, true);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Login threw an exception:", ex);
                // The pending user is cleared only after the event, so listeners still receive it
                // in the result.
                FireLoginStatusEvent(new LoginResult(ex.Message, _userProcessing, LoginStatus.LoggedOut));
                _userProcessing = null;
            }
        }

        private void FireLoginStatusEvent(LoginResult result)
        {
            // Every status event cancels a pending auto-logoff countdown.
            _autoLogoffTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (OnLoginStatusChanged != null)
            {
                OnLoginStatusChanged(_name, result);
            }
        }

        /// <summary>
        /// Completes a login held for pre-trip answers by building the final user from the cache
        /// record and the handler's login data.
        /// </summary>
        private void OnPreTripQuestionsAnswered()
        {
            _userProcessing = null;
            _user = CreateUser(_loginProcessing.UserName, _loginProcessing.Password, _dataHandler.LoginData);
            UpdateIsLoggedIn(_user.UserName, true);
            _log.DebugFormat("PreTrip Questions answered, complete login for user {0}", _user.UserName);
            _status = ProcessStatus.None;
            FireLoginStatusEvent(new LoginResult(_user, LoginStatus.LoggedIn));
        }

        /// <summary>
        /// Requests a logout marked MandatoryLogOut. For a cached login the provider finishes at
        /// once: it fires LoggedOut itself and clears the handler's cached login. Otherwise the
        /// pending user is released later by the LoggedOut callback.
        /// </summary>
        private void OnPreTripQuestionAnsweredIncorrectly()
        {
            IUser user = CreateUser(_userProcessing.UserName, _userProcessing.Password, _dataHandler.LoginData);
            _log.DebugFormat("PreTrip Question answered incorrectly, force logout for user {0}", user.UserName);
            _status = ProcessStatus.MandatoryLogOut;
            var models = ServicesList.Instance["Models"] as ModelList;
            var odometer = 0;
            StatusModel statusModel = models.GetModel<StatusModel>("Status");
            if (statusModel != null)
            {
                odometer = statusModel.Odometer;
            }
            _dataHandler.Logout(odometer, false);
            if (_dataHandler.IsLoginCacheBeingProcessed)
            {
                _userProcessing = null;
                _status = ProcessStatus.None;
                FireLoginStatusEvent(new LoginResult(user, LoginStatus.LoggedOut));
                UpdateIsLoggedIn(user.UserName, false);
                _dataHandler.ClearCachedLogin();
            }
        }

        /// <summary>
        /// Any state other than Connected_On counts as off. Only an on-to-off change, with a user
        /// logged in and a positive timeout, arms the one-shot timer, and any on state cancels it.
        /// For example, a timeout of 300000 raises the alert 5 minutes after ignition off.
        /// </summary>
        private void OnIgnitionChanged(TriStateStatus ignition)
        {
            var oldIgnitionOn = _ignitionOn;
            if (ignition == TriStateStatus.Connected_On)
            {
                _ignitionOn = true;
            }
            else
            {
                _ignitionOn = false;
            }

            if (oldIgnitionOn && !_ignitionOn && _user != null && _autoLogoffAfterIgnitionTime > 0)
            {
                _autoLogoffTimer.Change(_autoLogoffAfterIgnitionTime, Timeout.Infinite);
            }
            else if (_ignitionOn)
            {
                _autoLogoffTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }
        #endregion


        /// <summary>
        /// Runs on a thread-pool thread. The timer is not re-armed, so when open jobs block the
        /// logoff no alert follows until the next ignition-off.
        /// </summary>
        private void AutoLogoutTimerFinished(object state)
        {
            _autoLogoffTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (_autoLogoffOnlyWhenJobsCompleted)
            {
                var jobModels = _logisticsViewModel.Logistics.JobsModel as JobsModel;
                if (jobModels != null && jobModels.NonCompletedJobsCount > 0)
                {
                    return;
                }
            }

            if (_user != null)
            {
                // The alert falls back to its Yes button after 10 seconds when no one responds.
                var alert = new Alert
                {
                    AlertType = Alert.AlertTypes.AutoLogoff,
                    MessageMain = "You are about to be logged out, Press Cancel to cancel logout",
                    Buttons =
                    {
                        new Alert.Button(Alert.ButtonTypes.Cancel),
                        new Alert.Button(Alert.ButtonTypes.Yes),
                    },
                    AlertData = null,
                    ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.BringToFront,
                    MessageScreenTimedout = true,
                    MessageScreenTimeoutSeconds = 10,
                    MessageScreenTimeoutDefaultButton = Alert.ButtonTypes.Yes,
                };
                var modelList = ServicesList.Instance["Models"] as ModelList;
                var alertModel = modelList.GetModel<AlertModel>("Alert");
                alertModel.AddAlert(alert, true);
            }
        }


        /// <summary>
        /// Finishes a logout held for post-trip answers; no event is fired here, because listeners
        /// were already sent AwaitingPostTripAnswers.
        /// </summary>
        private void OnPostTripQuestionsAnswered()
        {
            _user = null;
            UpdateIsLoggedIn(_userProcessing.UserName, false);
            _log.DebugFormat("PostTrip Questions answered, complete logout for user {0}", _userProcessing.UserName);
            _status = ProcessStatus.None;
            _userProcessing = null;
        }

        /// <summary>
        /// AwaitingMccResponse lets the LoggedOut callback offer post-trip questions.
        /// </summary>
        private void Logout(int odometer)
        {
            _status = ProcessStatus.AwaitingMccResponse;
            var models = ServicesList.Instance["Models"];
            _dataHandler.Logout(odometer, false);
        }

        /// <summary>
        /// Does nothing when no user is logged in; the odometer comes from the Status model, or 0
        /// without one.
        /// </summary>
        private void ForceLogout(bool fromBase = false)
        {
            if (_user != null)
            {
                _status = ProcessStatus.AwaitingMccResponse;
                var models = ServicesList.Instance["Models"] as ModelList;
                var odometer = 0;
                StatusModel statusModel = models.GetModel<StatusModel>("Status");
                if (statusModel != null)
                {
                    odometer = statusModel.Odometer;
                }
                _dataHandler.Logout(odometer, fromBase);
            }
        }

        /// <summary>
        /// Only ClearLoginCache is handled; success (a single byte of 1) is reported at once,
        /// without waiting for the async database delete.
        /// </summary>
        private void PredefinedFunctionStart(PredefinedFunction function, bool start, byte[] parameters)
        {
            if (function == PredefinedFunction.ClearLoginCache)
            {
                ClearCachedLogins();
                _dataHandler.SendPredefinedFunctionResult(function, true, new byte[] { 1 });
            }
        }
        /// <summary>
        /// Returns true when the login is held for pre-trip questions and false when it is
        /// complete. Pre-trip is needed when the service reports questions or the MCC response has
        /// NewPreTrip set. In that case _userProcessing stays set and the cache record is flagged
        /// AwaitingPreTrip, so a reboot resumes at this step.
        /// </summary>
        private bool SuccessfulLogin()
        {
            IM16Service m16Service = ServicesList.Instance["M16"] as IM16Service;
            if (m16Service != null)
            {
                m16Service.MccUserLogin(true, Convert.ToInt32(_userProcessing.UserName), _dataHandler.LoginData.DriverName, false, m16LoginLogoutType.Login);
            }

            _log.DebugFormat("SuccessfulLogin");

            var ptiService = ServicesList.Instance["PreTrip"] as IPreTripService;
            if (ptiService != null)
            {
                if (ptiService.IsPreTripQuestions || _dataHandler.LoginData.NewPreTrip)
                {
                    _log.DebugFormat("user {0} Mcclogin, pretrip questions need to be answered", _userProcessing.UserName);
                    _status = ProcessStatus.PreTripQuestions;
                    UpdateAwaitingPreTrip(_loginProcessing.UserName, true);
                    FireLoginStatusEvent(new LoginResult(_userProcessing, LoginStatus.AwaitingPreTripAnswers));
                    return true;
                }
            }
            _user = CreateUser(_userProcessing.UserName, _userProcessing.Password, _dataHandler.LoginData);
            _userProcessing = null;
            UpdateIsLoggedIn(_user.UserName, true);
            _log.DebugFormat("user {0} Mcclogin no pre trip required", _user.UserName);
            FireLoginStatusEvent(new LoginResult(_user, LoginStatus.LoggedIn));
            return false;
        }

        public string VersionNumber
        {
            // Major and minor of the assembly version, for example 3.12.
            get { return string.Format("{0}.{1}", MajorNumber, MinorNumber); }
        }

        public int MajorNumber
        {
            get { return GetType().Assembly.GetName().Version.Major; }
        }

        public int MinorNumber
        {
            get { return GetType().Assembly.GetName().Version.Minor; }
        }

        public DateTime Date
        {
            // The creation time of the assembly file on disk, not a build stamp.
            get { return new FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime; }
        }

        /// <summary>
        /// Blocks on the database query. It keeps only the newest row per user name and deletes the
        /// older rows. Among rows flagged IsLoggedIn it keeps the newest and clears the flag on the
        /// others. For example, A logged in at 08:00 and B at 09:00 clears A's flag and sets
        /// _lastUserName to B.
        /// </summary>
        private void LoadCachedLogins()
        {
            int profileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var task = Database.GetConnection().Table<CachedLogin>().Where(c => c.ProfileId == profileId).ToListAsync();
            CachedLogin loginToSave = null;

            task.Wait();
            _cachedLogins.Clear();
            foreach (CachedLogin login in task.Result)
            {
                if (!_cachedLogins.ContainsKey(login.UserName))
                {
                    _cachedLogins.Add(login.UserName, login);
                    if (login.IsLoggedIn)
                    {
                        if (loginToSave == null)
                        {
                            loginToSave = login;
                        }
                        else if (loginToSave.LoginTime > login.LoginTime)
                        {
                            UpdateIsLoggedIn(login.UserName, false);
                        }
                        else
                        {
                            UpdateIsLoggedIn(loginToSave.UserName, false);
                            loginToSave = login;
                        }
                    }
                }
                else if (_cachedLogins[login.UserName].LoginTime > login.LoginTime)
                {
                    Database.GetConnection().DeleteAsync(login);
                }
                else
                {
                    // A newer duplicate replaces the stored one in both the dictionary and the
                    // database, then gets the same logged-in ranking.
                    RemoveCachedLogin(_cachedLogins[login.UserName]);
                    _cachedLogins.Add(login.UserName, login);
                    if (login.IsLoggedIn)
                    {
                        if (loginToSave == null)
                        {
                            loginToSave = login;
                        }
                        else if (loginToSave.LoginTime > login.LoginTime)
                        {
                            UpdateIsLoggedIn(login.UserName, false);
                        }
                        else
                        {
                            UpdateIsLoggedIn(loginToSave.UserName, false);
                            loginToSave = login;
                        }
                    }
                }
            }
            // _lastUserName stays null when no cached row is flagged as logged in.
            if (loginToSave != null)
            {
                _lastUserName = loginToSave.UserName;
            }
        }

        /// <summary>
        /// The dictionary is cleared only after the delete finishes, on the continuation's thread.
        /// </summary>
        private void ClearCachedLogins()
        {
            int profileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var task = Database.GetConnection().ExecuteAsync("DELETE from CachedLogin where ProfileId = ?", profileId);

            task.ContinueWith(t =>
            {
                _cachedLogins.Clear();
            });
        }

        private void AddCachedLogin(CachedLogin login)
        {
            try
            {
                login.ProfileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
                login.Id = 0;
                // Any entry under the same name is dropped first, so Dictionary.Add does not throw
                // on a duplicate key.
                if (_cachedLogins.ContainsKey(login.UserName))
                {
                    RemoveCachedLogin(login);
                }
                _cachedLogins.Add(login.UserName, login);
                Database.GetConnection().InsertAsync(login);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        /// <summary>
        /// Skipped when no login is in progress or the response has no data. A record already
        /// stored (Id &gt; 0) is updated; a new one goes through AddCachedLogin.
        /// </summary>
        private void SaveLogin(LoginResponseData loginResponseData, bool allowFreeDial)
        {
            if (_loginProcessing != null && loginResponseData != null)
            {
                _loginProcessing.LoginTime = DateTime.Now;
                _loginProcessing.DriverId = loginResponseData.DriverId;
                _loginProcessing.DriverName = loginResponseData.DriverName;
                _loginProcessing.LoadType = loginResponseData.LoadType;
                _loginProcessing.AllowFreeDial = allowFreeDial;
                _loginProcessing.IsLoggedIn = true;
                if (_loginProcessing.UserName != null)
                {
                    if (_loginProcessing.Id > 0)
                    {
                        Database.GetConnection().UpdateAsync(_loginProcessing);
                    }
                    else
                    {
                        AddCachedLogin(_loginProcessing);
                    }
                }
            }
        }

        /// <summary>
        /// A hit needs the same password and a LoginTime plus _cachedTimeoutDays still in the
        /// future. For example, a login at 10:00 with 7 days stays valid until 10:00 seven days
        /// later.
        /// </summary>
        private bool CheckChacheForUser()
        {
            _log.DebugFormat("Checking cache for user {0}", _loginProcessing.UserName);
            if (_cachedLogins.ContainsKey(_loginProcessing.UserName))
            {
                var login = _cachedLogins[_loginProcessing.UserName];
                var dateTime = login.LoginTime.AddDays(_cachedTimeoutDays);
                _log.DebugFormat("cache contains user {0}, checking pwd and date {1}", login.UserName, dateTime.ToString());
                if (login.Password.Equals(_loginProcessing.Password) && dateTime.CompareTo(DateTime.Now) > 0)
                {
                    // Later steps work on the stored record, which carries the driver details and
                    // database Id.
                    _loginProcessing = login;
                    _log.DebugFormat("cache ok user {0}", _loginProcessing.UserName);
                    return true;
                }
                _log.DebugFormat("cache user {0} invalid", _loginProcessing.UserName);
                return false;
            }
            _log.DebugFormat("No cache for user {0}", _loginProcessing.UserName);
            return false;
        }

        private void RemoveCachedLogin(CachedLogin login)
        {
            if (_cachedLogins.ContainsKey(login.UserName))
            {
                _cachedLogins.Remove(login.UserName);
                Database.GetConnection().DeleteAsync(login);
            }
        }

        /// <summary>
        /// Also clears AwaitingPreTrip; does nothing for names that are not cached.
        /// </summary>
        private void UpdateIsLoggedIn(string userName, bool loggedIn)
        {
            if (_cachedLogins.ContainsKey(userName))
            {
                _cachedLogins[userName].IsLoggedIn = loggedIn;
                _cachedLogins[userName].AwaitingPreTrip = false;
                Database.GetConnection().UpdateAsync(_cachedLogins[userName]);
            }
        }

        private void UpdateAwaitingPreTrip(string userName, bool awaitingPreTrip)
        {
            if (_cachedLogins.ContainsKey(userName))
            {
                _cachedLogins[userName].AwaitingPreTrip = awaitingPreTrip;
                Database.GetConnection().UpdateAsync(_cachedLogins[userName]);
            }
        }

        /// <summary>
        /// Wiring comes first, so the cache load and the restored-session events happen with
        /// handlers attached. With restore enabled, the last user comes back either as pending
        /// pre-trip or as logged in, and a CachedLogin or CachedLoginAwaitingPreTrip event is
        /// fired. Without restore, the handler is primed with the last user's details and a reboot
        /// logout is sent with odometer 0.
        /// </summary>
        public void Run()
        {
            ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).OnProfileConfigChanged += ProfileUpdated;
            ProfileUpdated();
            var comms = ServicesList.Instance["Mcc"] as InterfaceCommsService;
            _dataHandler = comms.DataHandler;
            _dataHandler.OnPredefinedFunction += PredefinedFunctionStart;
            _dataHandler.OnMccLoginStatus += OnMccLoginStatusChanged;
            var ptiService = ServicesList.Instance["PreTrip"] as IPreTripService;
            if (ptiService != null)
            {
                ptiService.OnQuestionsAnswered += OnPreTripQuestionsAnswered;
                ptiService.OnQuestionAnsweredIncorrectly += OnPreTripQuestionAnsweredIncorrectly;
            }
            var postTripService = ServicesList.Instance["PostTrip"] as IPreTripService;
            if (postTripService != null)
            {
                postTripService.OnQuestionsAnswered += OnPostTripQuestionsAnswered;
            }

            LoadCachedLogins();
            _log.DebugFormat("Last User Name {0}", _lastUserName);

            if (_saveLoginStateBetweenReboots && _lastUserName != null && _cachedLogins.ContainsKey(_lastUserName))
            {
                _log.DebugFormat("Found last logged in user in cache, start it");
                var login = _cachedLogins[_lastUserName];
                if (login.AwaitingPreTrip)
                {
                    _loginProcessing = login;
                    _status = ProcessStatus.PreTripQuestions;
                    _userProcessing = CreateUser(_lastUserName, login.Password, new LoginResponseData(login));;
                }
                else
                {
                    _user = CreateUser(_lastUserName, login.Password, new LoginResponseData(login));
                }
            }

            // _user can be set here only by the restore above.
            if (_user != null)
            {
                CachedLogin login = _cachedLogins[_user.UserName];
                _dataHandler.ReUseLoginProperties(new LoginResponseData(login), login.AllowFreeDial, _user.UserName);
                _log.DebugFormat("Fire login result cached user logged in");
                FireLoginStatusEvent(new LoginResult(_user, LoginStatus.CachedLogin));
            }
            else if (_userProcessing != null)
            {
                _dataHandler.ReUseLoginProperties(new LoginResponseData(_loginProcessing), _loginProcessing.AllowFreeDial, _userProcessing.UserName);
                _log.DebugFormat("Fire login result cached user Awaiting pretrip");
                FireLoginStatusEvent(new LoginResult(_userProcessing, LoginStatus.CachedLoginAwaitingPreTrip));
            }
            else if (_lastUserName != null && _cachedLogins.ContainsKey(_lastUserName))
            {
                _log.DebugFormat("Send Logout for cached user");
                CachedLogin cachedLogin = _cachedLogins[_lastUserName];
                _dataHandler.ReUseLoginProperties(new LoginResponseData(cachedLogin), cachedLogin.AllowFreeDial, _lastUserName);
                _dataHandler.LogoutOnReboot(0);
                UpdateIsLoggedIn(_lastUserName, false);
            }


            // Ignition tracking starts last, after any restored user is set.
            var models = ServicesList.Instance["Models"] as ModelList;
            var statusModel = models.GetModel<StatusModel>("Status");
            if (statusModel != null)
            {
                statusModel.OnIgnitionChanged += OnIgnitionChanged;
            }
        }

        private void ProfileUpdated()
        {
            var profileService = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]);
            // A profile override wins; without one, the current value (from config or an earlier
            // override) is kept.
            _autoLogoffAfterIgnitionTime = profileService.GetOverrideInt("AutoLogoffAfterIgnitionTimeout", _autoLogoffAfterIgnitionTime);
        }
    }
}
