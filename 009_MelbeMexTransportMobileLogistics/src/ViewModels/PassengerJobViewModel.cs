/*
 * Drives the screen for one passenger transport job, keeping a bound ShellPassengerJob in step
 * with the jobs model's current job and turning driver actions into calls on that job.
 * InitialiseModel attaches to the jobs model while logistics is running, and CurrentJobChanged
 * moves the job event handlers onto each new current job, which in turn sets PassengerJob and
 * rebuilds the manifest list. One-off prompts go through AskSingleQuestion to the shared
 * QuestionsViewModel. SingleQuestionAnswered casts each answer's question id back to
 * PassengerJobQuestions and either applies it or sets QuestionToAsk to chain the next prompt. The
 * SelectedPassenger fields act as an edit buffer that SaveSelectedPassenger and AddNewPassenger
 * write back.
 */
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Jobs = MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using Lists = MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class PassengerJobViewModel : ViewModelBase
    {
        /// <summary>
        /// Each value is used as the QuestionItem id in AskSingleQuestion and is cast back in
        /// SingleQuestionAnswered, so the numbers must stay distinct. None (-1) means no question
        /// is pending.
        /// </summary>
        public enum PassengerJobQuestions
        {
            None = -1,
            StopName = 0,
            StopAddress,
            BoardOrDisembark,
            SelectPassengerToBoard,
            SelectPassengerToDisembark,
            DisembarkAllPassengers,
            SelectStop,
            NewPassengerToBoard,
            PassengerName,
            PassengerRef,
            PassengerOrganisation
        }

        private LogisticsViewModel _logisticsViewModel;
        private JobsModel _jobsModel;
        /// <summary>
        /// The job the view shows. It can differ from _currentJob, and the event handlers resync it
        /// by comparing dispatch ids.
        /// </summary>
        private ShellPassengerJob _passengerJob;
        /// <summary>
        /// The jobs model's current job, cast to ShellPassengerJob. The job event handlers are
        /// attached to this one, and it is null when the current job is of another type.
        /// </summary>
        private ShellPassengerJob _currentJob;
        /// <summary>
        /// Built by AskSingleQuestion for SelectPassengerToBoard and read again when that answer
        /// arrives, so it holds the choices from the last boarding prompt.
        /// </summary>
        private QuestionList _newPassengers;
        private PassengerStopLegAction _selectedPassenger;

        public ShellPassengerJob PassengerJob
        {
            get { return _passengerJob; }
            set
            {
                // Setting the job clears any leg the driver was browsing and rebuilds
                // ManifestPassengers from scratch.
                _passengerJob = value;
                // Reset the leg which is to be shown, this triggers the showing of the current stop again.
                ShowLegWhichIsNotCurrentLeg = null;
                ManifestPassengers.Clear();
                // Manifest rows are built only for manifest jobs. For other jobs
                // ManifestPassengers stays empty after the Clear.
                if (_passengerJob.PassengerManifestJob)
                {
                    foreach (Jobs.ILeg leg in _passengerJob.SummaryLegs)
                    {
                        PassengerStopLeg pLeg = leg as PassengerStopLeg;
                        if (pLeg != null)
                        {
                            // Created fresh for each leg, so one leg action id gives at most one
                            // row per leg. An id is only marked as used once its passenger is
                            // found, so a later duplicate action can still add the row if the
                            // first lookup failed.
                            List<int> actionsAlreadyUsed = new List<int>();
                            foreach (PassengerStopLegAction pAction in pLeg)
                            {
                                if (!actionsAlreadyUsed.Contains(pAction.LegActionId))
                                {
                                    // Reads the list that is already held locally. If it is not a
                                    // List, or the passenger id is missing from it, that action
                                    // gets no manifest row.
                                    List list = _logisticsViewModel.Logistics.ListModel.GetListNoDownload(pAction.PassengerListId) as List;
                                    if (list != null)
                                    {
                                        IListItem item = list.ListItems.FirstOrDefault(l => l.ItemId == pAction.PassengerId);
                                        if (item != null)
                                        {
                                            PassengerStopCompletedLegAction pCompleted = pLeg.GetCompletedLegActionWithId(pAction.LegActionId) as PassengerStopCompletedLegAction;
                                            ManifestPassengers.Add(new ManifestPassenger { PassengerLeg = pLeg, PassengerAction = pAction, PassengerCompletedAction = pCompleted, PassengerName = item.Name });
                                            actionsAlreadyUsed.Add(pAction.LegActionId);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Set when the driver views a leg other than the current stop, and null while the current
        /// stop is shown. Arrived, SingleQuestionAnswered and AddressLookupFinished all use it to
        /// decide which leg they act on.
        /// </summary>
        public Jobs.ILeg ShowLegWhichIsNotCurrentLeg
        {
            get;
            set;
        }

        /// <summary>
        /// This is the flag which the view interacts with to determain when a single question needs 
        /// to be asked. As the question is asked and answered using the QuestionsViewModel and
        /// therefore when an answer is returned or the question is cancelled this needs to be reset back
        /// to an unanswered state.
        /// </summary>
        public PassengerJobQuestions QuestionToAsk
        {
            get;
            set;
        }

        /// <summary>
        /// Despite being a getter, this has a side effect: when no job is current, it makes this
        /// job current and reports true. It reports false only when a different dispatch is
        /// current.
        /// </summary>
        private bool CheckIfCurrentJob
        {
            get
            {
                if (_jobsModel.CurrentJob == null)
                {
                    _jobsModel.CurrentJob = PassengerJob;
                    return true;
                }
                else if (_jobsModel.CurrentJob.Job.DispatchId == PassengerJob.Job.DispatchId)
                {
                    return true;
                }
                return false;
            }
        }

        public PassengerStopLegAction SelectedPassenger
        {
            get { return _selectedPassenger; }
            set
            {
                // Loads the edit fields from the chosen action and its completed action. A null
                // value instead primes the fields for a brand-new manual passenger.
                _selectedPassenger = value;
                if (_selectedPassenger != null)
                {
                    Jobs.ILeg leg = PassengerJob.Job.GetLegWithId(_selectedPassenger.LegId);
                    PassengerStopCompletedLegAction completedAction = leg.GetCompletedLegActionWithId(_selectedPassenger.LegActionId) as PassengerStopCompletedLegAction;
                    // "None" is the placeholder for no organisation. SaveSelectedPassenger and
                    // AddNewPassenger turn it back into an empty string.
                    SelectedPassengerOrganisation = "None";
                    // A positive OrganisationId means the organisation comes from a list, and that
                    // list's item name is shown. Otherwise any manually typed name is shown.
                    if (completedAction.OrganisationId > 0)
                    {
                        IListItem org = PassengerJob.GetOrganisationList(completedAction.OrganisationListId).ListItems.FirstOrDefault(l => l.ItemId == completedAction.OrganisationId);
                        if (org != null)
                        {
                            SelectedPassengerOrganisation = org.Name;
                        }
                    }
                    else if (!string.IsNullOrEmpty(completedAction.ManualOrganisationName))
                    {
                        SelectedPassengerOrganisation = completedAction.ManualOrganisationName;
                    }
                    SelectedPassengerManualName = _selectedPassenger.Title;
                    SelectedPassengerManualRef = completedAction.ManualExternalRef;
                    SelectedPassengerCanModify = true;
                    // Passengers on a completed leg, or taken from a passenger list (PassengerId >
                    // 0), are read-only.
                    if (leg.IsLegComplete || completedAction.PassengerId > 0)
                    {
                        SelectedPassengerCanModify = false;
                        if (!string.IsNullOrEmpty(completedAction.ManualExternalRef))
                        {
                            SelectedPassengerManualRef = completedAction.AutoExternalRef;
                        }
                    }
                    SelectedPassengerStopAction = _selectedPassenger.PassengerStopAction;
                    SelectedPassengerDisembarkAllowed = false;
                    // Disembarking is offered only for a boarding action on the current stop whose
                    // passenger is still on board, which is found by matching the leg action id in
                    // CurrentPassengers.
                    if (SelectedPassengerStopAction == PassengerStopAction.Board && PassengerJob.CurrentStop != null
                        && leg.LegId == PassengerJob.CurrentStop.LegId && PassengerJob.CurrentPassengers.FirstOrDefault(p => p.Action.LegActionId == _selectedPassenger.LegActionId) != null)
                    {
                        SelectedPassengerDisembarkAllowed = true;
                    }
                }
                else
                {
                    // Default labels share one number. For example, if GetNextPassengerNumber
                    // returns 4, the fields become "Passenger 4" and "Ref 4".
                    int nextPassengerNo = PassengerJob.GetNextPassengerNumber;
                    SelectedPassengerManualName = string.Format("Passenger {0}", nextPassengerNo);
                    SelectedPassengerManualRef = string.Format("Ref {0}", nextPassengerNo);
                    SelectedPassengerOrganisation = "None";
                    SelectedPassengerCanModify = true;
                    SelectedPassengerStopAction = PassengerStopAction.Board;
                    SelectedPassengerDisembarkAllowed = false;
                }
            }
        }

        public bool SelectedPassengerDisembarkAllowed
        {
            get;
            set;
        }

        public bool SelectedPassengerCanModify
        {
            get;
            set;
        }

        public string SelectedPassengerManualName
        {
            get;
            set;
        }

        public string SelectedPassengerManualRef
        {
            get;
            set;
        }

        public string SelectedPassengerOrganisation
        {
            get;
            set;
        }

        public PassengerStopAction SelectedPassengerStopAction
        {
            get;
            set;
        }

        /// <summary>
        /// One row per distinct passenger action across the summary legs of a manifest job. The
        /// PassengerJob setter refills it.
        /// </summary>
        public List<ManifestPassenger> ManifestPassengers
        {
            get;
            private set;
        }

        public PassengerJobViewModel()
        {
            // QuestionToAsk starts with no pending question. The model is attached right away, and
            // it is attached again whenever the logistics state changes.
            QuestionToAsk = PassengerJobQuestions.None;
            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;
            ManifestPassengers = new List<ManifestPassenger>();
            InitialiseModel();
        }

        /// <summary>
        /// Builds a one-question prompt for the given type and hands it to QuestionsViewModel, with
        /// SingleQuestionAnswered as the answer callback. None, NewPassengerToBoard and any unknown
        /// value reach default and return without prompting.
        /// </summary>
        public void AskSingleQuestion(PassengerJobQuestions jobQuestionType)
        {
            Lists.QuestionItem qi = null;
            string qiTitle = null;
            Lists.QuestionList sql = null;
            bool hideDecimalPoint = false;
            // Back and cancel handlers are set only for the two select-passenger prompts. All
            // other prompts pass null.
            OnSingleQuestionButtonPressed backButtonPressed = null;
            OnSingleQuestionButtonPressed cancelButtonPressed = null;

            switch (jobQuestionType)
            {
                case PassengerJobQuestions.StopName:
                    qiTitle = "Stop Name";
                    qi = new Lists.QuestionItem((int)jobQuestionType, "What is the stop's name?", Lists.QuestionTypes.FreeText);
                    break;
                case PassengerJobQuestions.StopAddress:
                    qiTitle = "Stop Address";
                    qi = new Lists.QuestionItem((int)jobQuestionType, "What is the stop's address?", Lists.QuestionTypes.FreeText);
                    break;
                case PassengerJobQuestions.BoardOrDisembark:
                    qiTitle = "Add Passenger";
                    qi = new Lists.QuestionItem((int)jobQuestionType, "Has the passenger boarded or disembarked?", Lists.QuestionTypes.SingleSelectCaptionsHorizontal);
                    sql = new Lists.QuestionList();
                    // The option ids 1 and 2 are the answer strings that SingleQuestionAnswered
                    // compares, where "1" means board.
                    sql.ListItems.Add(new Lists.ListItem(1, "Board"));
                    sql.ListItems.Add(new Lists.ListItem(2, "Disembark"));
                    break;
                case PassengerJobQuestions.DisembarkAllPassengers:
                    qiTitle = "Complete Job";
                    qi = new Lists.QuestionItem((int)jobQuestionType, "There are still passengers on board, If you wish to complete the job all passengers will be disembarked.\n Do you wish to continue?", Lists.QuestionTypes.Confirmation);
                    break;
                case PassengerJobQuestions.SelectStop:
                    qiTitle = "Select Stop";
                    qi = new Lists.QuestionItem((int)jobQuestionType, "Please select a stop to add new passengers to?", Lists.QuestionTypes.SingleSelectCaptionsHorizontal);
                    sql = new Lists.QuestionList();
                    // Each option's id is the leg id, so the answer can be parsed back with
                    // int.Parse and matched against the job's legs.
                    foreach (Jobs.ILeg jobLeg in PassengerJob.Job)
                    {
                        sql.ListItems.Add(new Lists.ListItem(jobLeg.LegId, string.Format("{0}\n{1}", jobLeg.Location.Name, jobLeg.Location.Address)));
                    }
                    break;
                case PassengerJobQuestions.SelectPassengerToBoard:
                    qiTitle = "Passenger Boarding";
                    qi = new Lists.QuestionItem((int)jobQuestionType, "Select the Passenger who boarded?", Lists.QuestionTypes.SingleSelectCaptionsHorizontal);
                    sql = new Lists.QuestionList();
                    // -1 is the option for "Add New Passenger". SingleQuestionAnswered checks for
                    // it before looking in _newPassengers.
                    sql.ListItems.Add(new Lists.ListItem(-1, "Add New Passenger"));
                    // Ids of passengers already on board from a list. AddOriginalPassengers leaves
                    // them out so nobody can be boarded twice.
                    List<int> originalPassengers = PassengerJob.CurrentPassengers.Where(p => p.Action.PassengerId > 0).Select(p => p.Action.PassengerId).ToList();
                    _newPassengers = new Lists.QuestionList();
                    // Records which passenger lists have already been added. The current stop's
                    // lists are added first, and a job-level list with the same id is then
                    // skipped.
                    List<Lists.ListId> restrictedLists = new List<Lists.ListId>();
                    foreach (PassengerListItem current in PassengerJob.CurrentStop.PassengerLists)
                    {
                        if (!restrictedLists.Contains(current.PassengerListId))
                        {
                            restrictedLists.Add(current.PassengerListId);
                            AddOriginalPassengers(current, originalPassengers);
                        }
                    }
                    foreach (PassengerListItem current2 in (PassengerJob.Job as PassengerJob).PassengerLists)
                    {
                        if (!restrictedLists.Contains(current2.PassengerListId))
                        {
                            restrictedLists.Add(current2.PassengerListId);
                            AddOriginalPassengers(current2, originalPassengers);
                        }
                    }
                    sql.ListItems.AddRange(_newPassengers.ListItems);
                    backButtonPressed = QuestionBackPressed;
                    cancelButtonPressed = QuestionCancelPressed;
                    break;
                case PassengerJobQuestions.SelectPassengerToDisembark:
                    qiTitle = "Passenger Disembark";
                    qi = new Lists.QuestionItem((int)jobQuestionType, "Select the Passenger who disembarked?", Lists.QuestionTypes.SingleSelectCaptionsHorizontal);
                    sql = new Lists.QuestionList();
                    foreach (CurrentPassenger current in PassengerJob.CurrentPassengers)
                    {
                        string name = current.Action.ManualPassengerName;
                        if (current.Action.PassengerId > 0)
                        {
                            foreach (IListItem p in PassengerJob.GetPassengerList(current.Action.PassengerListId).ListItems)
                            {
                                if (p.ItemId == current.Action.PassengerId)
                                {
                                    name = p.Name;
                                    break;
                                }
                            }
                        }
                        sql.ListItems.Add(new Lists.ListItem(current.Action.LegActionId, name));
                    }
                    backButtonPressed = QuestionBackPressed;
                    cancelButtonPressed = QuestionCancelPressed;
                    break;
                case PassengerJobQuestions.PassengerName:
                    qiTitle = "Passenger Name";
                    qi = new Lists.QuestionItem((int)jobQuestionType, "What is the passenger's name?", Lists.QuestionTypes.FreeText);
                    break;
                case PassengerJobQuestions.PassengerRef:
                    qiTitle = "Passenger Reference";
                    qi = new Lists.QuestionItem((int)jobQuestionType, "What is the passenger's reference?", Lists.QuestionTypes.FreeText);
                    break;
                case PassengerJobQuestions.PassengerOrganisation:
                    qiTitle = "Passenger Organisation";
                    qi = new Lists.QuestionItem((int)jobQuestionType, "What is the passenger's organisation?", Lists.QuestionTypes.FreeText);
                    break;
                default:
                    return;
            }
            // QuestionItem is built with a hard-coded 1 as its third argument. HideDecimalPoint is
            // always false here because no case changes it.
            Lists.QuestionList sql2 = sql;
            if (qi != null)
            {
                QuestionTag questionTag = new QuestionTag(qi, null, 1)
                {
                    QuestionTitle = qiTitle,
                    StandaloneQuestionList = sql2,
                    HideDecimalPoint = hideDecimalPoint
                };
                ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(questionTag, new OnSingleQuestionAnswered(SingleQuestionAnswered), backButtonPressed, cancelButtonPressed);
            }
        }

        /// <summary>
        /// Returns false without acting when another dispatch is the current job. Otherwise it
        /// records arrival either at the leg being browsed or at the current stop.
        /// </summary>
        public bool Arrived()
        {
            if (CheckIfCurrentJob)
            {
                // The current stop is completed before the manual arrival, so its open actions are
                // closed before the job moves to the chosen leg.
                if (ShowLegWhichIsNotCurrentLeg != null)
                {
                    // The current leg is complete, so force completion of remaining actions.
                    PassengerJob.CompleteCurrentStop();
                    // The driver is trying the manually set the current leg.
                    PassengerJob.ManualArriveAtLeg(ShowLegWhichIsNotCurrentLeg);
                }
                else
                {
                    PassengerJob.ManualArriveAtLeg(PassengerJob.CurrentStop);
                }
                return true;
            }
            return false;
        }

        public void StartAddNewStop()
        {
            // CheckIfCurrentJob may make this job current as a side effect, before the GPS check
            // runs.
            if (CheckIfCurrentJob)
            {
                if (_logisticsViewModel.Logistics.Gps != null)
                {
                    GpsLocation currentLocation = _logisticsViewModel.Logistics.Gps.LastLocation;
                    // A stop is created only when the last GPS fix lies outside every existing
                    // stop's area. Inside an area, the call does nothing and raises no error.
                    if (!PassengerJob.IsWithinStopsArea(currentLocation))
                    {
                        PassengerJob.CreateNewStop(currentLocation);
                    }
                }
                else
                {
                    throw new Exception("Can't create new stop without GPS");
                }
            }
            else
            {
                throw new Exception("Can't add passenger");
            }
        }

        /// <summary>
        /// Choosing the current stop clears the browse state, so the view falls back to the live
        /// stop. Calls made before a job is bound are ignored.
        /// </summary>
        public void ShowLeg(Jobs.ILeg leg)
        {
            if (PassengerJob != null)
            {
                if (PassengerJob.CurrentStop == null || PassengerJob.CurrentStop.LegId != leg.LegId)
                {
                    ShowLegWhichIsNotCurrentLeg = leg;
                }
                else
                {
                    ShowLegWhichIsNotCurrentLeg = null;
                }
            }
        }

        /// <summary>
        /// Finds the selected action among the passengers still on board and disembarks it by its
        /// external ref. If the passenger has already left, nothing happens.
        /// </summary>
        public void DisembarkSelectedPassenger()
        {
            CurrentPassenger cp = PassengerJob.CurrentPassengers.FirstOrDefault(p => p.Action.LegActionId == _selectedPassenger.LegActionId);
            if (cp != null)
            {
                PassengerJob.DisembarkPassenger(cp.ExternalRef);
            }
        }

        /// <summary>
        /// Writes the edit buffer back to the selected passenger's completed action. The "None"
        /// organisation placeholder is stored as an empty string, and the job then saves the
        /// change.
        /// </summary>
        public void SaveSelectedPassenger()
        {
            _selectedPassenger.Title = SelectedPassengerManualName;
            PassengerStopCompletedLegAction completed = PassengerJob.Job.GetLegWithId(_selectedPassenger.LegId).GetCompletedLegActionWithId(_selectedPassenger.LegActionId) as PassengerStopCompletedLegAction;
            completed.ManualPassengerName = SelectedPassengerManualName;
            completed.ManualExternalRef = SelectedPassengerManualRef;
            completed.ManualOrganisationName = SelectedPassengerOrganisation.Equals("None") ? string.Empty : SelectedPassengerOrganisation;
            PassengerJob.SaveUpdatedPassengerInfo();
        }

        /// <summary>
        /// Clears the pending question first, then creates a manual boarding from the edit fields,
        /// mapping "None" to no organisation.
        /// </summary>
        public void AddNewPassenger()
        {
            QuestionToAsk = PassengerJobQuestions.None;
            PassengerJob.CreateManualBoardAction(SelectedPassengerManualName, SelectedPassengerManualRef, SelectedPassengerOrganisation.Equals("None") ? string.Empty : SelectedPassengerOrganisation);
        }

        public void UseRepeatBarCode()
        {
            // Calls the event-wired current job, not the displayed PassengerJob.
            _currentJob.UseRepeatBarCode();
        }

        public void CancelRepeatBarCode()
        {
            _currentJob.CancelRepeatBarCode();
        }

        /// <summary>
        /// When attendance is incomplete, this queues an alert if an alert model exists and returns
        /// false in either case. It returns true only when all attendance is marked.
        /// </summary>
        public bool ManifestComplete()
        {
            if (!PassengerJob.AttendanceComplete)
            {
                AlertModel alertModel = _logisticsViewModel.Logistics.AlertModel;
                if (alertModel != null)
                {
                    Alert alert = new Alert
                    {
                        AlertType = Alert.AlertTypes.LogoutNotAllowed,
                        MessageMain = "All attendance has not been marked.",
                        Buttons =
                        {
                             new Alert.Button(Alert.ButtonTypes.Ok)
                        },
                        AlertData = null,
                        ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.LoginRequired
                    };
                    alertModel.AddAlert(alert, true);
                }
                return false;
            }
            return true;
        }

        public void ManifestSelectAll()
        {
            // Marks every manifest row as boarded. It does not save or call the job.
            ManifestPassengers.ForEach((ManifestPassenger mp) => { mp.ActionCompleted = PassengerStopAction.Board; });
        }

        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Both Running and Initialise rebuild the wiring. Under Initialise, InitialiseModel
            // finds no running state, detaches and leaves _jobsModel null.
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
                {
                    InitialiseModel();
                }
                else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Initialise)
                {
                    InitialiseModel();
                }
            }
        }

        private void InitialiseModel()
        {
            // Detaching from the old jobs model first stops CurrentJobChanged from being
            // subscribed twice when this runs again.
            if (_jobsModel != null)
            {
                _jobsModel.OnCurrentJobChanged -= CurrentJobChanged;
            }
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _jobsModel = _logisticsViewModel.Logistics.JobsModel as JobsModel;
            }
            else
            {
                _jobsModel = null;
            }
            if (_jobsModel != null)
            {
                _jobsModel.OnCurrentJobChanged += CurrentJobChanged;
                // Calls the handler once straight away so the view model picks up whatever job is
                // already current, without waiting for the next change event.
                CurrentJobChanged(_jobsModel);
            }
        }

        private void BusPrintModel_OnModelUpdated(BusPrintModel model)
        {
            OnPropertyChanged("BusPrintModelUpdated");
        }

        private void CurrentJobChanged(JobsModel jobsModel)
        {
            // Detaches all five handlers from the outgoing job before switching, so events from a
            // stale job no longer reach this view model.
            if (_currentJob != null)
            {
                _currentJob.OnCurrentStopChanged -= CurrentStopChanged;
                _currentJob.OnDriverSelectStop -= DriverSelectStop;
                _currentJob.OnPassengerAdded -= PassengerAdded;
                _currentJob.OnBarCodeRepeat -= OnBarCodeRepeat;
                _currentJob.OnAddressLookupFinished -= AddressLookupFinished;
            }
            _currentJob = jobsModel.CurrentJob as ShellPassengerJob;
            if (_currentJob != null)
            {
                _currentJob.OnCurrentStopChanged += CurrentStopChanged;
                _currentJob.OnDriverSelectStop += DriverSelectStop;
                _currentJob.OnPassengerAdded += PassengerAdded;
                _currentJob.OnBarCodeRepeat += OnBarCodeRepeat;
                _currentJob.OnAddressLookupFinished += AddressLookupFinished;
                // PassengerJob is set only when the new current job is a ShellPassengerJob.
                // Otherwise the last shown job stays bound.
                PassengerJob = _currentJob;
            }
        }

        private void SingleQuestionAnswered(Lists.Answer a)
        {
            // Cleared first, so the cases below that chain a follow-up prompt leave QuestionToAsk
            // set for the view to act on.
            QuestionToAsk = PassengerJobQuestions.None;
            // Stop edits apply to the leg being browsed, or to the current stop when none is
            // browsed.
            Jobs.ILeg leg = ShowLegWhichIsNotCurrentLeg;
            if (leg == null)
            {
                leg = PassengerJob.CurrentStop;
            }
            switch ((PassengerJobQuestions)a.QuestionId)
            {
                case PassengerJobQuestions.StopName:
                    leg.Title = a.QuestionAnswer;
                    leg.Location.Name = a.QuestionAnswer;
                    PassengerJob.SaveUpdatedLegInfo(leg);
                    break;
                case PassengerJobQuestions.StopAddress:
                    leg.Location.Address = a.QuestionAnswer;
                    PassengerJob.SaveUpdatedLegInfo(leg);
                    break;
                case PassengerJobQuestions.BoardOrDisembark:
                    // "1" is the Board option id from AskSingleQuestion. Boarding offers a list
                    // choice only when the current stop has a passenger list, and otherwise goes
                    // straight to a new manual passenger with default fields.
                    if (a.QuestionAnswer == "1")
                    {
                        if (PassengerJob.CurrentStopHasPassengerList)
                        {
                            QuestionToAsk = PassengerJobQuestions.SelectPassengerToBoard;
                        }
                        else
                        {
                            SelectedPassenger = null;
                            QuestionToAsk = PassengerJobQuestions.NewPassengerToBoard;
                        }
                    }
                    else
                    {
                        QuestionToAsk = PassengerJobQuestions.SelectPassengerToDisembark;
                    }
                    break;
                case PassengerJobQuestions.DisembarkAllPassengers:
                    // The confirmation answer is compared with "Y". Any other answer leaves the
                    // job open.
                    if (a.QuestionAnswer.Equals("Y"))
                    {
                        PassengerJob.CompleteJob();
                    }
                    break;
                case PassengerJobQuestions.SelectStop:
                    int legId = int.Parse(a.QuestionAnswer);
                    // Hands the first leg whose id matches the parsed answer to the job. If no leg
                    // matches, nothing happens.
                    foreach (Jobs.Passenger.PassengerStopLeg l in PassengerJob)
                    {
                        if (l.LegId == legId)
                        {
                            PassengerJob.DriverSelectedLeg(l);
                            break;
                        }
                    }
                    break;
                case PassengerJobQuestions.SelectPassengerToBoard:
                    int boardId = int.Parse(a.QuestionAnswer);
                    // -1 is the "Add New Passenger" option. It primes the default fields and
                    // chains the new-passenger prompt.
                    if (boardId == -1)
                    {
                        SelectedPassenger = null;
                        QuestionToAsk = PassengerJobQuestions.NewPassengerToBoard;
                        break;
                    }
                    IListItem item = ((List)_newPassengers).ListItems.FirstOrDefault(i => i.ItemId == boardId);
                    if (item != null)
                    {
                        // The chosen entry's UniqueKey is used as the key of the passenger list it
                        // came from. The person is then looked up in that list by item id before
                        // the boarding action is created.
                        IList passengerList = PassengerJob.GetPassengerList(item.UniqueKey);
                        if (passengerList != null)
                        {
                            PersonItem pItem = passengerList.ListItems.FirstOrDefault(i => i.ItemId == item.ItemId) as PersonItem;
                            if (pItem != null)
                            {
                                PassengerJob.CreateBoardAction(pItem, passengerList);
                            }
                        }
                    }
                    break;
                case PassengerJobQuestions.SelectPassengerToDisembark:
                    // The options were keyed by leg action id, so the answer is matched against
                    // on-board passengers by LegActionId.
                    int disembarkId = int.Parse(a.QuestionAnswer);
                    CurrentPassenger cp = PassengerJob.CurrentPassengers.FirstOrDefault(p => p.Action.LegActionId == disembarkId);
                    if (cp != null)
                    {
                        PassengerJob.DisembarkPassenger(cp.ExternalRef);
                    }
                    break;
                // These three answers only update the edit buffer. Nothing is saved until
                // SaveSelectedPassenger or AddNewPassenger runs.
                case PassengerJobQuestions.PassengerName:
                    SelectedPassengerManualName = a.QuestionAnswer;
                    break;
                case PassengerJobQuestions.PassengerRef:
                    SelectedPassengerManualRef = a.QuestionAnswer;
                    break;
                case PassengerJobQuestions.PassengerOrganisation:
                    SelectedPassengerOrganisation = a.QuestionAnswer;
                    break;
                default:
                    break;
            }
        }

        private void CurrentStopChanged(ShellPassengerJob job)
        {
            // When the shown job is a different dispatch, rebinding through the PassengerJob
            // setter also resets the browsed leg and the manifest.
            if (PassengerJob == null || PassengerJob.Job.DispatchId != _currentJob.Job.DispatchId)
            {
                PassengerJob = _currentJob;
            }
            else
            {
                ShowLegWhichIsNotCurrentLeg = null;

                // A prompt left open could refer to the old stop, so it is cancelled on the shared
                // QuestionsViewModel and the pending state is cleared.
                if(QuestionToAsk != PassengerJobQuestions.None)
                {
                    QuestionsViewModel questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();
                    questionsViewModel.CancelQuestionButtonPressed();
                    QuestionToAsk = PassengerJobQuestions.None;
                }

                OnPropertyChanged("StopChanged");
            }
        }

        private void PassengerAdded(ShellPassengerJob job)
        {
            // Follows the same resync rule as CurrentStopChanged. For the same dispatch, it clears
            // the browsed leg so the current stop with the new passenger is shown.
            if (PassengerJob == null || PassengerJob.Job.DispatchId != _currentJob.Job.DispatchId)
            {
                PassengerJob = _currentJob;
            }
            else
            {
                ShowLegWhichIsNotCurrentLeg = null;
                OnPropertyChanged("PassengerAdded");
            }
        }

        private void DriverSelectStop(ShellPassengerJob job)
        {
            if (PassengerJob == null || PassengerJob.Job.DispatchId != _currentJob.Job.DispatchId)
            {
                PassengerJob = _currentJob;
            }
        }

        private void OnBarCodeRepeat(ShellPassengerJob job)
        {
            if (PassengerJob == null || PassengerJob.Job.DispatchId != _currentJob.Job.DispatchId)
            {
                PassengerJob = _currentJob;
            }
        }

        private void AddressLookupFinished(Jobs.ILeg leg)
        {
            // Notifies the view only when the looked-up leg is the one on screen, which is either
            // the browsed leg or the current stop when nothing is browsed.
            if ((ShowLegWhichIsNotCurrentLeg != null && ShowLegWhichIsNotCurrentLeg.LegId == leg.LegId)
               || (ShowLegWhichIsNotCurrentLeg == null && leg.LegId == _currentJob.CurrentStop.LegId))
            {
                OnPropertyChanged("AddressUpdated");
            }
        }

        /// <summary>
        /// Adds to _newPassengers each passenger in the item's list who is not in
        /// passengersAlreadyUsed. Each entry is labelled with its organisation when there is one,
        /// for example "Passenger A (Org B)".
        /// </summary>
        private void AddOriginalPassengers(PassengerListItem item, List<int> passengersAlreadyUsed)
        {
            string organisationName = null;
            if (item.OrganisationId > 0)
            {
                IListItem org = PassengerJob.GetOrganisationList(item.OrganisationListId).ListItems.FirstOrDefault(i => i.ItemId == item.OrganisationId);
                if (org != null)
                {
                    organisationName = org.Name;
                }
            }
            IList pList = PassengerJob.GetPassengerList(item.PassengerListId);
            foreach (IListItem passenger in pList.ListItems)
            {
                if (!passengersAlreadyUsed.Contains(passenger.ItemId))
                {
                    ((List)_newPassengers).ListItems.Add(new Lists.ListItem(passenger.ItemId, organisationName == null ? passenger.Name : string.Format("{0} ({1})", passenger.Name, organisationName), "", pList.Id.Id));
                }
            }
        }


        /// <summary>
        /// Steps back through the boarding prompts. The select prompts return to
        /// board-or-disembark, and a new passenger returns to the list choice when the stop has
        /// one. All simpler prompts just clear the pending question.
        /// </summary>
        public void QuestionBackPressed()
        {
            switch (QuestionToAsk)
            {
                case PassengerJobQuestions.SelectPassengerToBoard:
                case PassengerJobQuestions.SelectPassengerToDisembark:
                    QuestionToAsk = PassengerJobQuestions.BoardOrDisembark;
                    break;
                case PassengerJobQuestions.NewPassengerToBoard:
                    if (PassengerJob.CurrentStopHasPassengerList)
                    {
                        QuestionToAsk = PassengerJobQuestions.SelectPassengerToBoard;
                    }
                    else
                    {
                        QuestionToAsk = PassengerJobQuestions.BoardOrDisembark;
                    }
                    break;
                case PassengerJobQuestions.StopName:
                case PassengerJobQuestions.StopAddress:
                case PassengerJobQuestions.BoardOrDisembark:
                case PassengerJobQuestions.DisembarkAllPassengers:
                case PassengerJobQuestions.SelectStop:
                case PassengerJobQuestions.PassengerName:
                case PassengerJobQuestions.PassengerRef:
                case PassengerJobQuestions.PassengerOrganisation:
                    QuestionToAsk = PassengerJobQuestions.None;
                    break;
            }
        }

        /// <summary>
        /// Cancelling any prompt only clears the pending question. Job data is left unchanged.
        /// </summary>
        private void QuestionCancelPressed()
        {
            QuestionToAsk = PassengerJobQuestions.None;
        }
    }
}
