/*
 * Runs a step-by-step driver login or logout screen. A numeric keypad fragment types into one
 * shared text view, and that text is copied into the login view model field for the current step:
 * driver ID, PIN or odometer. The view model's property-change events push values, labels and
 * buttons back to the screen. The Next button checks the current step's value and asks the view
 * model to advance. When the step becomes Login, the fragment waits for unit comms, registers the
 * device or validates the login under a progress dialog with a timeout. A LoginComplete event may
 * open the pre-trip screen and then finishes the activity.
 */
using System;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Database;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Dialogs;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Android.Telephony;
using Android.Runtime;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class LoginFragment : Fragment
    {
        /// <summary>
        /// Logger for registration and validation progress; the messages trace each dialog callback
        /// as it fires.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(LoginFragment));

        /// <summary>
        /// These view models are resolved from ServiceContainer when the fragment is constructed,
        /// so they must be registered before the fragment is created.
        /// </summary>
        private readonly LoginViewModel _loginViewModel = ServiceContainer.Resolve<LoginViewModel>();
        private readonly IProfilesViewModel _profilesViewModel = ServiceContainer.Resolve<IProfilesViewModel>();
        private readonly StatusBarViewModel _statusBarViewModel = ServiceContainer.Resolve<StatusBarViewModel>();

        /// <summary>
        /// Set in OnAttach by a cast. The view setup and every handler call through it without a
        /// null check, so the host activity must derive from BaseActivity.
        /// </summary>
        private BaseActivity _activity;
        /// <summary>
        /// Keypad fragment placed in frmKeys. It writes its digits into _tvDriverID.
        /// </summary>
        private NumericKeysFragment _keysFragment;

        // UI References
        private ViewSwitcher _viewSwitcher;
        private TextView _tvLabel;
        private TextView _tvCurrentProfile;
        /// <summary>
        /// A single input view reused for the driver ID, the PIN and the odometer. Its meaning
        /// changes with the login step.
        /// </summary>
        private TextView _tvDriverID;
        /// <summary>
        /// Looked up in the activity's view hierarchy rather than in this fragment's layout.
        /// </summary>
        private TextView _tvUnit;

        /// <summary>
        /// Last step shown by the view switcher. It starts at the enum's default value and is
        /// compared with the view model's step to decide whether to move forward or back.
        /// </summary>
        private LoginStep _currentStep;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);

            _activity = activity as BaseActivity;
        }
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.LoginFragmentLayout, container, false);

            return view;
        }
        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            // Label and unit text size is 3.5 percent of the device height, taken through
            // Utility.GetPercent.
            int textSize = Utility.GetPercent(_activity.DeviceHeight, 3.5);

            var tvTitle = view.FindViewById<TextView>(Resource.Id.tvTitle);
            _viewSwitcher = View.FindViewById<ViewSwitcher>(Resource.Id.viewSwitcher);
            _tvCurrentProfile = view.FindViewById<TextView>(Resource.Id.tvCurrentProfile);
            _tvDriverID = view.FindViewById<TextView>(Resource.Id.tvDriverID);
            _tvLabel = view.FindViewById<TextView>(Resource.Id.tvLabel);
            _tvUnit = Activity.FindViewById<TextView>(Resource.Id.tvUnit);

            // The title is chosen once, when the view is created. A later step change does not
            // relabel it.
            if (_loginViewModel.LoginStep == LoginStep.LogoutOdometer)
            {
                tvTitle.Text = "Logout";
            }
            else
            {
                tvTitle.Text = "Login";
            }

            _viewSwitcher.SetInAnimation(_activity, Resource.Animation.slide_in_right);
            _viewSwitcher.SetOutAnimation(_activity, Resource.Animation.slide_out_left);

            _keysFragment = new NumericKeysFragment();
            // The keypad is configured before it is shown, with its target set to the shared input
            // view.
            _keysFragment.SetNoPoint();
            _keysFragment.SetTargetView(_tvDriverID);

            // The keypad transaction and the typefaces are posted to the UI thread as one batch.
            _activity.RunOnUiThread(() =>
            {
                FragmentManager.BeginTransaction().Replace(Resource.Id.frmKeys, _keysFragment).Commit();
                _activity.SetTitleTypeface(tvTitle);
                _activity.SetDialogTypeface(_tvCurrentProfile);
                _activity.SetTypeface(_tvLabel, "fonts/effra_regular.ttf", textSize);
                _activity.SetTypeface(_tvUnit, "fonts/effra_regular.ttf", textSize);
                _activity.SetNumericKeysTypeface(_tvDriverID);
            });

            // Every keypad edit reaches Input_TextChanged from here on, and that handler stores
            // the text in the view model.
            _tvDriverID.TextChanged += Input_TextChanged;
        }
        public override void OnResume()
        {
            base.OnResume();

            // Views are refreshed before subscribing, so values changed while the fragment was
            // paused are shown.
            UpdateFromViewModel();

            LoadButtons(_loginViewModel.LoginStep);

            // Subscribed here and removed in OnPause, so each resume adds exactly one handler per
            // view model.
            _loginViewModel.PropertyChanged += _loginViewModel_PropertyChanged;
            _profilesViewModel.PropertyChanged += ProfilesViewModelOnPropertyChanged;
        }
        public override void OnPause()
        {
            _loginViewModel.PropertyChanged -= _loginViewModel_PropertyChanged;
            _profilesViewModel.PropertyChanged -= ProfilesViewModelOnPropertyChanged;

            base.OnPause();
        }

        /// <summary>
        /// Copies the shared input into the view model field for the current step. The driver ID
        /// keeps its last 6 characters and the PIN its last 4: "1234567" becomes "234567" and
        /// "12345" becomes "2345". If the view model raises a change for that field,
        /// UpdateFromViewModel writes the trimmed value back, and its inequality check stops the
        /// round trip.
        /// </summary>
        private void Input_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            if (_loginViewModel.LoginStep == LoginStep.DriverID)
            {
                string id = _tvDriverID.Text;
                if (id.Length > 6)
                {
                    id = id.Substring(id.Length - 6);
                }
                _loginViewModel.Username = id;
                return;
            }
            if (_loginViewModel.LoginStep == LoginStep.PIN)
            {
                string pin = _tvDriverID.Text;
                if (pin.Length > 4)
                {
                    pin = pin.Substring(pin.Length - 4);
                }
                _loginViewModel.Password = pin;
                return;
            }
            if (_loginViewModel.LoginStep == LoginStep.Odometer ||
                _loginViewModel.LoginStep == LoginStep.LogoutOdometer)
            {
                int odo = 0;
                // A non-numeric or overflowing entry fails TryParse and leaves odo at 0.
                // NextButton_Click then treats it as not entered.
                int.TryParse(_tvDriverID.Text, out odo);
                _loginViewModel.Odometer = odo;
                return;
            }
        }

        /// <summary>
        /// Routes view model changes. Input fields refresh the text, step changes slide the view
        /// and rebuild the buttons, and the completion event leaves the screen.
        /// </summary>
        private void _loginViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "LoginComplete")
            {
                LoginComplete();
            }
            else if (e.PropertyName == nameof(LoginViewModel.Username) ||
                     e.PropertyName == nameof(LoginViewModel.Password) ||
                     e.PropertyName == nameof(LoginViewModel.Odometer))
            {
                UpdateFromViewModel();
            }
            else if (e.PropertyName == nameof(LoginViewModel.LoginStep))
            {
                // Login and Logout are action steps rather than input steps, so they start work
                // instead of changing the displayed page.
                if (_loginViewModel.LoginStep == LoginStep.Login)
                {
                    StartLogin();
                }
                else if (_loginViewModel.LoginStep == LoginStep.Logout)
                {
                    StartLogout();
                }
                else
                {
                    // The view slides first, then the label and value for the new step are filled
                    // in, and then the buttons are rebuilt to match.
                    UpdateLoginStep();
                    UpdateFromViewModel();
                    LoadButtons(_loginViewModel.LoginStep);
                }
            }
        }
        private void ProfilesViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == nameof(IProfilesViewModel.SelectedProfile))
            {
                UpdateFromViewModel();
            }
        }

        /// <summary>
        /// Rebuilds the button bar inside RefreshUI. The label depends on the view model's current
        /// step and its IsFinalStep flag.
        /// </summary>
        private void LoadButtons(LoginStep loginStep)
        {
            var bvm = ServiceContainer.Resolve<ButtonsViewModel>();
            bvm.RefreshUI(() =>
            {
                bvm.ClearButtons();

                // Non-final steps get Next. The final step gets Logout for the logout odometer or
                // Login otherwise, and every variant uses the same click handler.
                if (_loginViewModel.IsFinalStep == false)
                {
                    bvm.AddButton("Next", Resource.Drawable.nextarrow, NextButton_Click);
                }
                else
                {
                    if (_loginViewModel.LoginStep == LoginStep.LogoutOdometer)
                    {
                        bvm.AddButton("Logout", Resource.Drawable.login_key, NextButton_Click);
                    }
                    else
                    {
                        bvm.AddButton("Login", Resource.Drawable.login_key, NextButton_Click);
                    }
                }
            });
        }

        /// <summary>
        /// Validates the current step's value and only then asks the view model to advance. A
        /// failed check shows a message and leaves the step unchanged. The Login step does nothing
        /// here.
        /// </summary>
        private void NextButton_Click(object sender, EventArgs e)
        {
            switch (_loginViewModel.LoginStep)
            {
                case LoginStep.DriverID:
                    // A profile must be chosen before leaving the first step, because StartLogin
                    // reads SelectedProfile without a null check.
                    if (_profilesViewModel.SelectedProfile == null)
                    {
                        _activity.Message("SELECT PROFILE", "No Profile has been selected");
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(_loginViewModel.Username))
                    {
                        _activity.Message("DRIVER ID", "Please enter a Driver ID");
                        return;
                    }

                    _loginViewModel.MoveToNextLoginStep();
                    break;

                case LoginStep.PIN:
                    if (string.IsNullOrWhiteSpace(_loginViewModel.Password))
                    {
                        _activity.Message("PIN", "Please enter a PIN");
                        return;
                    }

                    _loginViewModel.MoveToNextLoginStep();
                    break;

                case LoginStep.Odometer:
                case LoginStep.LogoutOdometer:
                    // 0 means "not entered" here, so a reading of zero cannot be submitted.
                    if (_loginViewModel.Odometer == 0)
                    {
                        _activity.Message("PIN", "Please enter an Odometer");
                        return;
                    }

                    _loginViewModel.MoveToNextLoginStep();
                    break;
                case LoginStep.Login:
                    break;
            }
        }


        /// <summary>
        /// Fires when the step becomes Login. With a serial number on the profile it validates
        /// directly. With an empty serial it shows a waiting message and resets the login, or
        /// registers the profile when the reachability check throws.
        /// </summary>
        private void StartLogin()
        {
            _log.InfoFormat("selected profile - serial '{0}'", _profilesViewModel.SelectedProfile.UnitSerialNumber);

            if (string.IsNullOrEmpty(_profilesViewModel.SelectedProfile.UnitSerialNumber))
            {
                try
                {
                    if (ServiceContainer.Resolve<IReachabilityService>().IsCurrentProfileConnected == false)
                    {
                        _activity.Message("WAITING", "Waiting for connection to the unit's WIFI");
                    }
                    else
                    {
                        _activity.Message("WAITING", "Waiting for comms to unit to be setup");
                    }
                    // The reset after the waiting message returns the driver to the start of the
                    // flow, so they must log in again.
                    _loginViewModel.UserCancelledLogin();
                }
                catch
                {
                    // Reached only when resolving or querying the reachability service throws.
                    RegisterProfile(_profilesViewModel.SelectedProfile, _loginViewModel.Username, _loginViewModel.Password);
                }
            }
            else
            {
                ValidateLogin();
            }
        }

        /// <summary>
        /// Registers the device for the profile inside a progress dialog task. Only a completed
        /// registration leads on to ValidateLogin, which runs on the UI thread.
        /// </summary>
        private void RegisterProfile(MelbeMex.Transport.Mobile.Logistics.Data.Profile profile, string username, string password)
        {
            _log.InfoFormat("RegisterProfile {0} {1}", profile.Title, username);

            var dlg = _activity.Progress("Registering device ", "Please wait...");
            // Shared by the dialog callbacks. The completion continuation sets it, and the
            // post-wait callback reads it.
            bool ret = false;
            dlg.SetOnCancel((a, b, c) =>
            {
                _log.DebugFormat("ValidateLogin was cancelled");
            });
            dlg.SetOnTask((a, b, c) =>
            {

                _log.DebugFormat("Registration task started");
                try
                {
                    // These identifiers stay empty strings when no telephony manager is returned.
                    string imei = "";
                    string number = "";
                    string serial = "";
                    string simCardId = "";

                    var telephonyManager = (TelephonyManager)_activity.GetSystemService(Context.TelephonyService);

                    if (telephonyManager != null)
                    {
                        imei = telephonyManager.DeviceId;
                        number = telephonyManager.Line1Number;
                        simCardId = telephonyManager.SimSerialNumber;
                    }
                    _log.DebugFormat("Imei {0}, phone {1}, simcard {2}", imei, number, simCardId);
                    // The driver ID and PIN are parsed as integers. A non-numeric value throws
                    // FormatException, which is logged and rethrown, so the task faults and the
                    // error continuation reports it.
                    var t = ServiceContainer.Resolve<IConfigWebService>()
                        .RegisterDevice(
                            profile,
                            int.Parse(username),
                            int.Parse(password),
                            imei,
                            serial,
                            number,
                            simCardId);
                    // Start implies that the returned task is created unstarted; starting a
                    // started task throws. Wait blocks this background task and rethrows any
                    // failure wrapped in an AggregateException.
                    t.Start();
                    t.Wait();
                }
                catch (Exception x)
                {
                    _log.ErrorFormat("Registration exception {0}", x.Message);
                    throw (x);
                }
            });

            // The false flag selects the continuation for a task that was cancelled or faulted. It
            // dismisses the dialog and shows the error on the UI thread.
            dlg.SetOnTaskContinue(false, (a, b, c) =>
            {
                var reason = dlg.DialogTask.IsCanceled ? "it was cancelled" : "it faulted";

                _log.DebugFormat("Registration NotRanToCompletion because {0}", reason);

                ret = false;
                _activity.RunOnUiThread(() =>
                {
                    _log.DebugFormat("Registration Error");
                    dlg.Dismiss();
                    // Shows the message two wrapper exceptions deep, or the reason when there is
                    // none, as when the driver cancels and the task has no exception.
                    _activity.Message("Registration Error", dlg.TaskResultWithContinueWithoutRanToCompletion.Exception?.InnerException?.InnerException?.Message ?? "Registration did not complete because " + reason);
                });
            });

            // The true flag selects the continuation for a task that ran to completion. It only
            // records success for the post-wait callback.
            dlg.SetOnTaskContinue(true, (a, b, c) =>
            {
                _log.DebugFormat("Registration RanToCompletion");
                ret = true;
            });

            // Waits up to 40000 ms, which is 40 seconds. If registration has not completed by
            // then, ret is still false, so login validation is not started.
            dlg.SetOnTaskRunning(40000,
                (a, b, c) =>
                {
                    _log.DebugFormat("Registration wait task started");
                },
                (a, b, c) =>
                {
                    _log.DebugFormat("Registration wait task returned {0}", dlg.TaskResultFinal);

                    if (!dlg.TaskResultFinal)
                    {
                        _log.DebugFormat("Registration validate task");
                    }

                    _log.DebugFormat("Registration task ret {0}", ret);
                    if (ret)
                    {
                        _activity.RunOnUiThread(() => ValidateLogin());
                    }
                }
            );
        }

        /// <summary>
        /// Validates the credentials in a progress dialog. The wait is 40000 ms, which is 40
        /// seconds, or 605000 ms, which is about ten minutes, over satellite comms. Afterwards it
        /// turns a failed or timed-out login into a LoginFailed alert.
        /// </summary>
        private void ValidateLogin()
        {
            _log.DebugFormat("ValidateLogin");

            var title = "Logging In";
            var msg = "Please wait...";
            int timeout = 40000;

            if (_loginViewModel.SatelliteComms)
            {
                title = "Logging In Over Satellite";
                msg = "Please wait this may take several minutes...";
                timeout = 605000;
            }

            var dlg = _activity.Progress(title, msg);

            // Cancelling the dialog resets the login view model so the driver can start again.
            dlg.SetOnCancel((sender, e, a) =>
            {
                _log.DebugFormat("ValidateLogin was cancelled");
                _loginViewModel.UserCancelledLogin();
            });


            // Exceptions are only logged, with thread aborts skipped. The outcome is read
            // afterwards from LoginSuccessful and LoginErrorMessage, not from the task.
            dlg.SetOnTask((sender, e, a) =>
            {
                _log.DebugFormat("ValidateLogin task started");
                try
                {
                    _loginViewModel.ValidateLogin();
                }
                catch (Exception x)
                {
                    if (x is System.Threading.ThreadAbortException == false)
                    {
                        _log.ErrorFormat("ValidateLogin exception {0} - {1}",
                            x.Message, _loginViewModel.LoginErrorMessage);
                    }
                }
            });


            dlg.SetOnTaskRunning(timeout,
                (sender, e, a) =>
                {
                    _log.DebugFormat("Validated wait task started");
                },
                (sender, e, args) =>
                {
                    WaitDialog wd = sender as WaitDialog;
                    _log.DebugFormat("Validated wait task returned {0}, {1}",
                        wd.TaskResultFinal, _loginViewModel.LoginSuccessful);

                    // The wait ended before the task finished, so the attempt is marked as timed
                    // out and no longer in progress.
                    if (!wd.TaskResultFinal && _loginViewModel.LoginInProgress)
                    {
                        _log.DebugFormat("Cancelling validate task");
                        _loginViewModel.LoginErrorMessage = "Login timed out, please try again";
                        _loginViewModel.LoginInProgress = false;
                    }

                    // On failure the view model is reset first, then the error text is chosen from
                    // its message and the connection state.
                    if (!_loginViewModel.LoginSuccessful)
                    {
                        _log.DebugFormat("reset login view model");
                        _loginViewModel.UserCancelledLogin();

                        string errMsg = _loginViewModel.LoginErrorMessage;
                        int imageId = -1;

                        // A lost MCC connection is turned into a more specific message. With no
                        // profile connection it reports missing WiFi, or asks for a device reset
                        // if a WiFi connection is in progress. With no GPRS it reports a missing
                        // network. Otherwise it asks for a reset. imageId stays -1 unless a reset
                        // is asked for.
                        if (_loginViewModel.LoginErrorMessage == BaseMccDataHandler.NO_MCC_CONNECTION)
                        {
                            // no wifi connection
                            if (!_statusBarViewModel.IsCurrentProfileConnected)
                            {
                                errMsg = "No device or WiFi connection";

                                var iWifiService = ServiceContainer.Resolve<IWifiService>();
                                if (iWifiService.IsConnectionInProgress)
                                {
                                    errMsg = "Apologies... We appear to have lost connection.<br>Press and hold the power and volume down buttons to reset";
                                    imageId = Resource.Drawable.RestartDevice;
                                }
                            }
                            // no gprs connection
                            else if (!_statusBarViewModel.GprsStatus)
                            {
                                errMsg = "No network or phone connection";
                            }
                            else
                            {
                                errMsg = "Apologies... We appear to have lost connection.<br>Press and hold the power and volume down buttons to reset";
                                imageId = Resource.Drawable.RestartDevice;
                            }
                        }

                        _log.DebugFormat("Login Error - {0}", errMsg);

                        // The failure is raised as an alert through AlertViewModel rather than
                        // shown directly. The flags ask for the message to be shown and the app
                        // brought to the front, with one OK button.
                        Alert a = new Alert
                        {
                            AlertType = Alert.AlertTypes.LoginFailed,
                            MessageMain = errMsg,
                            Buttons =
                                {
                                    new Alert.Button(Alert.ButtonTypes.Ok)
                                },
                            AlertData = imageId,
                            ActionFlags =
                                Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.BringToFront
                        };

                        var alertViewModel = ServiceContainer.Resolve<AlertViewModel>();
                        alertViewModel.AddAlert(a);
                    }

                }
            );
        }

        /// <summary>
        /// Pushes the view model's state into the views on the UI thread. Each text is written only
        /// when it differs, so no extra TextChanged event feeds back into the view model.
        /// </summary>
        private void UpdateFromViewModel()
        {
            Activity.RunOnUiThread(() =>
            {
                // Shows an empty name if no profile is selected.
                _tvCurrentProfile.Text = _profilesViewModel.SelectedProfile?.Title ?? string.Empty;

                switch (_loginViewModel.LoginStep)
                {
                    case LoginStep.DriverID:
                        _tvLabel.Text = "Driver ID";
                        _tvUnit.Text = "";
                        if (_tvDriverID.Text != _loginViewModel.Username)
                        {
                            _tvDriverID.Text = _loginViewModel.Username;
                        }
                        break;

                    case LoginStep.PIN:
                        _tvLabel.Text = "Driver PIN";
                        _tvUnit.Text = "";
                        if (_tvDriverID.Text != _loginViewModel.Password)
                        {
                            _tvDriverID.Text = _loginViewModel.Password;
                        }
                        break;

                    case LoginStep.Odometer:
                    case LoginStep.LogoutOdometer:
                        _tvLabel.Text = "Odometer";
                        // A Distance that truncates to 0 shows Km, and any other value, such as 1,
                        // shows Miles.
                        _tvUnit.Text = (int)_statusBarViewModel.Distance == 0 ? "Km" : "Miles";
                        // Zero is shown as empty, so the keypad starts from a blank field.
                        string s = (_loginViewModel.Odometer == 0) ? string.Empty : _loginViewModel.Odometer.ToString();
                        if (_tvDriverID.Text != s)
                        {
                            _tvDriverID.Text = s;
                        }
                        break;
                }
            });
        }

        /// <summary>
        /// Moves the view switcher forward or back according to the enum order of the old and new
        /// steps, then records the new step. An unchanged step leaves the view alone.
        /// </summary>
        private void UpdateLoginStep()
        {
            _activity.RunOnUiThread(() =>
            {
                if (_currentStep > _loginViewModel.LoginStep)
                {
                    _viewSwitcher.ShowPrevious();
                }
                else if (_currentStep < _loginViewModel.LoginStep)
                {
                    _viewSwitcher.ShowNext();
                }
                _currentStep = _loginViewModel.LoginStep;
            });
        }
        /// <summary>
        /// Starts a pre-trip trip and opens TripActivity with ClearTop when the view model asks for
        /// one. The hosting activity is finished in either case.
        /// </summary>
        private void LoginComplete()
        {
            _log.InfoFormat("LoginComplete");
            if (_loginViewModel.ShowPreTrip)
            {
                ServiceContainer.Resolve<TripViewModel>().StartTrip(true);
                var intent = new Intent(_activity, typeof(TripActivity));
                intent.PutExtra("PreTrip", true);
                intent.SetFlags(ActivityFlags.ClearTop);
                StartActivity(intent);
            }

            Activity.Finish();
        }

        private void StartLogout()
        {
            // Logout is handed to the activity, with true passed as its flag.
            _activity.PerformLogout(true);
        }
    }
}
