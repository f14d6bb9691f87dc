/*
 * Base activity shared by the app's top-level screens: it sets the theme and action bar, places
 * the status bar and buttons fragments, loads app settings once, starts and binds the logistics
 * service, and reacts to view-model events for login, alerts, buttons, ignition and app updates.
 * Subscriptions follow the lifecycle: login and update listeners are added in OnStart and removed
 * in OnStop, while alert, button, back-stack, status-bar and apps listeners are added in OnResume
 * and removed in OnPause. Screens move by pushing named content fragments onto the back stack, and
 * the top entry's name, such as "Summary", drives the back icon, back-stack popping and alert
 * cancelling. Dialog helpers pack their arguments into a Bundle, show the dialog only while the
 * activity is alive, and return it so callers can attach handlers. The update flow runs
 * CheckForUpdate, StartDownload and StartInstall in turn as the update view model raises property
 * changes, and all of its steps share one notification id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Preferences;
using Android.Provider;
using Android.Runtime;
using Android.Support.Percent;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Java.IO;
using log4net;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Dialogs;
using MelbeMex.Transport.Mobile.Logistics.Enums;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Fragments;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Views;
using Notification = Android.App.Notification;

namespace MelbeMex.Transport.Mobile.Logistics.Activities
{
    /// <summary>    
    /// Base class for screen activities.
    /// <para>
    /// Has a logistics service connection and event handling common for every top level screen
    /// </para>
    /// </summary>
    public class BaseActivity : Activity
    {
        /// <summary>
        /// Create Log
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(BaseActivity));

        private readonly List<Keycode> _blockedKeys = new List<Keycode> { Keycode.VolumeDown, Keycode.VolumeUp, Keycode.Home };
        /// <summary>
        /// Created in OnCreate, then used by BindService in OnStart and by UnbindService in OnStop.
        /// </summary>
        private ServiceConnection _serviceConnection;

        /// <summary>
        /// Only Confirm uses this view model, through its DisplayingConfirmDialog flag.
        /// </summary>
        private readonly DialogViewModel _dialogViewModel = ServiceContainer.Resolve<DialogViewModel>();
        /// <summary>
        /// Built per activity in OnCreate from the pixel size at that moment; the text-size and
        /// spacer helpers below read it, so they need OnCreate to have run first.
        /// </summary>
        private MainViewModel _mainViewModel;
        protected readonly SummaryViewModel _summaryViewModel = ServiceContainer.Resolve<SummaryViewModel>();
        protected readonly LoginViewModel _loginViewModel = ServiceContainer.Resolve<LoginViewModel>();
        protected readonly LogisticsViewModel _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
        protected readonly FatigueBreakViewModel _fatigueBreakViewModel = ServiceContainer.Resolve<FatigueBreakViewModel>();
        protected readonly VehicleUsageViewModel _vehicleUsageViewModel = ServiceContainer.Resolve<VehicleUsageViewModel>();
        protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
        protected readonly AlertViewModel _alertViewModel = ServiceContainer.Resolve<AlertViewModel>();
        /// <summary>
        /// Its ButtonsVisible property drives UpdateButtonFragmentVisibility, which resizes the
        /// content frame.
        /// </summary>
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        /// <summary>
        /// Supplies the map URI and package for StartNavigation, asks the unknown-sources question,
        /// and raises OnQuestionAnswered when it is answered.
        /// </summary>
        private readonly AppsViewModel _appsViewModel = ServiceContainer.Resolve<AppsViewModel>();
        protected StatusBarViewModel _statusBarViewModel = ServiceContainer.Resolve<StatusBarViewModel>();

        private readonly AppSettingsViewModel _appSettingsViewModel = ServiceContainer.Resolve<AppSettingsViewModel>();

        /// <summary>
        /// Both IsPortrait and IsLandscape are false on a square display, because each uses a
        /// strict comparison.
        /// </summary>
        public bool IsPortrait => Resources.DisplayMetrics.WidthPixels < Resources.DisplayMetrics.HeightPixels;
        public bool IsLandscape => Resources.DisplayMetrics.WidthPixels > Resources.DisplayMetrics.HeightPixels;
        /// <summary>
        /// DeviceWidth is the shorter side and DeviceHeight the longer one in either orientation: a
        /// 1920x1080 landscape display gives DeviceWidth 1080 and DeviceHeight 1920, and the same
        /// display held in portrait gives the same pair.
        /// </summary>
        public int DeviceWidth => IsPortrait ? Resources.DisplayMetrics.WidthPixels : Resources.DisplayMetrics.HeightPixels;
        public int DeviceHeight => IsLandscape ? Resources.DisplayMetrics.WidthPixels : Resources.DisplayMetrics.HeightPixels;
        /// <summary>
        /// A diagonal above 6.0 inches counts as a tablet; if GetScreenSizeInInch fails it returns
        /// 0, so the device is then treated as a phone.
        /// </summary>
        public bool IsTablet => GetScreenSizeInInch() > 6.0;
        public MainViewModel ViewModelMain => _mainViewModel;

        public Color HighlightColor => Color.ParseColor(@"#4c7bc1");

        /// <summary>
        /// Whatever the logistics view model holds at the time of the call; OnWindowFocusChanged
        /// checks it for null before use.
        /// </summary>
        public ILogisticsService LogisticsService => _logisticsViewModel.Logistics;

        public string CurrentFragmentName //get the name of the current screen
        {
            get
            {
                try
                {
                    // The top entry is at index count minus one. Any exception here, such as from
                    // index -1 on an empty stack, returns an empty string, which AdjustActionBar
                    // treats like the Summary screen on the main activity.
                    return FragmentManager.GetBackStackEntryAt(FragmentManager.BackStackEntryCount - 1).Name;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Set in OnCreate to the layTop layout inside the custom action bar view, so it is null
        /// before then.
        /// </summary>
        protected View _actionBarView;
        public View ActionBarView => _actionBarView;
        public AppSettings Settings => _appSettingsViewModel.Settings;

        protected IMenuItem _statusIcon;

        #region Activity lifecycle methods
        #region Override

        /// <summary>
        /// Here be some initialisation
        /// 
        /// </summary>
        /// <param name="savedInstanceState"></param>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            CheckAndChangeTheme(); //set appropriate theme, has to be before calling base as inflation will occur
            // Records the theme this instance was created with; OnResume compares it with
            // IsLightTheme and recreates the activity when they differ.
            _lightTheme = IsLightTheme;
            
            base.OnCreate(savedInstanceState);
            // Fills the shared settings on first use, so Settings is ready before any screen
            // applies text sizes from it.
            InitialiseSettings();

            ActionBar.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.actionbar));
            ActionBar.SetDisplayShowCustomEnabled(true);
            ActionBar.SetCustomView(Resource.Layout.ActionBarLayout);
            // Called here before any content fragment is pushed, so CurrentFragmentName is empty
            // and the main activity starts with the back icon hidden.
            AdjustActionBar();

            _actionBarView = ActionBar.CustomView.FindViewById<LinearLayout>(Resource.Id.layTop);

            //add all main views used in all screens, e.g. status bar and buttons

            FragmentManager.BeginTransaction()
                .Replace(Resource.Id.frmStatusBar, new StatusBarFragment())
                .Commit();

            // Like the status bar transaction above, the buttons fragment is placed without
            // AddToBackStack, so neither appears as a back-stack entry and CurrentFragmentName
            // reflects only content fragments.
            FragmentManager.BeginTransaction()
                .Replace(Resource.Id.frmButtons, new ButtonsFragment())
                .Commit();

            _serviceConnection = new ServiceConnection();
            // MainViewModel receives the raw pixel width and height, not DeviceWidth and
            // DeviceHeight, so the values passed depend on the orientation at creation.
            _mainViewModel = new MainViewModel(Resources.DisplayMetrics.WidthPixels, Resources.DisplayMetrics.HeightPixels);

            // On E70 hardware the window also asks to dismiss the keyguard; every device gets the
            // fullscreen flag.
            if (ServiceContainer.Hardware == HardwareType.AndroidE70)
            {
                Window.AddFlags(WindowManagerFlags.DismissKeyguard | WindowManagerFlags.Fullscreen);
            }
            else
            {                
                Window.AddFlags(WindowManagerFlags.Fullscreen);
            }

            // LowProfile dims the system bars instead of removing them.
            Window.DecorView.SystemUiVisibility = (StatusBarVisibility) SystemUiFlags.LowProfile;
        }

        protected override void OnStart()
        {
            base.OnStart();

            // This binds to our service, starting it if needed.
            _log.DebugFormat("{0} OnStart, bind service", GetType().Name);
            // The intent targets the service type chosen by ServiceContainer.
            var intent = new Intent(this, ServiceContainer.ServiceType);

            // StartService is called only while the startup state is NotStarted; BindService with
            // AutoCreate then runs on every OnStart and creates the service if it is not running.
            if (_logisticsViewModel.StartupServiceState == LogisticsViewModel.LogisticsStates.NotStarted)
            {
                StartService(intent);
            }

            BindService(intent, _serviceConnection, Bind.AutoCreate);

            // Added here and removed in OnStop, so forced logouts are handled while the activity
            // is started, even when another window has focus.
            _loginViewModel.PropertyChanged += LoginViewModelPropertyChanged;

            //check for any app updates if required

            try
            {
                // If resolving the update view model or the install-setting check throws, the
                // field is set to null and OnStop skips unsubscribing.
                _checkForUpdateViewModel = ServiceContainer.Resolve<CheckForUpdatesViewModel>();
                _checkForUpdateViewModel.PropertyChanged += CheckForUpdatesViewModelOnPropertyChanged;

                // Runs on every start, so while installs from unknown sources are off, each start
                // pushes the question fragment again.
                CheckNonPlayAppAllowed();
            }
            catch
            {
                _checkForUpdateViewModel = null;
            }
        }

        private CheckForUpdatesViewModel _checkForUpdateViewModel;
        private bool _lightTheme;
      
        /// <summary>
        /// Remove the listeners added in OnStart and unbind from the service
        /// </summary>
        protected override void OnStop()
        {
            // Matches the catch in OnStart, which leaves the field null when update setup failed.
            if (_checkForUpdateViewModel != null)
            {
                _checkForUpdateViewModel.PropertyChanged -= CheckForUpdatesViewModelOnPropertyChanged;
            }

            _loginViewModel.PropertyChanged -= LoginViewModelPropertyChanged;

            base.OnStop();
            _log.DebugFormat("{0} OnStop, unbind profile service", GetType().Name);

            // Mirrors the BindService in OnStart; OnCreate creates the connection before the first
            // OnStart.
            if (_serviceConnection != null) UnbindService(_serviceConnection);

        }
        protected override void OnPause()
        {
            // Handlers removed here are added back in OnResume; removing a handler that OnResume
            // never added, because it returned early, leaves the event unchanged.
            base.OnPause();

            _alertViewModel.OnDisplayAlertMessage -= Alert_OnDisplayAlertMessage;
            _alertViewModel.OnAlertAction -= AlertModel_OnAlertAction;
            _buttonsViewModel.PropertyChanged -= ButtonsViewModel_PropertyChanged;

            FragmentManager.BackStackChanged -= FragmentManager_BackStackChanged;

            _statusBarViewModel.PropertyChanged -= StatusBarViewModel_PropertyChanged;
            _appsViewModel.OnQuestionAnswered -= AppsViewModel_OnQuestionAnswered;
        }
        protected override void OnResume()
        {
            base.OnResume();

            // The first alert waiting to be displayed, or null when none is pending.
            Alert alert = _alertViewModel.FirstDisplayAlert;

            //only main activity has popups, others have to exit
            if (!(this is MainActivity) && !(this is LoginActivity) && alert != null)
            {
                // Finishes without subscribing to anything below, leaving the pending alert for
                // the main or login activity to show.
                Finish();
                return;
            }

            //if theme changes between activities, re-create current one
            if (_lightTheme != IsLightTheme)
            {
                _log.DebugFormat("{0}, recreate as theme changes", GetType().Name);
                // Finish followed by StartActivity(Intent) relaunches this screen with its
                // original intent, so OnCreate applies the current theme.
                Finish();
                StartActivity(Intent);
                return;
            }

            SetStatusIcon();
            
            _alertViewModel.OnDisplayAlertMessage += Alert_OnDisplayAlertMessage;
            _alertViewModel.OnAlertAction += AlertModel_OnAlertAction;

            _buttonsViewModel.PropertyChanged += ButtonsViewModel_PropertyChanged;
            FragmentManager.BackStackChanged += FragmentManager_BackStackChanged;

            // Applied at once because an ignition change may have happened while the status bar
            // listener was removed.
            KeepScreenOn();

            _statusBarViewModel.PropertyChanged += StatusBarViewModel_PropertyChanged;
            _appsViewModel.OnQuestionAnswered += AppsViewModel_OnQuestionAnswered;

            // ButtonsVisible may also have changed while paused, so the content frame is resized
            // now.
            UpdateButtonFragmentVisibility();
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            // Request code 3 is the one StartInstall passes to StartActivityForResult; a cancelled
            // install is reported to the update view model.
            if (requestCode == 3 && resultCode == Result.Canceled)
            {
                _checkForUpdateViewModel.UserCancelledInstall();
            }

            base.OnActivityResult(requestCode, resultCode, data);
        }

        #endregion

        /// <summary>
        /// Back stack has changed, adjust the action bar
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FragmentManager_BackStackChanged(object sender, EventArgs e)
        {
            // Fires after each push or pop, so the back icon follows the new top entry.
            AdjustActionBar();
        }

        /// <summary>
        /// Display proper back button icon
        /// </summary>
        protected virtual void AdjustActionBar()
        {
            // The logo and home button are hidden in two cases: on the main activity when the
            // stack is empty or its top is Summary, and in any activity at InspectionSummary while
            // an asset inspection is required. In every other case the prev icon is shown and home
            // is enabled.
            if ((this is MainActivity) && (string.IsNullOrEmpty(CurrentFragmentName) || CurrentFragmentName == "Summary") || (CurrentFragmentName == "InspectionSummary" && ServiceContainer.Resolve<InspectionViewModel>().AssetInspectionRequired)) //hide back when on main screen or at inspection summary when inspection mandatory
            {
                ActionBar.SetLogo(Resource.Drawable.nothing);
                ActionBar.SetHomeButtonEnabled(false);
            }
            else
            {
                ActionBar.SetLogo(Resource.Drawable.prev);
                ActionBar.SetHomeButtonEnabled(true);
            }
        }

        public override void OnWindowFocusChanged(bool hasFocus)
        {
            base.OnWindowFocusChanged(hasFocus);

            // All conditions must hold: E70 hardware, focus lost, charging, a logistics service
            // with a current profile, ignition on and kiosk mode. Only then is the
            // CLOSE_SYSTEM_DIALOGS broadcast sent, which asks the system to close open system
            // dialogs such as the notification shade.
            if (ServiceContainer.Hardware == HardwareType.AndroidE70 && !hasFocus && _statusBarViewModel.Charging && _logisticsViewModel.Logistics != null && _logisticsViewModel.Logistics.CurrentProfile != null && _statusBarViewModel.Ignition == TriStateStatus.Connected_On && IsKioskMode())
            {
                Intent closeDialog = new Intent("android.intent.action.CLOSE_SYSTEM_DIALOGS");
                SendBroadcast(closeDialog);
            }
        }

        /// <summary>
        /// Is the current main screen the summary? If so user might not want to logout!
        /// </summary>
        /// <returns>bool</returns>
        protected virtual bool IsCurrentFragmentSummary()
        {
            // The base returns false, so ShowLogin and RestartMainActivity always go ahead unless
            // a subclass overrides this.
            return false;
        }

        protected void SetStatusIcon()
        {
            if (_statusIcon == null)
            {
                return; //menu not yet created
            }
        }

        /// <summary>
        /// Show login screen. If forceLogout is false then the login screen will also check to see
        /// if any user is already logged in
        /// </summary>
        /// <param name="forceLogout"></param>
        protected void ShowLogin(bool forceLogout, bool fromBase = false)
        {
            // Forcing skips the Summary check; without it, the login flow starts only when the
            // current screen is not the summary.
            if (forceLogout || !IsCurrentFragmentSummary())
            {
                // launch a new main activity and pass state as a flag to ensure we do not logout
                // if we are already logged out
                Intent intent = new Intent(this, typeof(MainActivity));

                // ClearTop brings an existing MainActivity forward and closes the activities above
                // it; the two extras pass the forceLogout and fromBase flags to it.
                intent.SetFlags(ActivityFlags.ClearTop);
                intent.PutExtra("ForceLogout", forceLogout);
                intent.PutExtra("FromBase", fromBase);

                StartActivity(intent);

                // This activity also finishes, so it does not stay on the stack.
                Finish();
            }
        }

        protected bool IsKioskMode()
        {
            return _appSettingsViewModel.IsKioskMode;
        }

        /// <summary>
        /// Sets the main layout for this activity
        /// <para>
        /// The main layout contains the global views 'Status bar' and 'Drop down Menu'
        /// </para>
        /// </summary>
        /// <param name="layout"></param>
        protected void SetMainContentLayout(int layout)
        {
            // The shared MainLayout is set first; content_frame is looked up inside it and the
            // screen's own layout is inflated into that frame, attached at once because Inflate is
            // given a root.
            SetContentView(Resource.Layout.MainLayout);

            FrameLayout content = FindViewById<FrameLayout>(Resource.Id.content_frame);

            LayoutInflater.From(this).Inflate(layout, content);
        }

        /// <summary>
        /// Is any user logged in
        /// </summary>
        /// <returns></returns>
        public bool AnyUserLoggedIn()
        {
            return _summaryViewModel.IsUserLoggedIn;
        }

        /// <summary>
        /// Login to logistics service
        /// </summary>
        public void Login()
        {
            Intent intent;

            // A pre-trip still in progress comes first: the trip is started with true and
            // TripActivity opens with PreTrip true instead of the login screen.
            if (_summaryViewModel.IsPretripInProgress)
            {
                ServiceContainer.Resolve<TripViewModel>().StartTrip(true);

                intent = new Intent(this, typeof(TripActivity));

                intent.PutExtra("PreTrip", true);
                intent.SetFlags(ActivityFlags.ClearTop);

                StartActivity(intent);
                return;
            }

            // A logout question left unanswered (backed out of, or ended by a forced logout) is
            // not asked at a login.
            _loginViewModel.ConfirmLogout = false;
            intent = new Intent(this, typeof(LoginActivity));

            intent.SetFlags(ActivityFlags.ClearTop);

            StartActivity(intent);
        }

        /// <summary>
        /// Logout of logistics service and return to main screen
        /// </summary>
        /// <param name="showConfirm"></param>
        public virtual void Logout(bool showConfirm = true, bool skipOdo = false)
        {
            // With confirmation nothing is ended here: if the jobs view model allows a logout,
            // LoginActivity opens with ConfirmLogout set; if it does not, the call does nothing.
            if (showConfirm)
            {
                if (_jobsViewModel.CanDriverLogout())
                {
                    _loginViewModel.ConfirmLogout = true;
                    StartActivity(typeof(LoginActivity));
                }
            }
            else
            {
                //very important that each of these is stopped
                if (_fatigueBreakViewModel.IsOnBreak)
                {
                    _fatigueBreakViewModel.EndBreak();
                }
                // EndUsage is passed true; the break and the vehicle usage are both stopped before
                // PerformLogout, so neither stays running into the logout.
                if (_vehicleUsageViewModel.UsageStarted)
                {
                    _vehicleUsageViewModel.EndUsage(true);
                }

                PerformLogout(skipOdo);
            }
        }
        public void PerformLogout(bool skipOdo = false)
        {
            // With skipOdo, StartLogout is skipped, so LoginStep keeps its earlier value for the
            // check below.
            if (!skipOdo)
            {
                _loginViewModel.StartLogout();
            }
            // When the logout step asks for an odometer reading, LoginActivity takes over with
            // ClearTop and this method returns before the logout call below.
            if (_loginViewModel.LoginStep == LoginStep.LogoutOdometer)
            {
                Intent intent = new Intent(this, typeof(LoginActivity));

                intent.SetFlags(ActivityFlags.ClearTop);
                StartActivity(intent);
                return;
            }

            {
                // Progress is called without a task handler, so its auto-dismiss continuation is
                // not attached here; the task is set afterwards on the returned dialog. The
                // callback given to SetOnTaskRunning reads TaskResultFinal and either completes
                // the logout through LogoutComplete or shows that it failed.
                WaitDialog dlg = Progress("Logging Out", "Please wait...");
                dlg.SetOnTask(
                    (a, b, c) =>
                    {
                        _loginViewModel.PerformLogout();
                    });

                dlg.SetOnTaskRunning(20000,
                    (a, b, c) =>
                    {
                        if (dlg.TaskResultFinal)
                        {
                            LogoutComplete();
                        }
                        else
                        {
                            Message("Error", "Could not log out");
                        }
                    });
            }
        }

        /// <summary>
        /// Display a list dialog for a question with a single chose answer
        /// </summary>
        /// <param name="title"></param>
        /// <param name="items"></param>
        /// <param name="selectedItem"></param>
        /// <param name="rightButtonText"></param>
        /// <returns></returns>
        public ListDialog ListSingleSelect(string title, string[] items, int selectedItem = -1, string rightButtonText = null)
        {
            // ListDialog reads its arguments from this Bundle by key; optional keys are added only
            // when a value is given.
            Bundle arguments = new Bundle();

            arguments.PutString("title", title);
            arguments.PutStringArray("items", items);
            arguments.PutString("questionType", QuestionsType.SingleSelect.ToString());

            // -1, the default, means no preselection, and the key is then left out.
            if (selectedItem > -1)
            {
                arguments.PutInt("selectedItem", selectedItem);
            }

            if (rightButtonText != null)
            {
                arguments.PutString("rightText", rightButtonText);
            }

            ListDialog dlg = new ListDialog {Arguments = arguments};

            // Not shown once the activity is finishing or destroyed, but still returned, so
            // callers can attach handlers without a null check.
            if (!IsFinishing && !IsDestroyed)
            {
                dlg.Show(FragmentManager, "ListDialog");
            }

            return dlg;
        }

        /// <summary>
        /// Display a list dialog for a question with multiple choice answers
        /// </summary>
        /// <param name="title"></param>
        /// <param name="items"></param>
        /// <param name="selectedItems"></param>
        /// <returns></returns>
        public ListDialog ListMultipleSelect(string title, string[] items, bool[] selectedItems = null)
        {
            Bundle arguments = new Bundle();

            arguments.PutString("title", title);
            arguments.PutStringArray("items", items);
            arguments.PutString("questionType", QuestionsType.MultipleSelect.ToString());

            // Without selectedItems the key is absent and ListDialog gets no initial selection
            // from it.
            if (selectedItems != null)
            {
                arguments.PutBooleanArray("selectedItems", selectedItems);
            }

            ListDialog dlg = new ListDialog { Arguments = arguments };

            if (!IsFinishing && !IsDestroyed)
            {
                dlg.Show(FragmentManager, "ListDialog");
            }

            return dlg;
        }

        /// <summary>
        /// Display an input dialog
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="hint"></param>
        /// <param name="rightButtonText"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public InputDialog Input(string title, string message, string hint, string rightButtonText = null, string defaultValue = null, InputTypes? inputType = null)
        {
            Bundle arguments = new Bundle();

            arguments.PutString("title", title);
            arguments.PutString("message", message);
            arguments.PutString("hint", hint);
            if (inputType.HasValue)
            {
                // The nullable enum is stored as its int value under the key type.
                arguments.PutInt("type", (int)inputType);
            }

            if (rightButtonText != null)
            {
                arguments.PutString("rightText", rightButtonText);
            }

            if (defaultValue != null)
            {
                arguments.PutString("default", defaultValue);
            }

            InputDialog dlg = new InputDialog { Arguments = arguments };

            if (!IsFinishing && !IsDestroyed)
            {
                dlg.Show(FragmentManager, "InputDialog");
            }

            return dlg;
        }

        /// <summary>
        /// Display a message dialog
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="buttonClick"></param>
        /// <returns></returns>
        public MessageDialog Message(string title, string message, DialogButtonClick buttonClick = null)
        {
            Bundle arguments = new Bundle();

            arguments.PutString("title", title);
            arguments.PutString("message", message);

            MessageDialog dlg = new MessageDialog { Arguments = arguments };

            if (buttonClick != null)
            {
                // The click handler is attached before Show, so it is in place when the dialog
                // appears.
                dlg.SetButtonClick(buttonClick);
            }

            if (!IsFinishing && !IsDestroyed)
            {
                dlg.Show(FragmentManager, "MessageDialog");
            }

            return dlg;
        }

        /// <summary>
        /// Display a progress dialog  
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="taskEventHandler"></param>
        /// <param name="cancelEventHandler"></param>
        /// <returns></returns>
        public WaitDialog Progress(string title, string message, DialogButtonClick taskEventHandler = null, DialogButtonClick cancelEventHandler = null)
        {
            Bundle arguments = new Bundle();

            arguments.PutString("title", title);
            arguments.PutString("message", message);

            // Progress dialogs start as not cancelable; the overload below can change that.
            WaitDialog dialog = new WaitDialog { Arguments = arguments, Cancelable = false };

            if (taskEventHandler != null)
            {
                dialog.SetOnTask(taskEventHandler);

                //make sure the dialog is also dismissed when the task finishes - prevents issues of view active when app closed, then opened
                dialog.DialogTask.ContinueWith(a =>
                    {
                        // ContinueWith without options runs whether the task completes or faults,
                        // so the dialog is dismissed whenever the task ends.
                        dialog.Dismiss();
                    });
            }

            if (cancelEventHandler != null)
            {
                dialog.SetOnCancel(cancelEventHandler);
            }

            if (!IsFinishing && !IsDestroyed)
            {
                dialog.Show(FragmentManager, "WaitDialog");
            }

            return dialog;
        }

        /// <summary>
        /// Display a progress dialog with an option to be cancellable
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="cancelable"></param>
        /// <param name="taskEventHandler"></param>
        /// <returns></returns>
        public WaitDialog Progress(string title, string message, bool cancelable, DialogButtonClick taskEventHandler)
        {
            // The handler goes through the main overload, so the auto-dismiss continuation
            // applies, and Cancelable is then overwritten with the given value.
            WaitDialog dlg = Progress(title, message, taskEventHandler);
            dlg.Cancelable = cancelable;

            return dlg;
        }

        public ConfirmDialog Confirm(string title, string message, DialogButtonClick rightButtonClick = null)
        {
            // While a confirm dialog is flagged as displaying, a new ConfirmDialog is returned
            // unshown and without arguments, so a second confirmation is dropped instead of
            // stacked. This method only sets the flag and does not clear it.
            if (_dialogViewModel.DisplayingConfirmDialog) return new ConfirmDialog();

            _dialogViewModel.DisplayingConfirmDialog = true;

            Bundle arguments = new Bundle();

            arguments.PutString("title", title);
            arguments.PutString("message", message);

            ConfirmDialog dlg = new ConfirmDialog { Cancelable = false, Arguments = arguments };

            if (rightButtonClick != null)
            {
                dlg.SetRightButtonClick(rightButtonClick);
            }

            if (!IsFinishing && !IsDestroyed)
            {
                dlg.Show(FragmentManager, "ConfirmDialog");
            }

            return dlg;
        }

        /// <summary>
        /// Display a date and time picker dialog for user selection
        /// </summary>
        /// <param name="title"></param>
        /// <param name="initialValue"></param>
        /// <param name="minValue"></param>
        /// <param name="maxValue"></param>
        /// <returns></returns>
        public DateTimeDialog SelectDateTime(string title, DateTime initialValue, DateTime? minValue = null, DateTime? maxValue = null)
        {
            Bundle arguments = new Bundle();

            arguments.PutString("title", title);
            // ToBinary packs the DateTime, its Kind included, into a long that fits a Bundle; min
            // and max are stored the same way, and only when given.
            arguments.PutLong("value", initialValue.ToBinary());
            if (minValue != null)
            {
                arguments.PutLong("min", minValue.Value.ToBinary());
            }
            if (maxValue != null)
            {
                arguments.PutLong("max", maxValue.Value.ToBinary());
            }

            DateTimeDialog dlg = new DateTimeDialog { Arguments = arguments };

            dlg.Show(FragmentManager, "DateTimeDialog");

            return dlg;
        }

        /// <summary>
        /// Fixed at false, so CheckAndChangeTheme selects LogisticsTheme_Main.
        /// </summary>
        public bool IsLightTheme => false;

        /// <summary>
        /// Goto the firsts screen, show login if needed
        /// </summary>
        public void RestartMainActivity()
        {
            // Same navigation as ShowLogin without the extras, also skipped when the current
            // screen is the summary.
            if (IsCurrentFragmentSummary() == false)
            {
                Intent intent = new Intent(this, typeof(MainActivity));
                intent.SetFlags(ActivityFlags.ClearTop);
                StartActivity(intent);
                Finish();
            }
        }

        /// <summary>
        /// Change the right frame control fragment
        /// </summary>
        /// <param name="newFragment"></param>
        /// <param name="backFragmentName"></param>
        public void ReplaceContentFragment(Fragment newFragment, string backFragmentName)
        {
            // Posted to the UI thread so background callbacks can switch screens. backFragmentName
            // becomes the back-stack entry name that CurrentFragmentName, AdjustActionBar and
            // PopBackStack compare against.
            RunOnUiThread(
                () =>
                {
                    FragmentManager.BeginTransaction()
                        .Replace(Resource.Id.content_frame, newFragment)
                        .AddToBackStack(backFragmentName)
                        .Commit();
                });
        }

        /// <summary>
        /// Apply size and font to all found text views in view
        /// </summary>
        /// <param name="view"></param>
        public void SetTypefaceToSettings(View view)
        {
            // A null view is ignored; the size comes from the saved CurrentTextSize setting.
            if (view == null) return;

            SetTypeface(view, "fonts/effra_regular.ttf", Settings.CurrentTextSize);
        }

        /// <summary>
        /// Apply size and font to all found text views in view
        /// </summary>
        /// <param name="view"></param>
        /// <param name="fontPath"></param>
        /// <param name="textSize"></param>
        public void SetTypeface(View view, string fontPath, float textSize)
        {
            // Recurses through every ViewGroup; each TextView, including subclasses such as
            // buttons and checkboxes, gets the font and a size in raw pixels. Other leaf views are
            // left unchanged.
            if (view is ViewGroup)
            {
                ViewGroup viewGroup = view as ViewGroup;

                for (int i = 0; i < viewGroup.ChildCount; i++)
                {
                    SetTypeface(viewGroup.GetChildAt(i), fontPath, textSize);
                }
            }
            else if (view is TextView)
            {
                (view as TextView).SetTypeface(AndroidExtensions.GetTypeFace(Assets, fontPath), TypefaceStyle.Normal);
                (view as TextView).SetTextSize(ComplexUnitType.Px, textSize);
            }
        }

        public void SetGeneralTypeface(View generalView)
        {
            // This helper and the similar ones below differ only in the font file and in which
            // MainViewModel size they pass.
            SetTypeface(generalView, "fonts/effra_regular.ttf", _mainViewModel.TextSizeNormal);
        }

        public void SetDialogTypeface(View dialogView)
        {
            SetTypeface(dialogView, "fonts/effra_regular.ttf", _mainViewModel.TextSizeMedium);
        }

        public void SetTitleTypeface(View titleView)
        {
            SetTypeface(titleView, "fonts/effra_regular.ttf", _mainViewModel.TextSizeNormal);
        }

        public void SetButtonTypeface(View buttonView, bool smallerText = false)
        {
            // Buttons use the normal size unless smallerText asks for the medium one.
            float size = _mainViewModel.TextSizeNormal;

            if (smallerText)
            {
                size = _mainViewModel.TextSizeMedium;
            }

            SetTypeface(buttonView, "fonts/effra_regular.ttf", size);
        }

        public void SetNumericKeysTypeface(View view)
        {
            SetTypeface(view, "fonts/effra_heavy.ttf", _mainViewModel.TextSizeNumericKeys);
        }

        public void AddListSpace(ViewGroup view)
        {
            // A blank Space of full width and the spacer height from MainViewModel separates list
            // rows; AddQuestion adds one after each row.
            view.AddView(new Space(this), LinearLayout.LayoutParams.MatchParent, _mainViewModel.ListSpacerHeight);
        }

        public void Flash(View view)
        {
            // Runs as a background task so the 100 ms sleep does not block the UI thread; both
            // colour changes are posted back to it. The view ends transparent, whatever background
            // it had before.
            Task.Factory.StartNew(() =>
            {
                RunOnUiThread(() => { view.SetBackgroundColor(Color.LightGray); });

                System.Threading.Thread.Sleep(100);

                RunOnUiThread(() => { view.SetBackgroundColor(Color.Transparent); });
            });
        }

        public void ShowKeyboard(View view)
        {
            // A null view is ignored, and the keyboard is requested with the implicit flag.
            if (view != null)
            {
                ((InputMethodManager)GetSystemService(InputMethodService)).ShowSoftInput(view, ShowFlags.Implicit);
            }
        }

        public void HideKeyboard(View view)
        {
            if (view != null)
            {
                ((InputMethodManager)GetSystemService(InputMethodService)).HideSoftInputFromWindow(view.WindowToken, 0);
            }
        }

        #region Back Stack

        /// <summary>
        /// Move back one screen unless the 'Summary' screen is shown
        /// </summary>
        public void PopBackStack()
        {
            // Summary acts as the floor of the stack, so back is not simulated there.
            if (CurrentFragmentName != "Summary")
            {
                OnBackPressed();
            }
        }

        /// <summary>
        /// Move back one screen and keep moving back until fragmentName screen reached or 'Summary' screen is found
        /// </summary>
        /// <param name="fragmentName"></param>
        public void PopBackStack(string fragmentName)
        {
            // The loop relies on each OnBackPressed call shrinking the stack or changing its top
            // name, and the count check ends it on an empty stack. Example: with Summary, Jobs and
            // JobDetail on the stack and fragmentName Jobs, one pop leaves Jobs on top and the
            // loop stops.
            while (FragmentManager.BackStackEntryCount > 0 && !(CurrentFragmentName == "Summary" || CurrentFragmentName == fragmentName))
            {
                OnBackPressed();
            }
        }

        /// <summary>
        /// Move back one screen and keep moving back until fragmentName screen reached or 'Summary' screen is found. Then replace the content Fragment
        /// </summary>
        /// <param name="fragmentName"></param>
        /// <param name="fragment"></param>
        public void PopBackStack(string fragmentName, Fragment fragment)
        {
            PopBackStack(fragmentName);

            // Stopping at Summary means fragmentName was not on the stack, or was Summary itself,
            // so the new fragment is pushed under that name; if the target was found it stays, and
            // if the stack was emptied nothing is pushed. Example: popping to Map with no Map
            // entry stops at Summary and pushes fragment as Map.
            if (CurrentFragmentName == "Summary")
            {
                ReplaceContentFragment(fragment, fragmentName);
            }
        }

        #endregion

        #region AddQuestion

        /// <summary>
        /// Add a question layout row to the parentLayout
        /// </summary>
        /// <param name="parentLayout"></param>
        /// <param name="questionNumber"></param>
        /// <param name="questionText"></param>
        /// <param name="answerObject"></param>
        /// <param name="ShowQA"></param>
        /// <param name="editImageResource"></param>
        /// <param name="passIn"></param>
        /// <param name="clickHandler"></param>
        public void AddQuestion(LinearLayout parentLayout, string questionNumber, string questionText, object answerObject, bool ShowQA, int editImageResource = 0, object passIn = null, EventHandler clickHandler = null, bool useCheckBoxForList = true)
        {
            // Inflated with attachToRoot false so the row gets layout params from parentLayout,
            // then added explicitly.
            View QuestionView = ((LayoutInflater)LayoutInflater.From(this)).Inflate(Resource.Layout.QuestionSummaryItemLayout, parentLayout, false);

            parentLayout.AddView(QuestionView);

            LinearLayout layAnswer = QuestionView.FindViewById<LinearLayout>(Resource.Id.layAnswer);
            TextView tvQuestionNumber = QuestionView.FindViewById<TextView>(Resource.Id.tvQuestionNumber);
            TextView tvQ = QuestionView.FindViewById<TextView>(Resource.Id.tvQ);
            TextView tvA = QuestionView.FindViewById<TextView>(Resource.Id.tvA);
            TextView tvQuestion = QuestionView.FindViewById<TextView>(Resource.Id.tvQuestion);
            ImageView ivEdit = QuestionView.FindViewById<ImageView>(Resource.Id.ivEdit);

            tvQuestionNumber.Text = questionNumber;
            tvQuestion.Text = questionText;

            // Invisible, not Gone, keeps the space of the Q and A labels, so rows line up whether
            // or not labels show.
            if (!ShowQA)
            {
                tvQ.Visibility = ViewStates.Invisible;
                tvA.Visibility = ViewStates.Invisible;
            }

            // Without a handler the edit icon is hidden but keeps its space; with one, a click
            // calls the handler with passIn as the sender and null event args.
            if (clickHandler == null)
            {
                ivEdit.Visibility = ViewStates.Invisible;

            }
            else
            {
                ivEdit.Click += (a, b) =>
                {
                    if (clickHandler != null)
                    {
                        clickHandler(passIn, null);
                    }
                };
            }

            // Zero or a negative value keeps the icon set in the layout.
            if (editImageResource > 0)
            {
                ivEdit.SetImageResource(editImageResource);
            }

            // The answer is placed by its runtime type; null, or any type not listed below, leaves
            // the answer area empty.
            if (answerObject != null)
            {
                if (answerObject is string)
                {
                    string answerString = answerObject as string;

                    TextView answerTextView1 = new TextView(this) { Text = answerString };

                    layAnswer.AddView(answerTextView1);
                }
                else if (answerObject is List<string>)
                {
                    List<string> answerList = answerObject as List<string>;

                    foreach (string answer in answerList)
                    {
                        TextView answerTextView = null;

                        if (useCheckBoxForList)
                        {
                            // List entries become ticked checkboxes or plain text, both
                            // non-clickable, each with two spaces appended.
                            answerTextView = new CheckBox(this) { Checked = true };
                        }
                        else
                        {
                            answerTextView = new TextView(this);
                        }

                        answerTextView.Clickable = false;
                        answerTextView.Gravity = GravityFlags.Top;
                        answerTextView.Text = answer + "  ";

                        layAnswer.AddView(answerTextView);
                    }
                }
                else if (answerObject is AspectRatioImageView) //used for photo, no buttons
                {
                    // Tested before the plain ImageView branch, so a photo view takes this branch
                    // even if its type also derives from ImageView.
                    AspectRatioImageView image = answerObject as AspectRatioImageView;

                    layAnswer.AddView(image);

                    image.Click += (a, b) =>
                    {
                        if (clickHandler != null)
                        {
                            clickHandler(passIn, null);
                        }
                    };
                }
                else if (answerObject is ImageView) //used for signature
                {
                    // A signature image forwards its clicks to the same handler with passIn, like
                    // the edit icon.
                    ImageView image = (ImageView) answerObject;

                    layAnswer.AddView(image);

                    image.Click += (a, b) =>
                    {
                        if (clickHandler != null)
                        {
                            clickHandler(passIn, null);
                        }
                    };
                }
                else if (answerObject is List<ImageView>) //used for list of images, no buttons
                {
                    // Every image in the list forwards its clicks to the same handler with the
                    // same passIn.
                    List<ImageView> imageList = answerObject as List<ImageView>;

                    foreach (ImageView image in imageList)
                    {
                        layAnswer.AddView(image);

                        image.Click += (a, b) =>
                        {
                            if (clickHandler != null)
                            {
                                clickHandler(passIn, null);
                            }

                        };

                    }
                }

            }

            // Font and saved text size are applied to the whole row, including the answer views
            // just added.
            SetTypefaceToSettings(QuestionView);

            AddListSpace(parentLayout);
        }

        #endregion

        public virtual void ResetToSummary()
        {
            // The summary view model is told to show the summary, then this activity finishes so
            // the screen below can show it.
            _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowSummary;
            Finish();
        }

        public AspectRatioImageView GetSignaturePad(byte[] sig, ref Bitmap bitmap)
        {
            AspectRatioImageView ivSig = new AspectRatioImageView(this);
            float scale = Resources.DisplayMetrics.Density;
            // 80 dp in pixels, rounded by adding 0.5 before truncating: at density 2.0 this is
            // 160.5, giving 160.
            int imageHeight = (int)((80f * scale) + .5f);
            LinearLayout.LayoutParams layoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, imageHeight);
            layoutParams.Gravity = GravityFlags.Center;
            ivSig.LayoutParameters = layoutParams;

            ivSig.SetAdjustViewBounds(true);
            ivSig.SetBackgroundResource(Resource.Drawable.outlinebackground);

            // A null or empty signature shows the sign-here drawable stretched to fit and leaves
            // bitmap unchanged; otherwise a 30 pixel bottom margin is added and the decoded image
            // is handed back through bitmap.
            if (sig == null || sig.Length == 0)
            {
                ivSig.SetScaleType(ImageView.ScaleType.FitXy);
                ivSig.SetImageResource(Resource.Drawable.signhere);
            }
            else
            {
                layoutParams.BottomMargin = 30;
                // int.MaxValue is passed as the width bound, so the 80 dp height is the only limit
                // given.
                bitmap = AndroidExtensions.DecodeSampledBitmapFromBytes(sig, int.MaxValue, imageHeight);
                ivSig.SetImageBitmap(bitmap);
            }

            return ivSig;
        }

        public ImageView GetPhotoPadImage(byte[] photo, ref Bitmap bitmap)
        {
            ImageView ivPhoto = new ImageView(this);

            // bitmap is assigned on both paths: a stored photo is decoded with 100 by 100 bounds,
            // otherwise the camera drawable is scaled to 50 by 50 and the unscaled copy is
            // disposed.
            if (photo != null && photo.Length != 0)
            {
                bitmap = AndroidExtensions.DecodeSampledBitmapFromBytes(photo, 100, 100);
            }
            else
            {
                using (Bitmap tempBitmap = BitmapFactory.DecodeResource(Resources, Resource.Drawable.camera)) bitmap = Bitmap.CreateScaledBitmap(tempBitmap, 50, 50, true);
            }

            ivPhoto.SetImageBitmap(bitmap);

            return ivPhoto;
        }

        /// <summary>
        /// Based on the first alert to display, leave this screen or show the appropriate screen
        /// </summary>

        protected virtual void DisplayNextAlert()
        {
            // ShowMessage is checked first, so an alert carrying both flags only finishes the
            // activity. A LoginWhenMoving alert with ShowAppScreen starts login and is marked
            // complete; any other app-screen alert finishes the activity. With no pending alert,
            // or neither flag set, nothing happens.
            Alert AlertModel = _alertViewModel.FirstDisplayAlert;

            if (AlertModel != null && AlertModel.ActionFlags.HasFlag(Alert.AlertActionFlags.ShowMessage))
            {
                Finish();
            }
            else if (AlertModel != null && AlertModel.ActionFlags.HasFlag(Alert.AlertActionFlags.ShowAppScreen))
            {
                if (AlertModel.AlertType == Alert.AlertTypes.LoginWhenMoving)
                {
                    Login();
                    AlertModel.AlertActionComplete();
                }
                else
                {
                    Finish();
                }
            }
        }

        /// <summary>
        /// Cancel any current alert being displayed. Dont wait for user response
        /// </summary>
        public void CancelCurrentAlert()
        {
            // Acts only while the AlertMessage fragment is on top: a pending alert is cancelled
            // with true; with none pending, the view model is told the alert fragment is being
            // removed.
            if (CurrentFragmentName == "AlertMessage")
            {
                if (_alertViewModel.FirstDisplayAlert != null)
                {
                    _alertViewModel.FirstDisplayAlert.AlertCancelled(true);
                }
                else
                {
                    _alertViewModel.AlertFragmentBeingRemoved = true;
                }
            }
        }

        protected void SaveSettings()
        {
            _appSettingsViewModel.SaveSettings();
        }

        public virtual void UpdateFromModelNotification()
        {
            // Returns to MainActivity, closing the activities above it; callers such as
            // AlertModel_OnAlertAction set ShowNotification on the summary view model before
            // calling this.
            Intent intent = new Intent(this, typeof(MainActivity));

            intent.AddFlags(ActivityFlags.ClearTop);
            StartActivity(intent);
            Finish();
        }

        public virtual void ShowStopWork()
        {
            // In this class the method only finishes the activity; it is virtual so a screen can
            // handle it itself.
            Finish();
        }

        public void StartNavigation(double latitude, double longitude, string address)
        {
            try
            {
                // Both the map URI and the target package come from the apps view model; setting
                // the package limits the intent to that app. Any failure, such as no matching app,
                // is logged and reported in a message.
                Android.Net.Uri gmmIntentUri = Android.Net.Uri.Parse(_appsViewModel.GetMapUri(latitude, longitude, address));
                Intent intent = new Intent(Intent.ActionView, gmmIntentUri);
                intent.SetPackage(_appsViewModel.NavigationMapPackage);
                StartActivity(intent);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Message("Navigation", "No Map App enabled for navigation");
            }
        }

        public virtual void ShowJob(ShellJob job, bool addJobsFragment = false)
        {
            // In this class the method only finishes the activity, whatever job is passed.
            Finish();
        }

        /// <summary>
        /// Based on the login state, take the appropriate action. These are global views
        /// (LoginWhenMoving/LoginCheckRequired/LogoutRequired/LogoutDischarging)
        /// </summary>
        private void LoginViewModelPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Both forced-logout properties start the forced login flow; they differ only in the
            // FromBase extra.
            if (propertyChangedEventArgs.PropertyName == "ForcedLoggedOut")
            {

                ShowLogin(true, false);

            }
            else if (propertyChangedEventArgs.PropertyName == "ForcedLoggedOutBase")
            {
                ShowLogin(true, true);
            }
        }

        private void LogoutComplete()
        {
            Settings.CheckGpsComplete = false;//reset the checkgps complete
            SaveSettings();

            // When a post-trip is needed, the trip is started with false and TripActivity opens
            // with PreTrip false; otherwise the main activity is restarted, which
            // RestartMainActivity skips when the current screen is the summary.
            if (_loginViewModel.ShowPostTrip)
            {
                ServiceContainer.Resolve<TripViewModel>().StartTrip(false);
                Intent intent = new Intent(this, typeof(TripActivity));

                intent.PutExtra("PreTrip", false);
                intent.SetFlags(ActivityFlags.ClearTop);
                StartActivity(intent);

            }
            else
            {

                RestartMainActivity();


            }
        }

        #region App update

        private void CheckForUpdatesViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Each property name runs one step of the update flow: CheckVersion collects versions,
            // FileToDownload starts the download, StartInstall launches the installer, and the
            // others keep notification 101 and the status text current.
            if (propertyChangedEventArgs.PropertyName == "CheckVersion")
            {
                _log.Info("Check App Versions");
                CheckForUpdate();
            }
            else if (propertyChangedEventArgs.PropertyName == "FileToDownload")
            {
                _log.InfoFormat("{0} ready to be downloaded", _checkForUpdateViewModel.CurrentAppToDownload);
                StartDownload();
            }
            else if (propertyChangedEventArgs.PropertyName == "StartInstall")
            {
                _log.InfoFormat("{0} ready to be installed", _checkForUpdateViewModel.CurrentAppToDownload);
                StartInstall();
            }
            else if (propertyChangedEventArgs.PropertyName == "DownloadProgress")
            {
                NotificationManager mNotificationManager = (NotificationManager)GetSystemService(NotificationService);

                // Reusing id 101 replaces the earlier notification. The bar's maximum is 100,
                // matching the percent in the status text: a DownloadProgress of 45 gives a bar at
                // 45 and the text "Download 45% complete".
                Notification notification = new Notification.Builder(this)
                    .SetContentTitle("Download " + _checkForUpdateViewModel.CurrentAppToDownload)
                    .SetContentText("Download in progress")
                    .SetProgress(100, _checkForUpdateViewModel.DownloadProgress, false)
                    .SetSmallIcon(Resource.Drawable.ic_action_download)
                    .Notification;

                mNotificationManager.Notify(101, notification);

                _statusBarViewModel.UpdateStatusText(string.Format("Download {0}% complete", _checkForUpdateViewModel.DownloadProgress), true);
            }
            else if (propertyChangedEventArgs.PropertyName == "DownloadComplete")
            {
                // Tapping the finished notification opens NotificationActivity with action
                // DownloadComplete in a new task; UpdateCurrent updates an existing matching
                // pending intent instead of making another. SetProgress(0, 0, false) below removes
                // the bar.
                Intent resultIntent = new Intent(this, typeof(NotificationActivity));
                resultIntent.AddFlags(ActivityFlags.NewTask);
                resultIntent.SetAction("DownloadComplete");
                PendingIntent resultPendingIntent = PendingIntent.GetActivity(this, 0, resultIntent, PendingIntentFlags.UpdateCurrent);
                NotificationManager mNotificationManager = (NotificationManager)GetSystemService(NotificationService);

                Notification notification = new Notification.Builder(this)
                    .SetContentTitle("Download " + _checkForUpdateViewModel.CurrentAppToDownload)
                    .SetContentText("Download complete")
                    .SetProgress(0, 0, false)
                    .SetContentIntent(resultPendingIntent)
                    .SetSmallIcon(Resource.Drawable.ic_action_download)
                    .Notification;

                mNotificationManager.Notify(101, notification);
            }
            else if (propertyChangedEventArgs.PropertyName == "DownloadCancelled")
            {
                NotificationManager mNotificationManager = (NotificationManager)GetSystemService(NotificationService);

                // Cancelling 101 removes whichever download notification is showing.
                mNotificationManager.Cancel(101);
            }
        }

        private void CheckForUpdate()
        {
            try
            {
                //get our data on the apps that could be updated
                List<Talon3rdPartyAppVersionInfo> appsToCheck = _checkForUpdateViewModel.GetAppInfos;
                List<Talon3rdPartyAppVersionInfo> appInfos = new List<Talon3rdPartyAppVersionInfo>();

                foreach (Talon3rdPartyAppVersionInfo app in appsToCheck)
                {

                    // For this app the version comes from its own package info; its entry carries
                    // VersionCode -1 and a VersionName cut at the first space.
                    if (app.PackageName == ServiceContainer.AppName)
                    {
                        string version = ApplicationContext.PackageManager.GetPackageInfo(ApplicationContext.PackageName, 0).VersionName;

                        //Remove Company and Date from version to get App Version Specific

                        int pos = version.IndexOf(' ');

                        if (pos >= 0)
                        {
                            // Example: a VersionName of "1.4.2 build" becomes "1.4.2"; a name
                            // without a space is kept whole.
                            version = version.Substring(0, pos);
                        }

                        //Update App with Logistics version Info
                        Talon3rdPartyAppVersionInfo talon3rdPartyApp = new Talon3rdPartyAppVersionInfo
                        {
                            DisplayName = ServiceContainer.AppName,
                            PackageName = ServiceContainer.AppName,
                            VersionCode = -1,
                            VersionName = version
                        };

                        // The log shows the version from the supplied list, not the installed one.
                        _log.InfoFormat("{0} Update App to Version {1}", ServiceContainer.AppName, app.VersionName);
                        appInfos.Add(talon3rdPartyApp);

                    }
                    else
                    {
                        Talon3rdPartyAppVersionInfo talon3rdPartyApp = null;

                        try
                        {
                            // get the info for the current app
                            PackageInfo pInfo = ApplicationContext.PackageManager.GetPackageInfo(app.PackageName, 0);

                            talon3rdPartyApp = new Talon3rdPartyAppVersionInfo
                            {
                                DisplayName = app.DisplayName,
                                PackageName = app.PackageName,
                                VersionCode = pInfo.VersionCode,
                                VersionName = pInfo.VersionName
                            };
                        }
                        catch
                        {
                            talon3rdPartyApp = new Talon3rdPartyAppVersionInfo
                            {
                                DisplayName = app.DisplayName,
                                PackageName = app.PackageName,
                                VersionCode = 0,
                                VersionName = ""
                            };
                        }

                        _log.InfoFormat("{2} Update App to Version {0} - {1}", app.VersionCode, app.VersionName, app.PackageName);
                        appInfos.Add(talon3rdPartyApp);
                    }
                }


                // The view model receives one entry per app in the supplied list, each holding
                // installed, not offered, version data.
                _checkForUpdateViewModel.CheckForUpdate(appInfos);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Update check exception {0}", ex.Message);
                // Errors are logged and then rethrown to the property-changed handler that called
                // this.
                throw ex;
            }
        }

        private void StartDownload()
        {
            NotificationManager mNotificationManager = (NotificationManager)GetSystemService(NotificationService);

            Notification notification = new Notification.Builder(this)
                .SetContentTitle("Download " + _checkForUpdateViewModel.CurrentAppToDownload)
                .SetContentText("Download in progress")
                .SetSmallIcon(Resource.Drawable.ic_action_download)
                .Notification;

            mNotificationManager.Notify(101, notification);
            _log.InfoFormat("{0} ready to download, start it", _checkForUpdateViewModel.CurrentAppToDownload);

            // The file goes under the app's external files Downloads directory; DownloadFile
            // receives only the directory path.
            string dir = GetExternalFilesDir(Android.OS.Environment.DirectoryDownloads).ToString();

            _checkForUpdateViewModel.DownloadFile(dir);
        }

        private void StartInstall()
        {
            //cancel notification
            NotificationManager mNotificationManager = (NotificationManager)GetSystemService(NotificationService);

            mNotificationManager.Cancel(101);

            Intent intent = new Intent(Intent.ActionView);

            // The downloaded file is opened through a file URI with the APK MIME type, which hands
            // it to the system package installer.
            intent.SetDataAndType(Android.Net.Uri.FromFile(new Java.IO.File(_checkForUpdateViewModel.DownloadedFileName)), "application/vnd.android.package-archive");

            if (_checkForUpdateViewModel.CurrentAppToDownload == ServiceContainer.AppName)
            {
                // NewTask is set only when the app being installed is this app itself.
                intent.SetFlags(ActivityFlags.NewTask);
            }

            // Request code 3 ties the result back to OnActivityResult, where a cancel is reported
            // to the view model.
            StartActivityForResult(intent, 3);

            _log.InfoFormat("{0} install started", _checkForUpdateViewModel.CurrentAppToDownload);
            _checkForUpdateViewModel.StartInstall();
        }

        #endregion

        /// <summary>
        /// Set theme before content view is set

        /// Color styling might not work well unless we explicitly specify primary/dark/accent colors in Styles.xml 
        /// <item name="android:colorPrimary">@android:color/holo_red_light</item>
        /// <item name="android:colorPrimaryDark">@android:color/holo_red_dark</item>
        /// <item name="android:colorAccent">@android:color/holo_red_light</item>
        /// </summary>
        private void CheckAndChangeTheme()
        {
            SetTheme(IsLightTheme ? Resource.Style.LogisticsTheme_Light : Resource.Style.LogisticsTheme_Main);
        }

        private double GetScreenSizeInInch()
        {
            try
            {
                // density times 160 gives dots per inch for the density bucket, so each side in
                // inches is pixels divided by scale. Example: 1080 by 1920 at density 3.0 gives
                // 480, sides of 2.25 and 4.0 inches and a diagonal of about 4.59, so not a tablet.
                double scale = Resources.DisplayMetrics.Density * 160;
                double x = Math.Pow(Resources.DisplayMetrics.WidthPixels / scale, 2);
                double y = Math.Pow(Resources.DisplayMetrics.HeightPixels / scale, 2);
                return Math.Sqrt(x + y);
            }
            catch
            {
                return 0;
            }
        }

        private void AppsViewModel_OnQuestionAnswered(AppsViewModel.AppsQuestions appsQuestion, string answer)
        {
            // Only a Y answer to the unknown-sources question opens the security settings; other
            // answers and questions are ignored.
            if (appsQuestion == AppsViewModel.AppsQuestions.ConfirmInstallUnknownSources)
            {
                if (answer == "Y")
                {
                    StartActivity(new Intent(Android.Provider.Settings.ActionSecuritySettings));
                }
            }
        }

        private void StatusBarViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Ignition and InitiliseStatusBar changes go on to KeepScreenOn; every other
            // property returns at once.
            if (!e.PropertyName.Equals("Ignition") && !e.PropertyName.Equals("InitiliseStatusBar")) return;

            KeepScreenOn();
        }
        private void KeepScreenOn()
        {
            // The window flags are changed on the UI thread because the handler may be called from
            // another thread; ignition on keeps the screen on, and any other state clears the
            // flag.
            RunOnUiThread(() =>
            {
                if (_statusBarViewModel.Ignition == TriStateStatus.Connected_On)
                {
                    Window.AddFlags(WindowManagerFlags.KeepScreenOn);
                }
                else
                {
                    Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                }

            });
        }
        private void AlertModel_OnAlertAction(Alert alert)
        {
            // App-screen alerts are handled by type and then always completed, including types
            // with no case here. An IncomingPhoneCall alert without that flag returns to the main
            // activity and is completed.
            if (alert.ActionFlags.HasFlag(Alert.AlertActionFlags.ShowAppScreen))
            {
                switch (alert.AlertType)
                {
                    case Alert.AlertTypes.LoginWhenMoving:
                        Login();
                        break;
                    case Alert.AlertTypes.StartInspection:
                        // ShowNotification is set before UpdateFromModelNotification restarts the
                        // main activity.
                        _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowInspection;
                        UpdateFromModelNotification();
                        break;
                    case Alert.AlertTypes.PassengerBarCodePassengerAdded:
                        _summaryViewModel.ShowNotification =
                            SummaryViewModel.ShowNotifications.ShowCurrentJob;
                        UpdateFromModelNotification();
                        break;
                }

                alert.AlertActionComplete();
            }
            else if (alert.AlertType == Alert.AlertTypes.IncomingPhoneCall)
            {
                UpdateFromModelNotification();
                alert.AlertActionComplete();
            }
        }

        private void CheckNonPlayAppAllowed()
        {
            //prompt the user to allow non play installs if needed
            int r = Android.Provider.Settings.Secure.GetInt(ContentResolver, Android.Provider.Settings.Secure.InstallNonMarketApps, 0);

            // 0, also the default when the setting is missing, means unknown sources are not
            // allowed: the apps view model asks the question and the pushed QuestionFragment shows
            // it, and a Y answer then reaches AppsViewModel_OnQuestionAnswered.
            if (r == 0)
            {
                _appsViewModel.AskSingleQuestion(AppsViewModel.AppsQuestions.ConfirmInstallUnknownSources);
                
                //open question fragment, when answered, that will start installation
                ReplaceContentFragment(new QuestionFragment(), "Question");

            }
        }

        protected void Alert_OnDisplayAlertMessage(Alert alert)
        {
            // DisplayNextAlert changes screens, so it is posted to the UI thread.
            RunOnUiThread(() => { DisplayNextAlert(); });
        }

        private void ButtonsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only ButtonsVisible changes resize the frames; the update is posted to the UI
            // thread.
            if (e.PropertyName != "ButtonsVisible") return;

            RunOnUiThread(() =>
            {
                UpdateButtonFragmentVisibility();
            });
        }

        private void UpdateButtonFragmentVisibility()
        {
            //visibility of buttons location column maybe changed, then main content should be resized accordingly 
            View layButtons = FindViewById(Resource.Id.frmButtons);
            View layMain = FindViewById(Resource.Id.content_frame);

            if (layButtons != null && layMain != null)
            {
                // content_frame must use PercentRelativeLayout params; the percentages are written
                // into its percent info and take effect through RequestLayout below.
                PercentLayoutHelper.PercentLayoutInfo info = (layMain.LayoutParameters as PercentRelativeLayout.LayoutParams).PercentLayoutInfo;

                if (_buttonsViewModel.ButtonsVisible)
                {
                    // In landscape the content width is adjusted, 0.8 with buttons and 0.97
                    // without; in portrait the height is adjusted, 0.77 with buttons and 0.87
                    // without.
                    if (IsLandscape)
                    {
                        info.WidthPercent = 0.8f;
                    }
                    else
                    {
                        info.HeightPercent = 0.77f;
                    }

                    layButtons.Visibility = ViewStates.Visible;
                }
                else
                {
                    if (IsLandscape)
                    {
                        info.WidthPercent = 0.97f;
                    }
                    else
                    {
                        info.HeightPercent = 0.87f;
                    }

                    layButtons.Visibility = ViewStates.Gone;
                }

                layMain.RequestLayout();
            }
        }

        private void InitialiseSettings()
        {
            // Settings are read only while the settings view model is not initialised, so the
            // first activity loads them and later ones reuse them.
            if (!_appSettingsViewModel.Initialised)
            {
                #region Read Settings from Storage

                ISharedPreferences updateCheck = GetSharedPreferences("UpdateCheck", FileCreationMode.Private);
                ISharedPreferences notifications = GetSharedPreferences("Notifications", FileCreationMode.Private);
                ISharedPreferences checkGps = GetSharedPreferences("CheckGps", FileCreationMode.Private);
                ISharedPreferences selectedProfile = GetSharedPreferences("SelectedProfile", FileCreationMode.Private);

                // The default text size comes from Utility.GetPercent with DeviceHeight and 3;
                // DeviceHeight is the longer side, so the default does not depend on orientation.
                float textSize = Utility.GetPercent(DeviceHeight, 3);
                ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(this);

                // Defaults apply when a key is absent: sounds and notifications on, light theme
                // off, kiosk mode on, profile -1, last update tick 0 and GPS check not complete.
                // AlertSound is always set to true.
                AppSettings settings = new AppSettings
                {
                    CheckGpsComplete = checkGps.GetBoolean("CheckComplete", false),
                    CurrentTextSize = notifications.GetFloat("TextSize", textSize),
                    JobSound = notifications.GetBoolean("JobSound", true),
                    LastUpdateCheckTimeTicks = updateCheck.GetLong("LastUpdateCheckTime", 0),
                    MessageSound = notifications.GetBoolean("MessageSound", true),
                    SelectedProfile = selectedProfile.GetInt("Profile", -1),
                    ShowJobNotifications = notifications.GetBoolean("ShowJob", true),
                    ShowMessageNotifications =
                        notifications.GetBoolean("ShowMessage", true),
                    UseLightTheme = notifications.GetBoolean("UseLightTheme", false),
                    KioskModeEnabled = prefs.GetBoolean("pref_kiosk_mode", true),
                    AlertSound = true
                };

                _appSettingsViewModel.InitialiseSettings(settings);

                #endregion
            }
        }


        #endregion
    }

}
