/*
 * Runs the driver login and logout flow as a step machine that the UI advances from Disclaimer
 * through DriverID, PIN and Odometer to Login, or from LogoutOdometer to Logout. The blocking
 * calls send a request to the LoginService, then poll every 500 ms until LoginStatusUpdated clears
 * LoginInProgress. Logout confirmation is a chain of single questions asked through the shared
 * QuestionsViewModel, with LoginQuestionType holding the next one to ask. GPS fixes, ignition
 * state and profile settings feed a login-when-moving check that two one-shot timers turn into a
 * repeating alert. InitialiseModel rebinds all service handlers whenever LogisticsViewModel
 * reports Running or NotStarted.
 */
using System;
using System.ComponentModel;
using System.Threading;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class LoginViewModel : ViewModelBase
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(LoginViewModel));
        /// <summary>
        /// Shared view models resolved once in the constructor; the logout flow reads and ends
        /// their break and usage state.
        /// </summary>
        private readonly FatigueBreakViewModel _fatigueBreakViewModel;
        private readonly VehicleUsageViewModel _vehicleUsageViewModel;
        private readonly QuestionsViewModel _questionsViewModel;
        private readonly LogisticsViewModel _logisticsViewModel;
        /// <summary>
        /// These four references are replaced by InitialiseModel each time the logistics state
        /// changes, so they can be null before logistics starts.
        /// </summary>
        private LoginService _loginService;
        private IStatusModel _statusModel;
        private CurrentProfileService _profileService;
        private IGpsService _gpsService;
        private string _username;
        private string _password;
        private LoginStep _loginStep;
        /// <summary>
        /// Entered reading in the vehicle's distance unit; it is converted to kilometres only when
        /// sent to the service.
        /// </summary>
        private int _odometer;
        /// <summary>
        /// Login-when-moving settings, refreshed by ProfileUpdated from the profile overrides.
        /// </summary>
        private bool _loginWhenMoving;
        private int _loginWhenMovingSpeed;
        private int _loginWhenMovingDuration;
        private string _loginWhenMovingSpeech;
        /// <summary>
        /// True while the 30 second repeat window after an alert runs; it blocks a new countdown.
        /// </summary>
        private bool _loginWhenMovingTimerRunning;
        private bool _ignitionOn;
        /// <summary>
        /// True while _wimTimer is armed for the moving countdown.
        /// </summary>
        private bool _countingWIM;
        private Timer _wimTimer;
        private Timer _repeatTimer;

        /// <summary>
        /// Service bindings are made here only if logistics is already Running; otherwise they wait
        /// for the next CurrentLogisticsState change. Both timers start disarmed, with an infinite
        /// due time and period.
        /// </summary>
        public LoginViewModel()
        {
            _fatigueBreakViewModel = ServiceContainer.Resolve<FatigueBreakViewModel>();
            _vehicleUsageViewModel = ServiceContainer.Resolve<VehicleUsageViewModel>();
            _questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();
            _questionsViewModel.PropertyChanged += QuestionsViewModel_PropertyChanged;
            _loginStep = LoginStep.Disclaimer;
            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                InitialiseModel(_logisticsViewModel.Logistics.LoginService);
            }
            _wimTimer = new Timer(WimTimeOut, null, Timeout.Infinite, Timeout.Infinite);
            _repeatTimer = new Timer(RepeatTimeOut, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Relays QuestionsViewModel events to this view model's listeners as logout outcomes.
        /// </summary>
        private void QuestionsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("NonWizardQuestionFinished") && _questionsViewModel.CurrentQuestionAnswered != null && _questionsViewModel.CurrentQuestionAnswered.Question != null)
            {
                // LogoutCancelled is raised when there is no answer, for ConfirmLogout unless NDW
                // is declared on logout and the answer is "Y", for ConfirmNDW unless the answer is
                // "Y", and always for NDWDuration. These are the cases in which
                // SingleQuestionAnswered sets no follow-up question. The question must be a
                // ListItem for the cast.
                if (_questionsViewModel.CurrentQuestionAnswered.Answer == null || (_questionsViewModel.CurrentQuestionAnswered.Answer != null && ((((ListItem)_questionsViewModel.CurrentQuestionAnswered.Question).ItemId == (int)LogoutQuestions.ConfirmLogout && (!DeclareNDWOnLogout || (DeclareNDWOnLogout && _questionsViewModel.CurrentQuestionAnswered.Answer.QuestionAnswer != "Y"))) || (((ListItem)_questionsViewModel.CurrentQuestionAnswered.Question).ItemId == (int)LogoutQuestions.ConfirmNDW && _questionsViewModel.CurrentQuestionAnswered.Answer.QuestionAnswer != "Y") || ((ListItem)_questionsViewModel.CurrentQuestionAnswered.Question).ItemId == (int)LogoutQuestions.NDWDuration)))
                {
                    OnPropertyChanged("LogoutCancelled");
                    return;
                }
            }
            if (e.PropertyName == "QuestionChanged")
            {
                OnPropertyChanged("LogoutQuestionChanged");
            }
        }

        /// <summary>
        /// Each credential setter re-runs Validate before notifying, so error state follows every
        /// edit.
        /// </summary>
        public string Username
        {
            get { return _username; }
            set
            {
                _username = value;
                Validate();
                OnPropertyChanged("Username");
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                Validate();
                OnPropertyChanged("Password");
            }
        }

        /// <summary>
        /// Its setter also runs Validate, although Validate checks only the username and password.
        /// </summary>
        public int Odometer
        {
            get { return _odometer; }
            set
            {
                _odometer = value;
                Validate();
                OnPropertyChanged("Odometer");
            }
        }

        public LoginStep LoginStep
        {
            get { return _loginStep; }
        }

        public string LoginErrorMessage { get; set; }

        /// <summary>
        /// Set before each request and cleared only in LoginStatusUpdated; ValidateLogin,
        /// PerformLogout and ForceLogout wait on it.
        /// </summary>
        public bool LoginInProgress { get; set; }

        public bool LoginSuccessful { get; set; }

        public bool ShowPreTrip { get; set; }

        /// <summary>
        /// True only when logistics is Running, the comms state is Satellite and the satellite
        /// status is Connected_On.
        /// </summary>
        public bool SatelliteComms
        {
            get
            {
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running && _logisticsViewModel.Logistics.Mcc.CurrentCommsState == CommsState.Satellite && _logisticsViewModel.Logistics.Mcc.SatelliteStatus == TriStateStatus.Connected_On)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Without a loaded profile the title falls back to "DISCLAIMER" and the text to an empty
        /// string.
        /// </summary>
        public string DisclaimerTitle
        {
            get
            {
                if (_logisticsViewModel.Logistics != null && _logisticsViewModel.Logistics.CurrentProfile != null)
                {
                    return _logisticsViewModel.Logistics.CurrentProfile.GetOverrideString("DisclaimerTitle", "DISCLAIMER");
                }
                return "DISCLAIMER";
            }
        }

        public string DisclaimerText
        {
            get
            {
                if (_logisticsViewModel.Logistics != null && _logisticsViewModel.Logistics.CurrentProfile != null)
                {
                    return _logisticsViewModel.Logistics.CurrentProfile.GetOverrideString("DisclaimerText", string.Empty);
                }
                return string.Empty;
            }
        }

        public bool ShowPostTrip { get; set; }

        /// <summary>
        /// The answer depends on the profile defaults ShowPin (true) and PromptOdometer (false).
        /// With no profile, DriverID is not final because a PIN follows, and PIN is final. With
        /// ShowPin false and PromptOdometer false, DriverID is final.
        /// </summary>
        public bool IsFinalStep
        {
            get
            {
                var finalStep = false;
                switch (_loginStep)
                {
                    case LoginStep.DriverID:
                        if (_profileService != null && !_profileService.GetOverrideBool("ShowPin", true) && !_profileService.GetOverrideBool("PromptOdometer", false))
                        {
                            finalStep = true;
                        }
                        break;
                    case LoginStep.PIN:
                        if (_profileService == null || !_profileService.GetOverrideBool("PromptOdometer", false))
                        {
                            finalStep = true;
                        }
                        break;
                    case LoginStep.Odometer:
                    case LoginStep.LogoutOdometer:
                        finalStep = true;
                        break;
                }
                return finalStep;
            }
        }


        public bool ConfirmLogout { get; set; }

        public LogoutQuestions LoginQuestionType { get; set; }

        /// <summary>
        /// False whenever logistics or its profile is not loaded.
        /// </summary>
        public bool DeclareNDWOnLogout
        {
            get
            {
                return _logisticsViewModel.Logistics != null && _logisticsViewModel.Logistics.CurrentProfile != null && _logisticsViewModel.Logistics.CurrentProfile.GetOverrideBool("DeclareNDWOnLogout", false);
            }
        }

        /// <summary>
        /// Only empty or null username and password are flagged.
        /// </summary>
        protected override void Validate()
        {
            ValidateProperty(() => string.IsNullOrEmpty(_username), Catalog.GetString("UsernameValidation", "Error message for username"));
            ValidateProperty(() => string.IsNullOrEmpty(_password), Catalog.GetString("PasswordValidation", "Error message for password"));
            base.Validate();
        }

        /// <summary>
        /// Running rebinds to the current services and NotStarted, along with the enum names
        /// aliased to it, detaches the login service. Initialising, Started and Starting leave the
        /// bindings as they are.
        /// </summary>
        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
                {
                    InitialiseModel(_logisticsViewModel.Logistics.LoginService);
                }
                else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.NotStarted)
                {
                    InitialiseModel(null);
                }
            }
        }

        /// <summary>
        /// Every old handler is removed first, so a repeated Running notification never attaches a
        /// handler twice.
        /// </summary>
        private void InitialiseModel(LoginService loginService)
        {
            if (_loginService != null)
            {
                _loginService.OnLoginStatusChanged -= LoginStatusUpdated;
            }
            if (_profileService != null)
            {
                _profileService.OnProfileConfigChanged -= ProfileUpdated;
            }
            if (_statusModel != null)
            {
                _statusModel.OnIgnitionChanged -= IgnitionChanged;
            }
            if (_gpsService != null)
            {
                _gpsService.LocationChanged -= GpsService_LocationChanged;
            }
            _loginService = loginService;
            if (_loginService != null)
            {
                _loginService.OnLoginStatusChanged += LoginStatusUpdated;
            }
            // The status and profile references are cleared, so they stay null when Logistics is
            // null.
            _statusModel = null;
            _profileService = null;
            if (_logisticsViewModel.Logistics != null)
            {
                _profileService = _logisticsViewModel.Logistics.CurrentProfile;
                if (_profileService != null)
                {
                    _profileService.OnProfileConfigChanged += ProfileUpdated;
                    // Calling the handlers once with current values primes the moving settings and
                    // ignition flag without waiting for the next change event.
                    ProfileUpdated();
                }
                _statusModel = _logisticsViewModel.Logistics.StatusModel;
                // The ignition flag counts as off until a status model reports Connected_On.
                _ignitionOn = false;
                if (_statusModel != null)
                {
                    _statusModel.OnIgnitionChanged += IgnitionChanged;
                    IgnitionChanged(_statusModel.Ignition);
                }
                _gpsService = _logisticsViewModel.Logistics.Gps;
                if (_gpsService != null)
                {
                    _gpsService.LocationChanged += GpsService_LocationChanged;
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread until the login service reports back, then throws if the
        /// reported status change failed.
        /// </summary>
        public void ValidateLogin()
        {
            _log.DebugFormat("ValidateLogin {0}", Username);
            // Waits in 500 ms steps for the logistics service to exist, because _loginService
            // comes from it.
            while (_logisticsViewModel.Logistics == null)
            {
                System.Threading.Thread.Sleep(500);
            }
            LoginInProgress = true;
            // This default stays only if no failure message arrives; a failed status replaces it
            // with result.FailedMessage.
            LoginErrorMessage = "Failed Login";
            ShowPreTrip = false;
            LoginSuccessful = false;
            _log.DebugFormat("Calling LogisticsService.LoginService.Login");
            var odometer = _odometer;
            if (_statusModel != null && _statusModel.DistanceSetting == DistanceSpeed.Miles)
            {
                // The service expects kilometres. A miles reading is converted and rounded to the
                // nearest whole number, for example 100 mi becomes 161 km. The backing field keeps
                // the entered value, so calling the method again converts it only once.
                odometer = (int)(_odometer * 1.609344 + 0.5);
            }
            // The same provider name is queried by the moving check when it counts logged-in
            // users.
            _loginService.Login("MccLoginProvider", Username, Password, odometer);
            // LoginStatusUpdated clears this flag on both success and failure, which ends the
            // wait.
            while (LoginInProgress)
            {
                _log.DebugFormat("_loginInProgress true");
                System.Threading.Thread.Sleep(500);
            }
            _log.DebugFormat("_loginInProgress false");
            if (!LoginSuccessful)
            {
                _log.DebugFormat("Login failed validation");
                throw new Exception("Login failed validation");
            }
            _log.InfoFormat("Login validated");
        }

        /// <summary>
        /// Moves from Disclaimer to DriverID and empties the credentials through the setters, so
        /// validation runs again.
        /// </summary>
        public void AcceptDisclaimer()
        {
            MoveToNextLoginStep();
            Username = string.Empty;
            Password = string.Empty;
        }

        /// <summary>
        /// Service callback that ends the blocking waits; the UI learns the outcome from the raised
        /// property names.
        /// </summary>
        private void LoginStatusUpdated(string userName, LoginResult result)
        {
            _log.DebugFormat("LoginStatusUpdated {0}", result.Status);
            if (result.IsStatusChangeSuccessful)
            {
                // Login statuses reset the steps to Disclaimer and raise LoginComplete, with
                // ShowPreTrip set for the pre-trip variants. AwaitingPostTripAnswers only sets
                // ShowPostTrip. LoggedOut raises LogoutComplete before resetting.
                switch (result.Status)
                {
                    case LoginStatus.AwaitingPreTripAnswers:
                        ResetLoginStep();
                        ShowPreTrip = true;
                        OnPropertyChanged("LoginComplete");
                        break;
                    case LoginStatus.LoggedIn:
                    case LoginStatus.CachedLogin:
                        ResetLoginStep();
                        OnPropertyChanged("LoginComplete");
                        break;
                    case LoginStatus.CachedLoginAwaitingPreTrip:
                        ResetLoginStep();
                        ShowPreTrip = true;
                        OnPropertyChanged("LoginComplete");
                        break;
                    case LoginStatus.AwaitingPostTripAnswers:
                        ResetLoginStep();
                        ShowPostTrip = true;
                        break;
                    case LoginStatus.ForcedLoggedOut:
                        OnPropertyChanged("ForcedLoggedOut");
                        break;
                    case LoginStatus.ForcedLoggedOutBase:
                        OnPropertyChanged("ForcedLoggedOutBase");
                        break;
                    case LoginStatus.LoggedOut:
                        OnPropertyChanged("LogoutComplete");
                        ResetLoginStep();
                        break;
                }
                // Set for every successful status change, logout and forced-logout statuses
                // included.
                LoginSuccessful = true;
            }
            else
            {
                LoginErrorMessage = result.FailedMessage;
            }
            LoginInProgress = false;
        }

        /// <summary>
        /// Pre-fills the odometer from the vehicle and picks LogoutOdometer only when the profile
        /// asks for a reading.
        /// </summary>
        public void StartLogout()
        {
            Odometer = _statusModel != null ? _statusModel.Odometer : 0;
            if (_profileService != null && _profileService.GetOverrideBool("PromptOdometer", false))
            {
                _loginStep = LoginStep.LogoutOdometer;
            }
            else
            {
                _loginStep = LoginStep.Logout;
            }
        }

        /// <summary>
        /// Blocks like ValidateLogin, but no error is thrown on failure.
        /// </summary>
        public void PerformLogout()
        {
            while (_logisticsViewModel.Logistics == null)
            {
                System.Threading.Thread.Sleep(500);
            }
            LoginInProgress = true;
            ShowPostTrip = false;
            if (_statusModel != null && _statusModel.DistanceSetting == DistanceSpeed.Miles)
            {
                // Unlike in ValidateLogin, the backing field itself is overwritten here, so
                // Odometer holds kilometres after the call.
                _odometer = (int)(_odometer * 1.609344 + 0.5);
            }
            _loginService.LogoutAllUsersAllProviders(_odometer);
            while (LoginInProgress)
            {
                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Blocks until LoginStatusUpdated clears LoginInProgress.
        /// </summary>
        public void ForceLogout()
        {
            while (_logisticsViewModel.Logistics == null)
            {
                System.Threading.Thread.Sleep(500);
            }
            LoginInProgress = true;
            ShowPostTrip = false;
            _loginService.ForceLogout();
            while (LoginInProgress)
            {
                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Advances one step according to the profile, pre-filling the odometer from the vehicle.
        /// The Login and Logout steps stay unchanged, but LoginStep is still raised.
        /// </summary>
        public void MoveToNextLoginStep()
        {
            switch (_loginStep)
            {
                case LoginStep.Disclaimer:
                    _loginStep = LoginStep.DriverID;
                    break;
                case LoginStep.DriverID:
                    if (_profileService == null || _profileService.GetOverrideBool("ShowPin", true))
                    {
                        _loginStep = LoginStep.PIN;
                    }
                    else
                    {
                        // With the PIN step hidden, the password is the last four characters of
                        // the driver ID; "D123456" gives "3456", and an ID shorter than four
                        // characters is used whole. The field is written directly, so no Password
                        // notification or validation happens.
                        _password = Username.Substring(Math.Max(0, Username.Length - 4));
                        Odometer = _statusModel != null ? _statusModel.Odometer : 0;
                        if (_profileService != null && _profileService.GetOverrideBool("PromptOdometer", false))
                        {
                            _loginStep = LoginStep.Odometer;
                        }
                        else
                        {
                            _loginStep = LoginStep.Login;
                        }
                    }
                    break;
                case LoginStep.PIN:
                    Odometer = _statusModel != null ? _statusModel.Odometer : 0;
                    if (_profileService != null && _profileService.GetOverrideBool("PromptOdometer", false))
                    {
                        _loginStep = LoginStep.Odometer;
                    }
                    else
                    {
                        _loginStep = LoginStep.Login;
                    }
                    break;
                case LoginStep.Odometer:
                    _loginStep = LoginStep.Login;
                    break;
                case LoginStep.LogoutOdometer:
                    _loginStep = LoginStep.Logout;
                    break;
            }
            OnPropertyChanged("LoginStep");
        }

        /// <summary>
        /// Returns to the start of the flow and clears the credentials; it runs after every
        /// successful login or logout status.
        /// </summary>
        public void ResetLoginStep()
        {
            _loginStep = LoginStep.Disclaimer;
            OnPropertyChanged("LoginStep");
            Username = string.Empty;
            Password = string.Empty;
        }

        /// <summary>
        /// Returns to DriverID rather than Disclaimer, so a cancelled attempt skips the disclaimer.
        /// </summary>
        public void UserCancelledLogin()
        {
            _loginStep = LoginStep.DriverID;
            OnPropertyChanged("LoginStep");
            Username = string.Empty;
            Password = string.Empty;
        }

        /// <summary>
        /// Defaults apply when the profile has no override: feature off, no speech, 40 km/h and 30
        /// seconds.
        /// </summary>
        private void ProfileUpdated()
        {
            _loginWhenMoving = _profileService.GetOverrideBool("LoginWhenMoving", false);
            _loginWhenMovingSpeech = _profileService.GetOverrideString("LoginWhenMovingSpeech", string.Empty);
            _loginWhenMovingSpeed = _profileService.GetOverrideInt("LoginWhenMovingSpeed", 40);
            _loginWhenMovingDuration = _profileService.GetOverrideInt("LoginWhenMovingDuration", 30);
        }

        /// <summary>
        /// Shows the question named by LoginQuestionType; with None nothing is shown.
        /// </summary>
        public void AskSingleQuestion()
        {
            var previousResult = LoginQuestionType;
            // Cleared before asking, so each question is asked only once unless
            // SingleQuestionAnswered sets a follow-up.
            LoginQuestionType = LogoutQuestions.None;
            QuestionItem questionItem = null;
            string title = null;
            string message;
            OnAdditionalValidationRequired onAdditionalValidationRequired = null;
            QuestionList questionList = null;
            switch (previousResult)
            {
                case LogoutQuestions.ConfirmLogout:
                    if (_fatigueBreakViewModel.IsOnBreak)
                    {
                        message = "Do you want to stop break and log off?";
                    }
                    else if (_vehicleUsageViewModel.UsageStarted)
                    {
                        message = "Do you want to stop vehicle usage and log off?";
                    }
                    else
                    {
                        message = "Do you want to log off?";
                    }
                    // The question id is the enum value, so SingleQuestionAnswered can cast
                    // Answer.QuestionId straight back.
                    questionItem = new QuestionItem((int)previousResult, message, QuestionTypes.Confirm); 
                    title = "Logout";
                    break;
                case LogoutQuestions.ConfirmNDW:
                    message = "Do you wish to declare Non Driving Work?";
                    questionItem = new QuestionItem((int)previousResult, message, QuestionTypes.Confirm);
                    title = "Declare Non Driving Work";
                    break;
                case LogoutQuestions.NDWDuration:
                    message = "How much Non Driving Work will you do?";
                    questionItem = new QuestionItem((int)previousResult, message, QuestionTypes.TimeSpan);
                    title = "Declare Non Driving Work";
                    break;               
            }
            if (questionItem != null)
            {
                var question = new QuestionTag(questionItem, null, 1) { QuestionTitle = title, AdditionalValidationRequired = onAdditionalValidationRequired, StandaloneQuestionList = questionList };
                _questionsViewModel.AnswerSingleQuestion(question, SingleQuestionAnswered, null, null);
                // Applied after AnswerSingleQuestion so the duration prompt opens with a default
                // of "1" in hours-and-minutes form.
                if (previousResult == LogoutQuestions.NDWDuration)
                {
                    _questionsViewModel.CurrentQuestionAnswered.Question.DefaultValue = "1";
                    _questionsViewModel.ShowHHMM = true;
                }
            }
        }

        /// <summary>
        /// Moves the logout chain on. Setting LoginQuestionType only records the next question,
        /// which is shown when AskSingleQuestion runs again.
        /// </summary>
        private void SingleQuestionAnswered(Answer answer)
        {
            var previousResult = (LogoutQuestions) answer.QuestionId;
            switch (previousResult)
            {
                case LogoutQuestions.ConfirmLogout:
                    // Only an exact, case-sensitive "Y" counts as yes.
                    if (answer.QuestionAnswer.Equals("Y"))
                    {
                        if (DeclareNDWOnLogout)
                        {
                            LoginQuestionType = LogoutQuestions.ConfirmNDW;
                        }
                        else
                        {
                            LogoutConfirmAnswered();
                        }
                        break;
                    }
                    // A refusal reports false without ending the break or vehicle usage.
                    if (OnLogoutConfirmAnswered != null)
                    {
                        OnLogoutConfirmAnswered.Invoke(false);
                    }
                    break;
                case LogoutQuestions.ConfirmNDW:
                    if (answer.QuestionAnswer.Equals("Y"))
                    {
                        LoginQuestionType = LogoutQuestions.NDWDuration;
                        break;
                    }
                    LogoutConfirmAnswered();
                    break;
                case LogoutQuestions.NDWDuration:
                    int answerMinutes = 0;
                    // The answer is read as whole minutes; an unparsable answer or zero records no
                    // work but still finishes the logout.
                    int.TryParse(answer.QuestionAnswer, out answerMinutes);
                    if (answerMinutes > 0)
                    {
                        // For an answer of 90, the non-driving period runs from one second before
                        // now to 90 minutes after that.
                        var breakStart = DateTime.UtcNow.AddSeconds(-1);
                        var breakEnd = breakStart.AddMinutes(answerMinutes);
                        _fatigueBreakViewModel.FatigueModel.UpdateRetroBreakTimeOnInterface(breakStart, breakEnd, BreakType.CurrentClockAdjustmentNonDriving);
                    }
                    LogoutConfirmAnswered();
                    break;
            }          
        }

        /// <summary>
        /// Ends any break and vehicle usage, as the confirmation message warned, before reporting
        /// true.
        /// </summary>
        private void LogoutConfirmAnswered()
        {
            if (_fatigueBreakViewModel.IsOnBreak)
            {
                _fatigueBreakViewModel.EndBreak();
            }

            if (_vehicleUsageViewModel.UsageStarted)
            {
                _vehicleUsageViewModel.EndUsage(true);
            }

            if (OnLogoutConfirmAnswered != null)
            {
                OnLogoutConfirmAnswered.Invoke(true);
            }
        }

        /// <summary>
        /// Raised with true when logout is confirmed and false when the ConfirmLogout question is
        /// refused.
        /// </summary>
        public event Action<bool> OnLogoutConfirmAnswered;

        /// <summary>
        /// Values double as question ids in QuestionItem and Answer.
        /// </summary>
        public enum LogoutQuestions
        {
            None,
            ConfirmLogout,
            ConfirmNDW,
            NDWDuration           
        }

        /// <summary>
        /// Any status other than Connected_On counts as ignition off.
        /// </summary>
        private void IgnitionChanged(TriStateStatus ignition)
        {
            if (ignition == TriStateStatus.Connected_On)
            {
                _ignitionOn = true;
            }
            else
            {
                _ignitionOn = false;
            }
        }

        /// <summary>
        /// Each GPS fix either arms or disarms the countdown, so the alert needs the conditions to
        /// hold at every fix for the whole duration.
        /// </summary>
        private void GpsService_LocationChanged(GpsLocation location)
        {
            if (_loginWhenMoving)
            {
                // With the defaults, the ignition must be on, speed at least 40 km/h, no repeat
                // window running, no user logged in on the provider and no login in progress.
                if (_ignitionOn && location.SpeedAsKmh >= _loginWhenMovingSpeed && !_loginWhenMovingTimerRunning && _loginService.UsersLoggedIn("MccLoginProvider").Length == 0 && !_loginService.IsLoginInProcess("MccLoginProvider"))
                {
                    if (!_countingWIM)
                    {
                        _countingWIM = true;
                        // Armed once as a one-shot timer; 30 seconds gives 30000 ms, and later
                        // qualifying fixes leave it running.
                        _wimTimer.Change(_loginWhenMovingDuration * 1000, Timeout.Infinite);
                    }
                }
                else if (_countingWIM)
                {
                    _countingWIM = false;
                    // Any non-qualifying fix stops the countdown, so it starts from zero the next
                    // time.
                    _wimTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread. The next fix fails the check because the repeat window is now
        /// running, which clears _countingWIM.
        /// </summary>
        private void WimTimeOut(object state)
        {
            _wimTimer.Change(Timeout.Infinite, Timeout.Infinite);
            StartLoginWhenMovingAlert();
        }

        /// <summary>
        /// Ends the repeat window so the next qualifying fix can start a fresh countdown.
        /// </summary>
        private void RepeatTimeOut(object state)
        {
            _repeatTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _loginWhenMovingTimerRunning = false;
        }

        private void StartLoginWhenMovingAlert()
        {
            if (_loginWhenMoving)
            {
                _loginWhenMovingTimerRunning = true;
                // The repeat window is a fixed 30 seconds, independent of the profile duration.
                _repeatTimer.Change(30000, Timeout.Infinite);
                var alertModel = _logisticsViewModel.Logistics.AlertModel;
                if (alertModel != null)
                {
                    var alert = new Alert
                    {
                        AlertType = Alert.AlertTypes.LoginWhenMoving,
                        AlertData = null,
                        ActionFlags = Alert.AlertActionFlags.PlaySpeech | Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.ShowAppScreen,
                        Speech = _loginWhenMovingSpeech
                    };
                    alertModel.AddAlert(alert, true);
                }
            }
        }
    }

}
