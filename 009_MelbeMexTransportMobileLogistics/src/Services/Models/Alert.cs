/*
 * Holds the state of one driver alert: its kind, the actions it asks for, notification and
 * message-screen text, buttons, an optional timeout and speech text, along with the lifecycle that
 * ends it. A screen calls MessageDisplayed to start an optional one-shot timeout timer. A button
 * press, logout, notification click, cancel, completed action or the timeout then routes into
 * FinishAlert. FinishAlert raises OnAlertFinished and then drops every subscriber on both events,
 * so a later end path raises nothing unless someone subscribes again. The timer callback runs on a
 * thread-pool thread, so both events can be raised off the UI thread.
 */
using System.Collections.Generic;
using System.Threading;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    // This is the model that stores the state about Alert messages
    public class Alert
    {
        public delegate void AlertMessageDelegate(Alert alert);
        public delegate void AlertButtonClick(Alert alert, Button button);

        /// <summary>
        /// Bit flags combined with |, tested with HasFlag, so one alert can ask for several actions
        /// at once, e.g. PlaySpeech | ShowMessage = 0x0003.
        /// </summary>
        [System.Flags]
        public enum AlertActionFlags
        {
            None = 0x0000,
            PlaySpeech = 0x0001,
            ShowMessage = 0x0002,
            DeviceWakeUp = 0x0008,
            /// <summary>
            /// AlertModel holds back alerts with this flag while nobody is logged in, and
            /// DriverLoggedOut finishes them.
            /// </summary>
            LoginRequired = 0x0010,
            ShowAppScreen = 0x0020,         // Will show the app regardless of whether the MM is in foreground or background.
            BringToFront = 0x0040,          // Will bring the app to the front if ShowAppScreen was requested.
        }

        public enum AlertTypes
        {
            AutoLogoff,
            IapPrompt,
            StartBreak,
            BreakDue,
            FatigueCoverage,
            RetroBreakOnStart,
            AtFuelStation,
            NewDriverMessage,
            MDTState,
            TrackableAssetChange,
            TrackableAssetError,
            DriverPointsRuleBroken,
            LoginWhenMoving,
            NewSms,
            NewJob,
            ArrivePoiFarm,
            ArrivePoiHazard,
            ArrivePoilevelCrossing,
            ArrivePoiMine,
            ArrivePoiRestStop,
            ArrivePoiFuelStation,
            IncomingPhoneCall,
            JobState,
            NewSafeJourneyPlan,
            NewSafeJourneyPlanMessage,
            DownloadReady,
            StartInstall,
            ConfigUpdated,
            Overspeed,
            LoginFailed,
            AssetAssociationWarning,
            AssetRemoved,
            StartInspection,
            ThirtPartyLogin,
            BreakStopped,
            JobsDriverLogin,
            SelectBarCodeJob,
            CreateNewJob,
            PassengerJobIncomplete,
            BusPassengerError,
            BusBarCodePassengerAdded,
            DriverSelectLeg,
            RepeatBarCode,
            PassengerBarCodePassengerAdded,
            LogoutNotAllowed,
            DriverPointsReinstated,
            DriverPointInteraction
        }

        public enum ButtonTypes
        {
            Ok,
            Cancel,
            Read,
            Later,
            Yes,
            No,
            Detail,
            Phone,
            Mass,
            Fuel
        }

        /// <summary>
        /// Describes one button on the alert screen; the constructor derives its caption and its
        /// share of screen width in each orientation from the button type alone, and Image stays 0
        /// unless the caller sets it.
        /// </summary>
        public class Button
        {
            public ButtonTypes ButtonType;
            public int Image;
            public string Text;

            public float WidthPercentInLand;
            public float WidthPercentInPort;

            public Button(ButtonTypes type)
            {
                ButtonType = type;
                Text = GetText(type);
                WidthPercentInLand = GetWidthPercentInLand(type);
                WidthPercentInPort = GetWidthPercentInPort(type);
            }

            /// <summary>
            /// Captions match the enum member names; a value outside the ten declared members
            /// yields an empty string.
            /// </summary>
            private string GetText(ButtonTypes type)
            {
                switch (type)
                {
                    case ButtonTypes.Ok:
                        return "Ok";
                    case ButtonTypes.Cancel:
                        return "Cancel";
                    case ButtonTypes.Read:
                        return "Read";
                    case ButtonTypes.Later:
                        return "Later";
                    case ButtonTypes.Yes:
                        return "Yes";
                    case ButtonTypes.No:
                        return "No";
                    case ButtonTypes.Detail:
                        return "Detail";
                    case ButtonTypes.Phone:
                        return "Phone";
                    case ButtonTypes.Fuel:
                        return "Fuel";
                    case ButtonTypes.Mass:
                        return "Mass";
                }
                return string.Empty;
            }

            // The size percent allocated must add up to not more than 100 of the screens width
            private float GetWidthPercentInLand(ButtonTypes type)
            {
                // Landscape widths are 15 for the short answers, 20 for Read, Later and Phone, and
                // 25 for Cancel and Detail; e.g. Ok plus Cancel take 15 + 25 = 40 percent. Every
                // ButtonTypes member has a case, so the fallback of 1 only applies to values cast
                // from outside the enum.
                switch (type)
                {
                    case ButtonTypes.Ok:
                    case ButtonTypes.No:
                    case ButtonTypes.Yes:
                    case ButtonTypes.Fuel:
                    case ButtonTypes.Mass:
                        return 15;

                    case ButtonTypes.Cancel:
                    case ButtonTypes.Detail:
                        return 25;

                    case ButtonTypes.Read:
                    case ButtonTypes.Later:
                    case ButtonTypes.Phone:
                        return 20;
                }
                return 1;
            }

            // The size percent allocated must add up to not more than 100 of the screens width
            private float GetWidthPercentInPort(ButtonTypes type)
            {
                // Portrait widths are 25 or 35 percent; e.g. Yes, No and Detail together take 25 +
                // 25 + 35 = 85 percent, inside the 100 limit. The fallback of 1 again only applies
                // to values outside the enum.
                switch (type)
                {
                    case ButtonTypes.Ok:
                    case ButtonTypes.Yes:
                    case ButtonTypes.No:
                    case ButtonTypes.Fuel:
                    case ButtonTypes.Mass:
                        return 25;

                    case ButtonTypes.Cancel:
                    case ButtonTypes.Read:
                    case ButtonTypes.Later:
                    case ButtonTypes.Detail:
                    case ButtonTypes.Phone:
                        return 35;
                }
                return 1;
            }
        }

        public int Id { get; set; }
        public AlertTypes AlertType { get; set; }
        public AlertActionFlags ActionFlags { get; set; }
        public string NotificationTitle { get; set; }
        public string NotificationContent { get; set; }
        public int NotificationCount { get; set; }

        public string MessageMain { get; set; }
        public string MessageSupp { get; set; }
        /// <summary>
        /// The constructor creates this list empty, so it is not null unless a caller replaces it.
        /// </summary>
        public List<Button> Buttons { get; set; }
        /// <summary>
        /// MessageDisplayed starts the timer only when this is above zero and MessageScreenTimedout
        /// is true.
        /// </summary>
        public int MessageScreenTimeoutSeconds { get; set; }
        public bool DisableBackButton { get; set; }
        public bool MessageScreenTimedout { get; set; }
        /// <summary>
        /// Null means the timeout names no default button.
        /// </summary>
        public ButtonTypes? MessageScreenTimeoutDefaultButton { get; set; }

        /// <summary>
        /// Free-form payload for whoever handles the alert; nothing in this class reads it.
        /// </summary>
        public object AlertData { get; set; }
        public string Speech { get; set; }
        /// <summary>
        /// AlertModel.AddAlert sets this after requesting speech for a non-blank Speech string.
        /// </summary>
        public bool SpeechPlayed { get; set; }
        /// <summary>
        /// Defaults: no action flags, a notification count of 1 and an empty button list.
        /// </summary>
        public Alert()
        {
            ActionFlags = AlertActionFlags.None;
            NotificationCount = 1;
            Buttons = new List<Button>();
        }

        // Events that subscribers can use to determine state changes
        public event AlertMessageDelegate OnMessageScreenTimeout;
        public event AlertMessageDelegate OnAlertFinished;

        /// <summary>
        /// Checked by the timer callback, so a callback already queued when a button was pressed
        /// does not raise the timeout.
        /// </summary>
        private bool _buttonPressed;
        /// <summary>
        /// One-shot System.Threading.Timer; ButtonPressed, DriverLoggedOut, AlertCancelled and the
        /// callback itself dispose it and set it to null.
        /// </summary>
        private Timer _messageTimer;

        public void MessageDisplayed()
        {
            // Start the timer to wait for a response.
            if (MessageScreenTimedout && MessageScreenTimeoutSeconds > 0)
            {
                // A period of -1 (Timeout.Infinite) makes the timer fire once; e.g. 30 seconds
                // gives a due time of 30000 ms. The callback ignores its state, so null is passed.
                _messageTimer = new Timer(ScreenTimerFinished, null, MessageScreenTimeoutSeconds * 1000, -1);
            }
        }

        public void ButtonPressed()
        {
            // Any button ends the alert; the timer is stopped first so it cannot raise a timeout
            // after the answer.
            _buttonPressed = true;
            if (_messageTimer != null)
            {
                _messageTimer.Dispose();
                _messageTimer = null;
            }
            FinishAlert();
        }

        /// <summary>
        /// Stops the timeout on logout, but only finishes alerts that need a login; the others stay
        /// pending with no timer running.
        /// </summary>
        public void DriverLoggedOut()
        {
            if (_messageTimer != null)
            {
                _messageTimer.Dispose();
                _messageTimer = null;
            }

            if (ActionFlags.HasFlag(AlertActionFlags.LoginRequired))
            {
                FinishAlert();
            }
        }

        /// <summary>
        /// When ShowMessage is set the click does nothing here, leaving a button, the timeout or a
        /// cancel to end the alert; otherwise the click finishes it.
        /// </summary>
        public void NotificaitonClicked()
        {
            if (!ActionFlags.HasFlag(AlertActionFlags.ShowMessage))
            {
                FinishAlert();
            }
        }

        /// <summary>
        /// Passing false ends the alert silently: the timer stops and subscribers are removed
        /// without OnAlertFinished being raised. AlertModel does this when a newer alert of the
        /// same type replaces this one.
        /// </summary>
        public void AlertCancelled(bool fireAlertFinished = true)
        {
            if (_messageTimer != null)
            {
                _messageTimer.Dispose();
                _messageTimer = null;
            }
            FinishAlert(fireAlertFinished);
        }

        /// <summary>
        /// Finishes without touching the timer, so a running timer can still call back; by then
        /// FinishAlert has cleared both events, so the callback raises nothing.
        /// </summary>
        public void AlertActionComplete()
        {
            FinishAlert();
        }

        /// <summary>
        /// If no one subscribed to OnMessageScreenTimeout, only the timer is released and the alert
        /// is left unfinished.
        /// </summary>
        private void ScreenTimerFinished(object state)
        {
            if (_messageTimer != null)
            {
                _messageTimer.Dispose();
                _messageTimer = null;
            }
            if (!_buttonPressed && OnMessageScreenTimeout != null)
            {
                // Timeout occurred.
                OnMessageScreenTimeout(this);
                FinishAlert();
            }
        }

        /// <summary>
        /// Raises OnAlertFinished first unless suppressed, then clears both events. Because
        /// subscribers are gone afterwards, a second call raises nothing, so one subscriber is not
        /// told twice.
        /// </summary>
        private void FinishAlert(bool fireAlertFinished = true)
        {
            if (fireAlertFinished && OnAlertFinished != null)
            {
                OnAlertFinished(this);
            }

            // Clear out any handlers that were give to us.
            if (OnAlertFinished != null)
            {
                OnAlertFinished = null;
            }

            if (OnMessageScreenTimeout != null)
            {
                OnMessageScreenTimeout = null;
            }
        }
    }
}
