/*
 * Bridges the running logistics session's alert model to the UI layer: events from that model are
 * relayed through this view model's own events, and user responses to alerts are routed to the
 * view models that own each kind of alert. The model and the speaker are picked up when the
 * logistics state becomes Running and dropped when it becomes Idle, by listening to the logistics
 * view model's property changes. Speech requests go out as events for a listener to play. Volume
 * and raw sound calls go straight to the session's speaker and do nothing, or report zero or
 * false, when there is none.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.Services;
using Android.Graphics;
using Android.OS;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class AlertViewModel : ViewModelBase
    {
        /// <summary>
        /// Resolved once in the constructor; its PropertyChanged subscription drives all later
        /// model and speaker swaps.
        /// </summary>
        private readonly LogisticsViewModel _logisticsViewModel;
        /// <summary>
        /// Null until the logistics state is Running; FindAlert and AddAlert read it without a null
        /// check, so they need a Running session.
        /// </summary>
        private AlertModel _alertModel;

        /// <summary>
        /// Taken from the current Logistics in InitialiseModel; null means no volume control and no
        /// direct sound playback.
        /// </summary>
        Speaker4000 _speaker;

        #region Properties

        public Alert FirstDisplayAlert
        {
            get
            {
                try
                {
                    // Any exception from the model is swallowed here and treated the same as
                    // having no alert.
                    return _alertModel == null ? null : _alertModel.GetFirstAlert();
                }
                catch
                {
                    return null;
                }
            }
        }

        public new event Alert.AlertMessageDelegate OnDisplayAlertMessage;

        public new event Alert.AlertMessageDelegate OnAlertFinished;

        public new event Alert.AlertMessageDelegate OnAlertTextToSpeech;

        public new event Alert.AlertMessageDelegate OnAlertAction;

        public delegate void PlaySpeechDelegate(string message, bool stopExisting);

        public event PlaySpeechDelegate OnPlaySpeech;

        public event PlaySpeechDelegate OnForcePlaySpeech;

        public int AlertVolumeMax
        {
            get
            {
                // Without a speaker the maximum reads as 0, so a volume range built from it
                // collapses to zero.
                if (_speaker != null)
                {
                    return _speaker.MaxVolumeLevel;
                }
                else
                {
                    return 0;
                }
            }
        }

        public int AlertVolume
        {
            get
            {
                if (_speaker != null)
                {
                    return _speaker.Volume;
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                // Writes to Volume are silently dropped while no speaker is attached.
                if (_speaker != null)
                {
                    _speaker.Volume = value;
                }
            }
        }

        public Dictionary<string, string> CurrentSpeechBeingPlayed { get; set; }

        public bool AlertFragmentBeingRemoved { get; set; }

        #endregion


        public AlertViewModel()
        {
            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

            // Only a session that is already Running is bound here; otherwise the first binding
            // waits for a state-change event.
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                // Assigning the field first means InitialiseModel detaches its handlers from this
                // same model and then attaches them again, so each handler ends up attached once.
                _alertModel = _logisticsViewModel.Logistics.AlertModel;
                InitialiseModel(_logisticsViewModel.Logistics.AlertModel);
            }

            CurrentSpeechBeingPlayed = new Dictionary<string, string>();
        }

        /// <summary>
        /// Performs the follow-up action that belongs to the alert's type. The alert is then told
        /// its button was pressed, except when the call comes from a timeout. A null alert is
        /// ignored.
        /// </summary>
        public void ProcessButtonClick(Alert alert, Alert.ButtonTypes buttonType, bool dueToTimeout)
        {
            if (alert != null)
            {
                switch (alert.AlertType)
                {
                    case Alert.AlertTypes.NewJob:
                        var jvm = ServiceContainer.Resolve<JobsViewModel>();
                        // A new job is auto-selected only when exactly one job is unread; with two
                        // or more, the user picks one.
                        if (buttonType == Alert.ButtonTypes.Read && jvm.UnreadJobsCount == 1)
                        {
                            jvm.SelectedJob = jvm.FirstUnreadJob;
                        }
                        break;
                    case Alert.AlertTypes.NewSafeJourneyPlan:
                    case Alert.AlertTypes.NewSafeJourneyPlanMessage:
                        if (buttonType == Alert.ButtonTypes.Read)
                        {
                            var sjp = ServiceContainer.Resolve<SafeJourneyViewModel>();
                            // These alert types must carry a boxed int plan id in AlertData; any
                            // other value makes the cast throw.
                            var sjpId = (int)alert.AlertData;
                            // If no plan matches the id, FirstOrDefault gives null and the
                            // selection is cleared.
                            var sjpToDisplay = sjp.SafeJourneyPlanList.Where((n) => n.SjpId == sjpId).FirstOrDefault();
                            sjp.SelectedSJP = sjpToDisplay;
                        }
                        break;
                    case Alert.AlertTypes.DownloadReady:
                        {
                            var uvm = ServiceContainer.Resolve<CheckForUpdatesViewModel>();
                            uvm.UserConfirmDownloadToStart(buttonType == Alert.ButtonTypes.Yes);
                            break;
                        }
                    case Alert.AlertTypes.StartInstall:
                        {
                            var uvm = ServiceContainer.Resolve<CheckForUpdatesViewModel>();
                            uvm.UserConfirmInstallToStart(buttonType == Alert.ButtonTypes.Yes);
                            break;
                        }
                    case Alert.AlertTypes.CreateNewJob:
                        // Declining releases the scanned bar code through BarCodeUsed(null).
                        // Accepting either uses the only template or asks the user to choose one.
                        if (buttonType == Alert.ButtonTypes.No)
                        {
                            ServiceContainer.Resolve<JobsViewModel>().JobsModel.BarCodeUsed(null);
                        }
                        else
                        {
                            var ttd = ServiceContainer.Resolve<CreateNewJobViewModel>();
                            // With exactly one template it is selected directly; with none or
                            // several, the template question is asked instead.
                            if (ttd.JobTemplates.Count == 1)
                            {
                                ttd.SelectedJobTemplate = ttd.JobTemplates[0];
                            }
                            else
                            {
                                ttd.QuestionToAsk = CreateNewJobViewModel.CreateNewJobQuestions.SelectTemplate;
                            }
                        }
                        break;
                    case Alert.AlertTypes.SelectBarCodeJob:
                        if (buttonType == Alert.ButtonTypes.Yes)
                        {
                            ServiceContainer.Resolve<JobsViewModel>().AskSingleQuestion(JobsViewModel.JobQuestions.SelectBarCodeJob);
                        }
                        else
                        {
                            ServiceContainer.Resolve<JobsViewModel>().JobsModel.BarCodeUsed(null);
                        }
                        break;
                    case Alert.AlertTypes.DriverSelectLeg:
                        if (buttonType == Alert.ButtonTypes.Yes)
                        {
                            ServiceContainer.Resolve<BusJobViewModel>().QuestionToAsk = BusJobViewModel.BusJobQuestions.SelectStop;
                        }
                        else
                        {
                            //No as scanned in wrong leg id, so remove from used bar code list
                            ServiceContainer.Resolve<JobsViewModel>().JobsModel.BarCodeUsed(null);
                        }
                        break;
                    case Alert.AlertTypes.RepeatBarCode:
                        if (buttonType == Alert.ButtonTypes.Yes)
                        {
                            ServiceContainer.Resolve<PassengerJobViewModel>().UseRepeatBarCode();
                        }
                        else
                        {
                            ServiceContainer.Resolve<PassengerJobViewModel>().CancelRepeatBarCode();
                        }
                        break;
                    // These three types need no follow-up here, but they still reach the
                    // ButtonPressed call below.
                    case Alert.AlertTypes.PassengerJobIncomplete:
                        {
                            break;
                        }
                    case Alert.AlertTypes.BusPassengerError:
                        {
                            break;
                        }
                    case Alert.AlertTypes.BusBarCodePassengerAdded:
                        {
                            break;
                        }
                }
                // A timed-out alert is not marked as button-pressed.
                if (dueToTimeout == false)
                {
                    alert.ButtonPressed();
                }
            }
        }

        public Alert FindAlert(Alert.AlertTypes type)
        {
            return _alertModel.Alerts.FirstOrDefault((a) => a.AlertType == type);
        }

        public Alert FindAlert(int alertID)
        {
            return _alertModel.Alerts.FirstOrDefault((a) => a.Id == alertID);
        }

        /// <summary>
        /// Playback depends on a subscriber to OnPlaySpeech; with none attached, the message is
        /// dropped.
        /// </summary>
        public void PlaySpeech(string message, bool stopExisting = true)
        {
            if (OnPlaySpeech != null)
            {
                OnPlaySpeech(message, stopExisting);
            }
        }

        /// <summary>
        /// The return value tells the caller whether the sound reached a speaker, so the caller can
        /// fall back to another output when false.
        /// </summary>
        public bool PlayOn4000Speaker(byte[] sound)
        {
            if (_speaker != null)
            {
                _speaker.PlaySound(sound);

                return true;
            }
            else
            {
                return false;
            }

        }
        /// <summary>
        /// Uses a separate event from PlaySpeech, so a listener can play this speech without the
        /// hardware and settings check that alert speech goes through.
        /// </summary>
        public void ForceSpeechPlayedOnDevice(string speech, bool stopExisting = true)
        {
            if (OnForcePlaySpeech != null)
            {
                OnForcePlaySpeech(speech, stopExisting);
            }
        }

        /// <summary>
        /// Re-raises the display event for the oldest pending alert so an alert hidden during a
        /// call is shown again. Nothing happens when there are no alerts or no listeners.
        /// </summary>
        public void PhoneCallFinishedDisplayAlertIfRequired()
        {
            if (FirstDisplayAlert != null)
            {
                if (OnDisplayAlertMessage != null)
                {
                    OnDisplayAlertMessage(FirstDisplayAlert);
                }
            }
        }


        public void AddAlert(Alert a)
        {
            _alertModel.AddAlert(a, true);
        }


        /// <summary>
        /// Writes the speaker's current Volume back through its setter. Any exception from that is
        /// ignored.
        /// </summary>
        public void ResetVolume()
        {
            if (_speaker != null)
            {
                try
                {
                    _speaker.Volume = _speaker.Volume;
                }
                catch { }
            }
        }

        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
                {
                    // States other than Running and Idle leave the current model and speaker in
                    // place.
                    InitialiseModel(_logisticsViewModel.Logistics.AlertModel);
                }
                else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Idle)
                {
                    InitialiseModel(null);
                }
            }
        }
    
        /// <summary>
        /// Moves the four event handlers from the old model to the new one, so no more than one
        /// model feeds these events at a time. A null model leaves everything detached.
        /// </summary>
        private void InitialiseModel(AlertModel model)
        {
            if (_alertModel != null)
            {
                _alertModel.OnDisplayAlertMessage -= AlertModel_OnDisplayAlertMessage;
                _alertModel.OnAlertFinished -= AlertModel_OnAlertFinish;
                _alertModel.OnAlertTextToSpeech -= AlertModel_OnAlertTextToSpeech;
                _alertModel.OnAlertAction -= AlertModel_OnAlertAction;
            }

            _alertModel = model;

            if (_alertModel != null)
            {
                _alertModel.OnDisplayAlertMessage += AlertModel_OnDisplayAlertMessage;
                _alertModel.OnAlertFinished += AlertModel_OnAlertFinish;
                _alertModel.OnAlertTextToSpeech += AlertModel_OnAlertTextToSpeech;
                _alertModel.OnAlertAction += AlertModel_OnAlertAction;


            }

            // The speaker follows the Logistics object, not the model argument, so it stays set
            // even when the model is cleared, for as long as Logistics is not null.
            if (_logisticsViewModel.Logistics != null)
            {
                _speaker = _logisticsViewModel.Logistics.Speaker;
            }
            else
            {
                _speaker = null;
            }
            
        }

        private void AlertModel_OnDisplayAlertMessage(Alert alert)
        {
            if (OnDisplayAlertMessage != null)
            {
                OnDisplayAlertMessage(alert);
            }
        }

        private void AlertModel_OnAlertFinish(Alert alert)
        {
            if (OnAlertFinished != null)
            {
                OnAlertFinished(alert);
            }
        }

        private void AlertModel_OnAlertTextToSpeech(Alert alert)
        {
            // Each alert is spoken at most once and only if it has non-blank speech text.
            if (!alert.SpeechPlayed && !string.IsNullOrWhiteSpace(alert.Speech))
            {
                // DriverMate always speaks. NautizCs4 speaks only when the AlertSound setting is
                // on. Other hardware never speaks here.
                if (ServiceContainer.Hardware == HardwareType.DriverMate || (ServiceContainer.Hardware == HardwareType.NautizCs4 && ServiceContainer.Resolve<AppSettingsViewModel>().Settings.AlertSound))
                {
                    PlaySpeech(alert.Speech);
                }

                // The alert is marked as played even when the hardware check skipped it, so it is
                // not tried again later.
                alert.SpeechPlayed = true;
            }
            
        }

        private void AlertModel_OnAlertAction(Alert alert)
        {
            // Incoming phone calls also switch the summary screen to the phone notification before
            // the event is passed on.
            if (alert.AlertType == Alert.AlertTypes.IncomingPhoneCall)
            {
                ServiceContainer.Resolve<SummaryViewModel>().ShowNotification = SummaryViewModel.ShowNotifications.ShowPhone;
            }
            if (OnAlertAction != null)
            {
                OnAlertAction(alert);
            }
        }
    }
}
