/*
 * Keeps the queue of live alerts and decides which one the app presents. AddAlert replaces
 * existing alerts of the same type, numbers and hooks the new one, plays its speech, and shows it
 * only if no earlier displayable alert is waiting. When an alert finishes, Alert_OnAlertFinished
 * removes it and DisplayNextAlert presents the next. GetFirstAlert sets the order: the lowest Id
 * among alerts that show a message or app screen and whose login requirement is met now. Run must
 * be called to follow login changes. AddAlert, the Find methods and DisplayNextAlert take
 * _syncLock.
 */
using System.Collections.Generic;
using System.Linq;
using log4net;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    // This is a list of all the alert messages.
    public class AlertModel : BaseModel, IRunnable
    {
        private static ILog _log = LogManager.GetLogger(typeof(AlertModel));

        /// <summary>
        /// Raised synchronously inside AddAlert while _syncLock is held, before speech and the
        /// display decision.
        /// </summary>
        public event Alert.AlertMessageDelegate OnAlertAdded;
        public event Alert.AlertMessageDelegate OnDisplayAlertMessage;                // Show the alert signal the app to show the user
        public event Alert.AlertMessageDelegate OnAlertFinished;
        /// <summary>
        /// Raised through Alert_OnAlertTextToSpeech when an added alert has non-blank Speech.
        /// </summary>
        public event Alert.AlertMessageDelegate OnAlertTextToSpeech;
        /// <summary>
        /// Asks the app to come forward or open an alert's app screen; appDisplayed keeps AddAlert
        /// from raising it twice for the same new alert.
        /// </summary>
        public event Alert.AlertMessageDelegate OnAlertAction;

        private readonly List<Alert> _alerts;
        /// <summary>
        /// Returns the internal list itself, not a copy, and takes no lock.
        /// </summary>
        public List<Alert> Alerts { get { return _alerts; } }
        private readonly object _syncLock = new object();
        /// <summary>
        /// Increases with each added alert, so ordering by Id in GetFirstAlert is oldest first.
        /// </summary>
        private int _nextAlertId;

        public AlertModel()
        {
            _alerts = new List<Alert>();
        }

        /// <summary>
        /// With cancelExisting false, alerts of one type can queue side by side, though
        /// Alert_OnAlertFinished cancels the rest once any of them finishes.
        /// </summary>
        public void AddAlert(Alert newAlert, bool cancelExisting = true)
        {
            lock (_syncLock)
            {
                // If a duplicate is added, cancel the existing.
                if (cancelExisting)
                {
                    var duplicates = _alerts.Where(a => a.AlertType == newAlert.AlertType).ToList();
                    foreach (var existingAlert in duplicates)
                    {
                        // Cancelled with false so OnAlertFinished is not raised and
                        // Alert_OnAlertFinished does not run for the replaced alert; it is removed
                        // here directly instead.
                        existingAlert.AlertCancelled(false);
                        if (_alerts.Contains(existingAlert))
                        {
                            _alerts.Remove(existingAlert);
                        }
                    }
                }

                newAlert.Id = _nextAlertId++;
                newAlert.OnAlertFinished += Alert_OnAlertFinished;

                // Taken before the new alert is added, so null means no displayable alert is
                // waiting ahead of it. Example: a queued ShowMessage alert with Id 4 makes this
                // non-null, so a new alert with Id 5 only waits in the list.
                var firstAlert = GetFirstAlert();
                _alerts.Add(newAlert);

                if (OnAlertAdded != null)
                {
                    OnAlertAdded(newAlert);
                }

                // Speech if available
                if (!string.IsNullOrWhiteSpace(newAlert.Speech))
                {
                    // Speech is requested whether or not the alert is shown now, and without
                    // checking the PlaySpeech flag.
                    Alert_OnAlertTextToSpeech(newAlert);
                    newAlert.SpeechPlayed = true;
                }

                var appDisplayed = false;
                if (newAlert.ActionFlags.HasFlag(Alert.AlertActionFlags.BringToFront) && OnAlertAction != null)
                {
                    // Need to bring app to the front.
                    OnAlertAction(newAlert);
                    appDisplayed = true;
                }

                // Exact equality, not HasFlag: only alerts whose flags are DeviceWakeUp alone are
                // cancelled. Cancelling raises OnAlertFinished, which enters Alert_OnAlertFinished
                // on the same thread; C# lock is re-entrant for its owning thread, so that handler
                // removes the alert and moves on to the next one.
                if (newAlert.ActionFlags == Alert.AlertActionFlags.DeviceWakeUp)
                {
                    // This type of alert is no longer used and is obsolete. It is being kept in case any
                    // messages/alerts rely on this type as it was in the past used as a default.
                    newAlert.AlertCancelled();
                }
                else if (firstAlert == null)
                {
                    // If this is the only message show it.
                    if (newAlert.ActionFlags.HasFlag(Alert.AlertActionFlags.ShowMessage))
                    {
                        // The alert is shown unless it needs a login and nobody is logged in with
                        // MccLoginProvider; one held back here stays queued until a login triggers
                        // DisplayNextAlert.
                        var loginService = ServicesList.Instance["LoginService"] as Comms.LoginService;
                        var loggedIn = loginService != null && loginService.AnyUserLoggedIn("MccLoginProvider");
                        if (!newAlert.ActionFlags.HasFlag(Alert.AlertActionFlags.LoginRequired) ||
                            newAlert.ActionFlags.HasFlag(Alert.AlertActionFlags.LoginRequired) && loggedIn)
                        {
                            DisplayAlertMessage(newAlert);
                        }
                    }
                    else if (newAlert.ActionFlags.HasFlag(Alert.AlertActionFlags.ShowAppScreen) && OnAlertAction != null && !appDisplayed)
                    {
                        // No messages to prefix the alert so just show it.
                        OnAlertAction(newAlert);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no alert has that Id, including one that has already finished and been
        /// removed.
        /// </summary>
        public Alert FindAlertWithId(int id)
        {
            lock (_syncLock)
            {
                return _alerts.FirstOrDefault(a => a.Id == id);
            }
        }

        /// <summary>
        /// Returns an array snapshot, so callers can iterate it while the list changes.
        /// </summary>
        public Alert[] FindAlerts(Alert.AlertTypes alertType)
        {
            lock (_syncLock)
            {
                return _alerts.Where(a => a.AlertType == alertType).ToArray();
            }
        }

        /// <summary>
        /// Returns a new list of alerts of the six ArrivePoi types.
        /// </summary>
        public List<Alert> FindPoiAlerts()
        {
            lock (_syncLock)
            {
                return _alerts.Where(alert =>
                    alert.AlertType == Alert.AlertTypes.ArrivePoiFarm ||
                    alert.AlertType == Alert.AlertTypes.ArrivePoiFuelStation ||
                    alert.AlertType == Alert.AlertTypes.ArrivePoiHazard ||
                    alert.AlertType == Alert.AlertTypes.ArrivePoilevelCrossing ||
                    alert.AlertType == Alert.AlertTypes.ArrivePoiMine ||
                    alert.AlertType == Alert.AlertTypes.ArrivePoiRestStop).ToList();
            }
        }

        private void LoginServiceLoginStatusChanged(string providerName, Comms.LoginResult result)
        {
            // Only successful changes for MccLoginProvider count: any kind of logout ends every
            // login-bound alert, while a login or cached login tries the next alert. FindAll
            // returns a copy, so alerts leaving _alerts as they finish do not disturb the loop.
            if (providerName.Equals("MccLoginProvider") && result.IsStatusChangeSuccessful
                    && (result.Status == Comms.LoginStatus.ForcedLoggedOut ||
                         result.Status == Comms.LoginStatus.ForcedLoggedOutBase ||
                         result.Status == Comms.LoginStatus.LoggedOut))
            {
                // Cancel any alert that requires login.
                foreach (var alert in _alerts.FindAll(AlertThatRequiresALogin))
                {
                    alert.DriverLoggedOut();
                }
            }
            else if (providerName.Equals("MccLoginProvider") && result.IsStatusChangeSuccessful
                    && (result.Status == Comms.LoginStatus.CachedLogin || result.Status == Comms.LoginStatus.LoggedIn))
            {
                DisplayNextAlert();
            }
        }

        private bool AlertThatRequiresALogin(Alert a)
        {
            return a.ActionFlags.HasFlag(Alert.AlertActionFlags.LoginRequired);
        }

        /// <summary>
        /// Besides removing the finished alert, this silently cancels and removes every other alert
        /// of its type, so one finish clears that type. DisplayNextAlert runs after this method's
        /// lock block and takes the lock itself.
        /// </summary>
        private void Alert_OnAlertFinished(Alert alert)
        {
            lock (_syncLock)
            {
                // The alert has finished one way or another so remove it from local list
                alert.OnAlertFinished -= Alert_OnAlertFinished;
                if (_alerts.Contains(alert))
                {
                    _alerts.Remove(alert);
                }

                var duplicates = _alerts.Where(a => a.AlertType == alert.AlertType && alert.Id != a.Id).ToList();
                foreach (var duplicate in duplicates)
                {
                    duplicate.AlertCancelled(false);
                    if (_alerts.Contains(duplicate))
                    {
                        _alerts.Remove(duplicate);
                    }
                }
            }
            DisplayNextAlert();
        }

        public void Run()
        {
            (ServicesList.Instance["LoginService"] as Comms.LoginService).OnLoginStatusChanged += LoginServiceLoginStatusChanged;
        }

        /// <summary>
        /// Presents the alert GetFirstAlert picks: a message screen through OnDisplayAlertMessage
        /// when it has ShowMessage, otherwise OnAlertAction. The same alert can be presented again
        /// if it is still first, e.g. after a second login.
        /// </summary>
        public void DisplayNextAlert()
        {
            lock (_syncLock)
            {
                if (_alerts.Count > 0)
                {
                    var firstAlert = GetFirstAlert();
                    if (firstAlert != null)
                    {
                        if (firstAlert.ActionFlags.HasFlag(Alert.AlertActionFlags.ShowMessage))
                        {
                            var loginService = ServicesList.Instance["LoginService"] as Comms.LoginService;
                            var loggedIn = loginService != null && loginService.AnyUserLoggedIn("MccLoginProvider");
                            if (!firstAlert.ActionFlags.HasFlag(Alert.AlertActionFlags.LoginRequired) ||
                                firstAlert.ActionFlags.HasFlag(Alert.AlertActionFlags.LoginRequired) && loggedIn)
                            {
                                DisplayAlertMessage(firstAlert);
                            }
                        }
                        else if (OnAlertAction != null)
                        {
                            OnAlertAction(firstAlert);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks neither the queue nor the login state.
        /// </summary>
        public void DisplayAlertMessage(Alert alert)
        {
            if (OnDisplayAlertMessage != null)
            {
                OnDisplayAlertMessage(alert);
            }
        }

        public void Alert_OnAlertTextToSpeech(Alert alert)
        {
            if (OnAlertTextToSpeech != null)
            {
                OnAlertTextToSpeech(alert);
            }
        }

        /// <summary>
        /// Takes no lock; AddAlert and DisplayNextAlert call it while holding _syncLock. Example:
        /// with Id 3 needing login and showing a message, and Id 5 showing an app screen without
        /// login, it returns Id 5 while nobody is logged in and Id 3 once someone is. Alerts with
        /// neither ShowMessage nor ShowAppScreen are never returned.
        /// </summary>
        public Alert GetFirstAlert()
        {
            var loginService = ServicesList.Instance["LoginService"] as Comms.LoginService;
            var loggedIn = loginService != null && loginService.AnyUserLoggedIn("MccLoginProvider");
            return _alerts.Where(a => (a.ActionFlags.HasFlag(Alert.AlertActionFlags.ShowMessage) || a.ActionFlags.HasFlag(Alert.AlertActionFlags.ShowAppScreen))
                                       && (a.ActionFlags.HasFlag(Alert.AlertActionFlags.LoginRequired) &&
                                           loggedIn || !a.ActionFlags.HasFlag(Alert.AlertActionFlags.LoginRequired))).OrderBy(a => a.Id).FirstOrDefault();
        }
    }
}
