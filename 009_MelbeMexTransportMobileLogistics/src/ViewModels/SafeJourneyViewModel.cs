/*
 * Manages a driver's safe journey plans on the mobile client. It filters the model's plans down to
 * the logged-in driver and the current profile, confirms declare, complete and reject with yes/no
 * prompts, and can show a plan's start or end question list before its answers are sent to the
 * model. Amendments run as a small state machine: SJPDeclareStep names the pending prompt,
 * AskQuestion shows that prompt and clears the step, and QuestionAnswered writes the answer into
 * the selected plan, _amendingAddress, _editingTask or the working trailer and task lists, then
 * sets the next step. Trailer and task edits stay in TrailersToAmend and TasksToAmend until
 * SaveAmendedTrailers or SaveAmendedTasks compares them with the plan and saves. The model is
 * attached when the logistics state becomes Running and detached when it becomes NotRunning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney;
using static MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney.SafeJourneyTrailerAssets;
using MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney;
using SafeJourneyTask = MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney.SafeJourneyTask;
using SafeJourneyPlanAddress = MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney.SafeJourneyPlanAddress;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    /// <summary>
    /// SetupQuestion, AskQuestion, the two Save methods and the answer handlers all read
    /// SelectedSJP directly, so a plan must be selected before any of them runs.
    /// </summary>
    public class SafeJourneyViewModel : ViewModelBase
    {
        /// <summary>
        /// A single logger shared by all instances; here it only writes debug lines about logistics
        /// state changes.
        /// </summary>
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(SafeJourneyViewModel));

        /// <summary>
        /// The list handed to every amend prompt as its standalone question list. The AddNewTrailer
        /// step replaces it with the trailers that can still be added, and CheckAddNewTrailer looks
        /// the chosen item up in it. It is null until the first AddNewTrailer step runs.
        /// </summary>
        private QuestionList StandaloneList;
        /// <summary>
        /// Backing field for SelectedSJP. The setter reloads messages, while the Apply*Change
        /// methods write through this field directly.
        /// </summary>
        private SafeJourneyPlan _selectedSJP;
        /// <summary>
        /// The address being filled in one field per step. For the pickup, delivery, consignor,
        /// consignee and contractor flows it is the plan's own address object when one exists, so
        /// each field answer edits the plan in place. For a new task it is the task's new address.
        /// </summary>
        private SafeJourneyPlanAddress _amendingAddress;
        /// <summary>
        /// The task being built by the AddNewTask steps. It is created at the description step and
        /// added to TasksToAmend by ApplyTaskChange.
        /// </summary>
        private SafeJourneyTask _editingTask;
        /// <summary>
        /// Both view models are resolved once at construction. The logistics one supplies the
        /// running state, the login service and the list model, and the questions one shows
        /// question lists.
        /// </summary>
        private readonly LogisticsViewModel _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
        private readonly QuestionsViewModel _questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();

        /// <summary>
        /// Each value is both the pending step and, cast to int, the id of the prompt AskQuestion
        /// builds for it. QuestionAnswered casts Answer.QuestionId back to this enum to know which
        /// step the answer belongs to.
        /// </summary>
        public enum DeclareStep
        {
            /// <summary>
            /// No prompt is pending. AskQuestion matches no case for it and shows nothing.
            /// </summary>
            None = 0,

            /// <summary>
            /// Each of these six steps asks one value. After QuestionAnswered handles the answer,
            /// the flow ends.
            /// </summary>
            AmendDrivingMinutes = 1,
            AmendNonDrivingWorkMinutes = 2,
            AmendLongRestMinutes = 3,
            AmendShortRestMinutes = 4,
            AmendStartTime = 5,
            AmendDistanceEst = 6,

            /// <summary>
            /// Each address group follows the same order: a yes/no Required step, then Name,
            /// Street, Suburb, State and Postcode. A "Y" walks through the five text steps, and an
            /// "N" clears the address on the plan.
            /// </summary>
            AmendPickUpAddressRequired = 7,
            AmendPickUpAddressName = 8,
            AmendPickUpAddressStreet = 9,
            AmendPickUpAddressSuburb = 10,
            AmendPickUpAddressState = 11,
            AmendPickUpAddressPostcode = 12,

            AmendDeliveryAddressRequired = 13,
            AmendDeliveryAddressName = 14,
            AmendDeliveryAddressStreet = 15,
            AmendDeliveryAddressSuburb = 16,
            AmendDeliveryAddressState = 17,
            AmendDeliveryAddressPostcode = 18,

            AmendConsignorRequired = 19,
            AmendConsignorName = 20,
            AmendConsignorStreet = 21,
            AmendConsignorSuburb = 22,
            AmendConsignorState = 23,
            AmendConsignorPostcode = 24,

            AmendConsigneeRequired = 25,
            AmendConsigneeName = 26,
            AmendConsigneeStreet = 27,
            AmendConsigneeSuburb = 28,
            AmendConsigneeState = 29,
            AmendConsigneePostcode = 30,

            AmendContractorRequired = 31,
            AmendContractorName = 32,
            AmendContractorStreet = 33,
            AmendContractorSuburb = 34,
            AmendContractorState = 35,
            AmendContractorPostcode = 36,

            /// <summary>
            /// AmendTrailer copies the plan's trailers into TrailersToAmend without prompting.
            /// AddNewTrailer offers a pick list of trailers not yet in that copy.
            /// </summary>
            AmendTrailer = 37,
            AddNewTrailer = 38,

            /// <summary>
            /// AmendTask copies the plan's tasks into TasksToAmend without prompting. The
            /// AddNewTask steps build one new task and may include an optional address.
            /// </summary>
            AmendTask = 39,
            AddNewTaskDescription = 40,
            AddNewTaskAddressRequired = 41,
            AddNewTaskAddressName = 42,
            AddNewTaskAddressStreet = 43,
            AddNewTaskAddressSuburb = 44,
            AddNewTaskAddressState = 45,
            AddNewTaskAddressPostcode = 46,
        }

        /// <summary>
        /// Callers set this to start a flow. QuestionAnswered and its helpers set it to the next
        /// step, and AskQuestion reads it and resets it to None.
        /// </summary>
        public DeclareStep SJPDeclareStep { get; set; }

        /// <summary>
        /// Set only by InitialiseModel. It stays null until logistics is Running, and becomes null
        /// again when logistics is NotRunning.
        /// </summary>
        public SafeJourneyModel SafeJourneyModel { get; private set; }

        /// <summary>
        /// Wraps a fleet trailer so it can sit in StandaloneList next to downloaded list items. Its
        /// ItemId carries a negative number that CheckAddNewTrailer turns back into an index into
        /// SafeJourneyModel.Trailers.
        /// </summary>
        public class TrailerListItem : SafeJourneyTrailer, IListItem
        {
            public string ExternalRef { get; set; }
            public int ItemId { get; set; }
            public int UniqueKey { get; set; }

            /// <summary>
            /// Orders items by Name alone, so two trailers with the same name compare as equal.
            /// </summary>
            public int CompareTo(IListItem other)
            {
                return Name.CompareTo(other.Name);
            }

            public void Decode(byte[] data, ref int index)
            {
            }

            public void Encode(System.IO.MemoryStream stream)
            {
            }
        }

        #region Question

        // ask question
        public enum SjpQuestions
        {
            /// <summary>
            /// StartQuestion and EndQuestion choose which list SetupQuestion loads and which model
            /// call SendQuestionAnswers makes. The three Confirm values are the ids of the yes/no
            /// prompts built by AskSingleQuestion.
            /// </summary>
            None = 0,
            StartQuestion,
            EndQuestion,
            ConfirmComplete,
            ConfirmDeclare,
            ConfirmReject,
        }

        /// <summary>
        /// Carries the confirmation that was answered together with the raw answer text.
        /// </summary>
        public delegate void OnQuestionAnswer(SjpQuestions sjpQuestion, string answer);

        /// <summary>
        /// Raised by SingleQuestionAnswered for every confirmation answer, "N" included, after any
        /// action for a "Y" has run.
        /// </summary>
        public event OnQuestionAnswer OnQuestionAnswered;

        /// <summary>
        /// Chooses what SendQuestionAnswers does and which title DisplayList shows. SetupQuestion,
        /// AskSingleQuestion and SingleQuestionAnswered all set it.
        /// </summary>
        public SjpQuestions QuestionType { get; set; }

        /// <summary>
        /// Passes through the questions view model's last answered question without any caching.
        /// </summary>
        public QuestionTag CurrentQuestion
        {
            get { return _questionsViewModel.CurrentQuestionAnswered; }
        }

        /// <summary>
        /// Reads the message from CurrentQuestion, so it needs a question to have been answered
        /// first.
        /// </summary>
        public string ValidationError
        {
            get { return CurrentQuestion.Question.IncorrectAnswerMessage; }
        }

        /// <summary>
        /// Created by ResetAnswers when a list is displayed and set to null by SendQuestionAnswers.
        /// When no list was shown, DeclareSJP and CompleteSJP receive null.
        /// </summary>
        public AnsweredQuestions Answers { get; private set; }

        /// <summary>
        /// The question list currently on screen. It is null when no list is shown, and
        /// SendQuestionAnswers clears it.
        /// </summary>
        public QuestionList QuestionList { get; private set; }

        public void SaveTrailer(SafeJourneyTrailer selectedTrailer)
        {
        }

        #endregion

        public SafeJourneyMessage SelectedMessage { get; set; }

        /// <summary>
        /// Builds a new filtered list on every read. It returns null when there is no model, the
        /// logistics or login service is missing, no user is logged in through "MccLoginProvider",
        /// or there is no login data.
        /// </summary>
        public List<SafeJourneyPlan> SafeJourneyPlanList
        {
            get
            {
                if (SafeJourneyModel != null
                    && _logisticsViewModel.Logistics != null
                    && _logisticsViewModel.Logistics.LoginService != null 
                    && _logisticsViewModel.Logistics.LoginService.AnyUserLoggedIn("MccLoginProvider"))
                {
                    // The driver id used for filtering comes from the login data held by the Mcc
                    // data handler.
                    var loginResponse = _logisticsViewModel.Logistics.Mcc.DataHandler.LoginData;
                    if (loginResponse != null)
                    {
                        var profileId = SafeJourneyModel.ProfileId;
                        // A plan must match both the logged-in DriverId and the model's current
                        // ProfileId. For example, with DriverId 7 and profile 2, a plan for driver
                        // 7 under profile 3 is left out.
                        return SafeJourneyModel.SafeJourneyPlans.Where(n => n.DriverID == loginResponse.DriverId && n.ProfileId == profileId).ToList();
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Messages of the selected plan sorted oldest first by TimeStamp. The list is null when no
        /// plan is selected or no model is attached.
        /// </summary>
        public List<SafeJourneyMessage> SelectedSJPMessages { get; private set; }

        /// <summary>
        /// Assigning a plan, null included, rebuilds SelectedSJPMessages right away.
        /// </summary>
        public SafeJourneyPlan SelectedSJP
        {
            get { return _selectedSJP; }
            set
            {
                _selectedSJP = value;
                LoadSJPMessages();
            }
        }

        /// <summary>
        /// A working copy of the plan's trailers built by the AmendTrailer step. AddNewTrailer,
        /// CheckAddNewTrailer and SaveAmendedTrailers all use it, so that step must have run first.
        /// </summary>
        public List<SafeJourneyTrailer> TrailersToAmend { get; private set; }

        /// <summary>
        /// A working copy of the plan's tasks built by the AmendTask step. ApplyTaskChange and
        /// SaveAmendedTasks use it, so that step must have run first.
        /// </summary>
        public List<SafeJourneyTask> TasksToAmend { get; private set; }

        /// <summary>
        /// Subscribes before checking the state, so a later change of CurrentLogisticsState still
        /// attaches or detaches the model. If logistics is already Running, the model is attached
        /// here at once.
        /// </summary>
        public SafeJourneyViewModel()
        {
            _logisticsViewModel.PropertyChanged += LogisticsViewModel_PropertyChanged;
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _log.Debug("initialise Fatigue model");
                InitialiseModel(_logisticsViewModel.Logistics.SafeJourneyModel);
            }
        }

        /// <summary>
        /// Shows a yes/no prompt whose id is the SjpQuestions value, so SingleQuestionAnswered can
        /// tell which confirmation came back. For None, StartQuestion or EndQuestion no prompt is
        /// built and nothing is shown.
        /// </summary>
        public void AskSingleQuestion(SjpQuestions sjpQuestionType)
        {
            QuestionItem questionItem = null;
            string title = null;
            switch (sjpQuestionType)
            {
                case SjpQuestions.ConfirmComplete:
                    questionItem = new QuestionItem((int)sjpQuestionType, "Do you want to complete this safe journey plan?", QuestionTypes.YesNo);
                    title = "Completing Safe Journey Plan";
                    break;
                case SjpQuestions.ConfirmDeclare:
                    // QuestionType is set to StartQuestion as soon as the declare prompt is built.
                    // After an "N" answer it stays StartQuestion.
                    QuestionType = SjpQuestions.StartQuestion;
                    questionItem = new QuestionItem((int)sjpQuestionType, "Do you want to declare this safe journey plan?", QuestionTypes.YesNo);
                    title = "Declaring Safe Journey Plan";
                    break;
                case SjpQuestions.ConfirmReject:
                    questionItem = new QuestionItem((int)sjpQuestionType, "Do you want to reject this safe journey plan?", QuestionTypes.YesNo);
                    title = "Rejecting Safe Journey Plan";
                    break;
            }

            if (questionItem != null)
            {
                var tag = new QuestionTag(questionItem) { QuestionTitle = title };
                // The answer is delivered to SingleQuestionAnswered.
                ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(tag, SingleQuestionAnswered);
            }
        }

        /// <summary>
        /// Returns true when a question list is shown or is being downloaded, and false when the
        /// answers were sent at once. A missing or non-positive question id, or a list with no
        /// items and no signature, leads straight to SendQuestionAnswers.
        /// </summary>
        public bool SetupQuestion(SjpQuestions questionType)
        {
            QuestionType = questionType;
            switch (questionType)
            {
                case SjpQuestions.StartQuestion:
                    if (SelectedSJP.StartQuestionID != null && SelectedSJP.StartQuestionID.Value > 0)
                    {
                        // DisplayList is passed in as the download callback as well as being
                        // called directly below, so a list fetched later is still displayed.
                        var list = _logisticsViewModel.Logistics.ListModel.GetList(
                            new ListId(SelectedSJP.StartQuestionID.Value, -1),
                            new ListDownloaded(DisplayList)) as QuestionList;

                        // GetList returning nothing ends in the else branch, which returns true so
                        // the caller waits for the download callback.
                        if (list != null)
                        {
                            // A list is shown only when it has items or needs a signature. An
                            // empty list with no signature is treated as if there were no list at
                            // all.
                            if (list.SignatureRequired || list.ListItems.Count > 0)
                            {
                                DisplayList(list);
                                return true;
                            }
                        }
                        else
                            return true;
                    }

                    // Reached when the plan has no start question id or the list is empty. Answers
                    // is passed as it stands, usually null, and the plan is declared.
                    SendQuestionAnswers();
                    return false;

                case SjpQuestions.EndQuestion:

                    // Same as the start case, using EndQuestionID; sending completes the plan
                    // instead of declaring it.
                    if (SelectedSJP.EndQuestionID != null && SelectedSJP.EndQuestionID.Value > 0)
                    {

                        var list = _logisticsViewModel.Logistics.ListModel.GetList(
                            new ListId(SelectedSJP.EndQuestionID.Value, -1),
                            new ListDownloaded(DisplayList)) as QuestionList;

                        if (list != null)
                        {
                            if (list.SignatureRequired || list.ListItems.Count > 0)
                            {
                                DisplayList(list);
                                return true;
                            }
                        }
                        else
                            return true;
                    }

                    SendQuestionAnswers();
                    return false;
            }

            // For the other values nothing is shown or sent, but QuestionType has already been
            // overwritten.
            return false;
        }

        /// <summary>
        /// Declares the plan for StartQuestion, completes it and clears the selection for
        /// EndQuestion, and does nothing for any other value. In every case it then drops the list
        /// and answers, so each set of answers is sent at most once.
        /// </summary>
        public void SendQuestionAnswers()
        {
            // send answers
            switch (QuestionType)
            {
                case SjpQuestions.None:
                    break;

                case SjpQuestions.StartQuestion:
                    SafeJourneyModel.DeclareSJP(SelectedSJP, Answers);
                    break;

                case SjpQuestions.EndQuestion:
                    SafeJourneyModel.CompleteSJP(SelectedSJP, Answers);
                    // Clearing the selection also clears SelectedSJPMessages through the setter.
                    // Answers have already been handed to CompleteSJP.
                    SelectedSJP = null;
                    break;
            }

            // clear out the question answers
            QuestionList = null;
            Answers = null;
        }

        /// <summary>
        /// Serves both as the direct display call and as the download callback. A list that is not
        /// a QuestionList leaves QuestionList and Answers null and shows nothing.
        /// </summary>
        private void DisplayList(IList list)
        {
            QuestionList = list as QuestionList;
            ResetAnswers();
            // ResetAnswers sets Answers to null when the cast fails, so answers are cleared only
            // when the list really is a QuestionList.
            if (Answers != null)
                Answers.ClearAnswers();
            if (QuestionList != null)
            {
                // QuestionsPropertyChanged removes this subscription when save or cancel is
                // pressed.
                _questionsViewModel.PropertyChanged += QuestionsPropertyChanged;
                Answers.QuestionListId = list.Id;
                // The same Answers object passed here is the one SendQuestionAnswers later passes
                // to the model.
                _questionsViewModel.InitialiseNewQuestions(QuestionList, Answers, true, false);
                switch (QuestionType)
                {
                    case SjpQuestions.None:
                        break;

                    case SjpQuestions.StartQuestion:
                        _questionsViewModel.ActionTitleBarName = "START QUESTION";
                        break;

                    case SjpQuestions.EndQuestion:
                        _questionsViewModel.ActionTitleBarName = "END QUESTION";
                        break;
                }
            }
        }

        /// <summary>
        /// Save unsubscribes and then sends the answers. Cancel only unsubscribes, leaving
        /// QuestionList and Answers set and sending nothing. Other property names are ignored.
        /// </summary>
        private void QuestionsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals("SavePressed"))
            {
                ServiceContainer.Resolve<QuestionsViewModel>().PropertyChanged -= QuestionsPropertyChanged;
                SendQuestionAnswers();
            }
            else if (args.PropertyName.Equals("CancelQuestionsPressed"))
            {
                ServiceContainer.Resolve<QuestionsViewModel>().PropertyChanged -= QuestionsPropertyChanged;
            }
        }

        /// <summary>
        /// Sends the rejection for the selected plan, then clears the selection and with it the
        /// message list.
        /// </summary>
        internal void Reject()
        {
            // send rejection message
            SafeJourneyModel.RejectSJP(SelectedSJP);
            // clear out the sjp
            SelectedSJP = null;
        }


        /// <summary>
        /// Starts a fresh answer set tied to the shown list's id. With no list, Answers becomes
        /// null.
        /// </summary>
        private void ResetAnswers()
        {
            if (QuestionList != null)
            {
                Answers = new AnsweredQuestions { QuestionListId = QuestionList.Id };
            }
            else
                Answers = null;
        }


        /// <summary>
        /// Matches messages to the plan by SjpId. Rebuilding the list is the only way this view
        /// model refreshes SelectedSJPMessages.
        /// </summary>
        private void LoadSJPMessages()
        {
            if (_selectedSJP != null && SafeJourneyModel != null)
            {
                SelectedSJPMessages = SafeJourneyModel.SafeJourneyMessages.Where(n => n.SjpId == _selectedSJP.SjpId).OrderBy(n => n.TimeStamp).ToList();
            }
            else
                SelectedSJPMessages = null;
        }

        /// <summary>
        /// Unsubscribes from the old model before replacing it, so events from a detached model no
        /// longer reach this view model. Passing null only detaches it and raises no notification.
        /// A non-null model is subscribed and announced through a "SafeJourneyModel" property
        /// change.
        /// </summary>
        void InitialiseModel(SafeJourneyModel model)
        {
            if (SafeJourneyModel != null)
            {
                SafeJourneyModel.OnSafeJourneyPlanUpdated -= SafeJourneyModel_OnSafeJourneyPlanReceived;
                SafeJourneyModel.OnTrailerUpdated -= SafeJourneyModel_OnTrailerUpdated;
                SafeJourneyModel.OnSafeJourneyMessageReceived -= SafeJourneyModel_OnSafeJourneyMessageReceived;
            }
            SafeJourneyModel = model;
            if (SafeJourneyModel != null)
            {
                SafeJourneyModel.OnSafeJourneyPlanUpdated += SafeJourneyModel_OnSafeJourneyPlanReceived;
                SafeJourneyModel.OnTrailerUpdated += SafeJourneyModel_OnTrailerUpdated;
                SafeJourneyModel.OnSafeJourneyMessageReceived += SafeJourneyModel_OnSafeJourneyMessageReceived;
                OnSafeJourneyModelUpdate();
            }
        }

        /// <summary>
        /// Renumbers the working trailers 1..n in list order, whatever their old values were. For
        /// example, sequences 1, 3, 4 become 1, 2, 3.
        /// </summary>
        internal void ReorderTrailersToAmendSequence()
        {
            if (TrailersToAmend != null)
            {
                for (var trailerIndex = 0; trailerIndex < TrailersToAmend.Count; trailerIndex++)
                {
                    TrailersToAmend[trailerIndex].Sequence = trailerIndex + 1;
                }
            }
        }

        /// <summary>
        /// Renumbers the working tasks 1..n in list order, in the same way as the trailers.
        /// </summary>
        internal void ReorderTasksToAmendSequence()
        {
            if (TasksToAmend != null)
            {
                for (var taskIndex = 0; taskIndex < TasksToAmend.Count; taskIndex++)
                {
                    TasksToAmend[taskIndex].Sequence = taskIndex + 1;
                }
            }
        }

        /// <summary>
        /// Saves the trailer list only if it differs from the plan's. A count change or the first
        /// position where Equals reports a difference counts as a change, so a reordering is saved
        /// whenever Equals tells the swapped pairs apart. The step is reset to None whether or not
        /// anything was saved.
        /// </summary>
        internal void SaveAmendedTrailers()
        {
            var trailerChanges = false;
            // TrailersToAmend must already hold the working copy, because its Count is read here.
            if (SelectedSJP.Trailers.Count == TrailersToAmend.Count)
            {
                for (var trailerIndex = 0; trailerIndex < SelectedSJP.Trailers.Count; trailerIndex++)
                {
                    var currentSjpTrailer = SelectedSJP.Trailers[trailerIndex];
                    var newSjpTrailer = TrailersToAmend[trailerIndex];

                    if (!currentSjpTrailer.Equals(newSjpTrailer))
                    {
                        trailerChanges = true;
                        break;
                    }
                }
            }
            else
            {
                trailerChanges = true;
            }

            // The plan's own list object is kept; only its contents are replaced, before SaveSJP
            // is called with the trailer-only flags.
            if (trailerChanges)
            {
                // amend flag
                SelectedSJP.ActualAmendFlag |= SafeJourneyAmendFlag.AmendTrailer;
                // clear
                SelectedSJP.Trailers.Clear();
                // add back in new list
                SelectedSJP.Trailers.AddRange(TrailersToAmend);
                // save SJP, with trailer only amend
                SafeJourneyModel.SaveSJP(SelectedSJP, amendTrailers: true, amendTasks: false);
            }

            // Reset even when no change was found, so a pending trailer step does not carry over.
            SJPDeclareStep = DeclareStep.None;
        }

        /// <summary>
        /// Works like SaveAmendedTrailers but for tasks: the lists are compared position by
        /// position, and on a difference the AmendTask flag is set and a task-only save runs.
        /// </summary>
        internal void SaveAmendedTasks()
        {
            var tasksChange = false;
            // TasksToAmend must already hold the working copy from the AmendTask step.
            if (SelectedSJP.Tasks.Count == TasksToAmend.Count)
            {
                for (var taskIndex = 0; taskIndex < SelectedSJP.Tasks.Count; taskIndex++)
                {
                    var currentSjpTask = SelectedSJP.Tasks[taskIndex];
                    var newSjpTask = TasksToAmend[taskIndex];

                    if (!currentSjpTask.Equals(newSjpTask))
                    {
                        tasksChange = true;
                        break;
                    }
                }
            }
            else
            {
                tasksChange = true;
            }

            if (tasksChange)
            {
                // amend flag
                SelectedSJP.ActualAmendFlag |= SafeJourneyAmendFlag.AmendTask;
                // clear
                SelectedSJP.Tasks.Clear();
                // add back in new list
                SelectedSJP.Tasks.AddRange(TasksToAmend);
                // save SJP, with task only amend
                SafeJourneyModel.SaveSJP(SelectedSJP, amendTrailers: false, amendTasks: true);
            }

            // Reset whether or not the tasks were saved.
            SJPDeclareStep = DeclareStep.None;
        }

        /// <summary>
        /// After sending, messages are reloaded for SelectedSJP, not for sjpId. When the two
        /// differ, the visible list stays the selected plan's.
        /// </summary>
        public void SendSJPMessage(int sjpId, string message)
        {
            SafeJourneyModel.SendSJPMessage(sjpId, message);
            LoadSJPMessages();
        }

        /// <summary>
        /// Re-raises the model event as a property change named "SafeJourneyMessage". The message
        /// itself is not used.
        /// </summary>
        void SafeJourneyModel_OnSafeJourneyMessageReceived(SafeJourneyMessage obj)
        {
            OnPropertyChanged("SafeJourneyMessage");
        }

        /// <summary>
        /// Re-raises the trailer update as "SafeJourneyTrailer". The trailer list passed in is not
        /// stored.
        /// </summary>
        void SafeJourneyModel_OnTrailerUpdated(List<FleetTrailer> obj)
        {
            OnPropertyChanged("SafeJourneyTrailer");
        }

        /// <summary>
        /// Tells listeners that SafeJourneyModel and everything derived from it may have changed.
        /// </summary>
        void OnSafeJourneyModelUpdate()
        {
            OnPropertyChanged("SafeJourneyModel");
        }

        /// <summary>
        /// Re-raises a plan update as "SafeJourneyPlan". The updated plan is not stored or
        /// reselected.
        /// </summary>
        void SafeJourneyModel_OnSafeJourneyPlanReceived(SafeJourneyPlan obj)
        {
            OnPropertyChanged("SafeJourneyPlan");
        }

        /// <summary>
        /// Acts only on CurrentLogisticsState. Running attaches the logistics model, NotRunning
        /// detaches it, and any other state keeps whatever model is attached.
        /// </summary>
        void LogisticsViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            _log.DebugFormat("prop changed event {0}", args.PropertyName);
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
                {
                    _log.Debug("initialise Fatigue model");
                    InitialiseModel(_logisticsViewModel.Logistics.SafeJourneyModel);
                }
                else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.NotRunning)
                {
                    _log.Debug("initialise Fatigue model to null");
                    InitialiseModel(null);
                }
            }
        }


        /// <summary>
        /// Shows the prompt for the pending step. Any exception while the prompt is built, for
        /// example from a missing plan, is swallowed, which leaves no prompt and the step at None.
        /// </summary>
        internal void AskQuestion()
        {
            try
            {
                // The step is cleared before the prompt is built. The flow goes on only if
                // QuestionAnswered sets a next step for a later AskQuestion call to pick up.
                var tempStep = SJPDeclareStep;
                SJPDeclareStep = DeclareStep.None;

                QuestionTag currentQuestion = null;

                switch (tempStep)
                {
                    case DeclareStep.AmendDrivingMinutes:
                        // Number prompts default to "1". The Answer is then set on the same tag
                        // after it has been handed over, which seeds the prompt with the plan's
                        // current value.
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Estimate Driving Minutes?", QuestionTypes.Number) {DefaultValue = "1"})
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        currentQuestion.Answer = new Answer((int) tempStep, Convert.ToString(SelectedSJP.DrivingMinsEstimate));
                        break;

                    // Same pattern as driving minutes. The answer is later parsed as a 16-bit
                    // number.
                    case DeclareStep.AmendNonDrivingWorkMinutes:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Estimate  Non Driving Work Minutes?", QuestionTypes.Number) {DefaultValue = "1"})
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        currentQuestion.Answer = new Answer((int) tempStep, Convert.ToString(SelectedSJP.NonDrivingWorkMinsEstimat));
                        break;

                    // The long rest estimate. CheckAmendRestMinutes handles the answer.
                    case DeclareStep.AmendLongRestMinutes:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Estimate Rest Minutes?", QuestionTypes.Number) {DefaultValue = "1"})
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        currentQuestion.Answer = new Answer((int) tempStep, Convert.ToString(SelectedSJP.LongRestMinEstimate));
                        break;

                    case DeclareStep.AmendShortRestMinutes:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Estimate Short Rest Minutes?", QuestionTypes.Number) {DefaultValue = "1"})
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        currentQuestion.Answer = new Answer((int) tempStep, Convert.ToString(SelectedSJP.ShortRestMinEstimate));
                        break;

                    // A date-time prompt with no default value.
                    case DeclareStep.AmendStartTime:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Estimate Start Time?", QuestionTypes.DateTime))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        // Formatted with the current culture. CheckAmendStartTime parses the
                        // answer back with Convert.ToDateTime, which also uses the current
                        // culture.
                        currentQuestion.Answer = new Answer((int) tempStep, Convert.ToString(SelectedSJP.StartEstimate));
                        break;

                    // Asked in kilometres. CheckAmendDistanceEst multiplies the answer by 1000 to
                    // store metres again.
                    case DeclareStep.AmendDistanceEst:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Estimate Distance (km)", QuestionTypes.Distance))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        currentQuestion.Answer = new Answer((int) tempStep, Convert.ToString(SelectedSJP.DistanceMetresEstimate/1000));
                        break;

                    // The yes/no prompt shows the current address's display name, or "NONE" when
                    // the plan has none. No answer is seeded.
                    case DeclareStep.AmendPickUpAddressRequired:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, string.Format("Do you need to amend Pickup Address?\n{0}",
                                                                                           SelectedSJP.PickupAddress == null ? "NONE" : SelectedSJP.PickupAddress.DispayName), QuestionTypes.YesNo))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        break;

                    case DeclareStep.AmendPickUpAddressName:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Pickup Name?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        // The field is seeded only when the plan already has a pickup address;
                        // otherwise the prompt starts blank.
                        if (SelectedSJP.PickupAddress != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.PickupAddress.Name);
                        }
                        break;

                    case DeclareStep.AmendPickUpAddressStreet:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Pickup Street?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.PickupAddress != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.PickupAddress.Street);
                        }
                        break;

                    case DeclareStep.AmendPickUpAddressSuburb:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Pickup Suburb?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.PickupAddress != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.PickupAddress.Suburb);
                        }

                        break;

                    case DeclareStep.AmendPickUpAddressState:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Pickup State?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.PickupAddress != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.PickupAddress.State);
                        }
                        break;

                    // Postcodes are asked as plain text, so any characters are accepted here.
                    case DeclareStep.AmendPickUpAddressPostcode:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Pickup Postcode?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.PickupAddress != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.PickupAddress.Postcode);
                        }
                        break;

                    // The delivery group mirrors the pickup group field for field, reading
                    // SelectedSJP.DeliveryAddress instead.
                    case DeclareStep.AmendDeliveryAddressRequired:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, string.Format("Do you need to amend Delivery Address?\n{0}",
                                                                                           SelectedSJP.DeliveryAddress == null ? "NONE" : SelectedSJP.DeliveryAddress.DispayName), QuestionTypes.YesNo))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        break;

                    case DeclareStep.AmendDeliveryAddressName:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Delivery Name?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.DeliveryAddress != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.DeliveryAddress.Name);
                        }
                        break;

                    case DeclareStep.AmendDeliveryAddressStreet:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Delivery Street?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.DeliveryAddress != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.DeliveryAddress.Street);
                        }
                        break;

                    case DeclareStep.AmendDeliveryAddressSuburb:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Delivery Suburb?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.DeliveryAddress != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.DeliveryAddress.Suburb);
                        }

                        break;

                    case DeclareStep.AmendDeliveryAddressState:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Delivery State?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.DeliveryAddress != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.DeliveryAddress.State);
                        }
                        break;

                    case DeclareStep.AmendDeliveryAddressPostcode:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Delivery Postcode?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.DeliveryAddress != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.DeliveryAddress.Postcode);
                        }
                        break;

                    // The consignor group mirrors the pickup group, reading SelectedSJP.Consignor.
                    case DeclareStep.AmendConsignorRequired:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, string.Format("Do you need to amend Consignor?\n{0}",
                                                                                           SelectedSJP.Consignor == null ? "NONE" : SelectedSJP.Consignor.DispayName), QuestionTypes.YesNo))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        break;

                    case DeclareStep.AmendConsignorName:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Consignor Name?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.Consignor != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.Consignor.Name);
                        }
                        break;

                    case DeclareStep.AmendConsignorStreet:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Consignor Street?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.Consignor != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.Consignor.Street);
                        }
                        break;

                    case DeclareStep.AmendConsignorSuburb:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Consignor Suburb?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.Consignor != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.Consignor.Suburb);
                        }

                        break;

                    case DeclareStep.AmendConsignorState:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Consignor State?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.Consignor != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.Consignor.State);
                        }
                        break;

                    case DeclareStep.AmendConsignorPostcode:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Consignor Postcode?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.Consignor != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.Consignor.Postcode);
                        }
                        break;

                    // The consignee group mirrors the pickup group, reading SelectedSJP.Consignee.
                    case DeclareStep.AmendConsigneeRequired:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, string.Format("Do you need to amend Consignee?\n{0}",
                                                                                           SelectedSJP.Consignee == null ? "NONE" : SelectedSJP.Consignee.DispayName), QuestionTypes.YesNo))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        break;

                    case DeclareStep.AmendConsigneeName:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Consignee Name?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.Consignee != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.Consignee.Name);
                        }
                        break;

                    case DeclareStep.AmendConsigneeStreet:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Consignee Street?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.Consignee != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.Consignee.Street);
                        }
                        break;

                    case DeclareStep.AmendConsigneeSuburb:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Consignee Suburb?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.Consignee != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.Consignee.Suburb);
                        }

                        break;

                    case DeclareStep.AmendConsigneeState:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Consignee State?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.Consignee != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.Consignee.State);
                        }
                        break;

                    case DeclareStep.AmendConsigneePostcode:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Consignee Postcode?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.Consignee != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.Consignee.Postcode);
                        }
                        break;

                    // The contractor group mirrors the pickup group, reading
                    // SelectedSJP.Contractor.
                    case DeclareStep.AmendContractorRequired:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, string.Format("Do you need to amend Contractor?\n{0}",
                                                                                           SelectedSJP.Contractor == null ? "NONE" : SelectedSJP.Contractor.DispayName), QuestionTypes.YesNo))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        break;

                    case DeclareStep.AmendContractorName:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Contractor Name?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.Contractor != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.Contractor.Name);
                        }
                        break;

                    case DeclareStep.AmendContractorStreet:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Contractor Street?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.Contractor != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.Contractor.Street);
                        }
                        break;

                    case DeclareStep.AmendContractorSuburb:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Contractor Suburb?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.Contractor != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.Contractor.Suburb);
                        }

                        break;

                    case DeclareStep.AmendContractorState:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Contractor State?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.Contractor != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.Contractor.State);
                        }
                        break;

                    case DeclareStep.AmendContractorPostcode:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Contractor Postcode?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);

                        if (SelectedSJP.Contractor != null)
                        {
                            currentQuestion.Answer = new Answer((int) tempStep, SelectedSJP.Contractor.Postcode);
                        }
                        break;

                    // Makes field-by-field copies so that edits to TrailersToAmend leave the
                    // plan's trailers untouched until SaveAmendedTrailers. Only the fields listed
                    // here are copied. No prompt is shown and the step stays None.
                    case DeclareStep.AmendTrailer:
                        var tempTrailerToAmend = SelectedSJP.Trailers.Select(n => new SafeJourneyTrailer
                        {
                            Id = n.Id,
                            ProfileId = n.ProfileId,
                            SjpId = n.SjpId,
                            Sequence = n.Sequence,
                            TrailerTypeByte = n.TrailerTypeByte,
                            FleetID = n.FleetID,
                            VehicleID = n.VehicleID,
                            ListItemID = n.ListItemID,
                            Name = n.Name
                        });
                        TrailersToAmend = new List<SafeJourneyTrailer>(tempTrailerToAmend);
                        break;

                    // Builds a new pick list each time; the previous StandaloneList is discarded.
                    case DeclareStep.AddNewTrailer:
                        StandaloneList = new QuestionList();

                        // Fleet trailers get ids -1, -2, ... by their position in
                        // SafeJourneyModel.Trailers. The counter also moves past skipped trailers,
                        // so id -k always means index k-1. For trailers [A, B, C] with B already
                        // added, A gets -1 and C gets -3.
                        var listItemId = -1;
                        foreach (var trailer in SafeJourneyModel.Trailers)
                        {
                            // A fleet trailer counts as already on the plan when both its FleetID
                            // and VehicleID match a working trailer.
                            if (!TrailersToAmend.Any(n => n.FleetID == trailer.FleetID && n.VehicleID == trailer.VehicleID))
                            {
                                StandaloneList.ListItems.Add(new TrailerListItem
                                    {
                                        FleetID = trailer.FleetID,
                                        VehicleID = trailer.VehicleID,
                                        ItemId = listItemId--,
                                        ListItemID = 0,
                                        TrailerType = TrailerType.FleetTrailer,
                                        Name = trailer.Name
                                    });
                            }
                            else
                            {
                                listItemId--;
                            }
                        }

                        // Each asset trailer list is fetched once, even when several asset
                        // trailers share a list id.
                        var vehicleListId = SafeJourneyModel.AssetTrailers.Select(n => n.ListID).Distinct();

                        var listModel = _logisticsViewModel.Logistics.ListModel;
                        foreach (var vehicleTrailerListId in vehicleListId)
                        {
                            // A list already held is added here at once, filtered. A list that
                            // arrives later is appended whole by ListDownloaded, without this
                            // filter.
                            var listItem = listModel.GetList(new ListId(vehicleTrailerListId, -1), ListDownloaded);
                            if (listItem != null)
                            {
                                // Skips list items whose ItemId matches the ListItemID of a
                                // trailer already in the working copy.
                                StandaloneList.ListItems.AddRange(listItem.ListItems.Where(n => !TrailersToAmend.Any(m => m.ListItemID == n.ItemId)));
                            }
                        }
                        // The answer is the chosen item's id as text, and CheckAddNewTrailer
                        // converts it back to an int.
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Select Trailer", QuestionTypes.ListItem))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        break;

                    // Copies each task and its address as new objects, so address edits in the
                    // working list do not reach the plan's tasks before SaveAmendedTasks.
                    case DeclareStep.AmendTask:
                        var amendTask = SelectedSJP.Tasks.Select(n => new SafeJourneyTask
                            {
                                Id = n.Id, 
                                ProfileId = n.ProfileId, 
                                SjpId = n.SjpId, 
                                Sequence = n.Sequence,
                                AddressID = n.AddressID,
                                Description = n.Description,
                                Address = n.Address == null ? null : new SafeJourneyPlanAddress
                                    {
                                        Id = n.Address.Id,
                                        ProfileId = n.Address.ProfileId,
                                        SjpId = n.Address.SjpId,
                                        Name = n.Address.Name,
                                        Street = n.Address.Street,
                                        Suburb = n.Address.Suburb,
                                        State = n.Address.State,
                                        Postcode = n.Address.Postcode,
                                        Latitude = n.Address.Latitude,
                                        Longitude = n.Address.Longitude
                                    }
                                });
                        // No prompt is shown; the step stays None after the copy is made.
                        TasksToAmend = new List<SafeJourneyTask>(amendTask);
                        break;


                    case DeclareStep.AddNewTaskDescription:
                        // Starts a blank task that the following steps fill in. An earlier
                        // unfinished _editingTask is dropped.
                        _editingTask = new SafeJourneyTask();

                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Task Description?", QuestionTypes.Text))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        break;

                    // The answer decides, through CheckNewTaskAddressRequired, whether address
                    // fields are asked or the task is added at once.
                    case DeclareStep.AddNewTaskAddressRequired:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Does the task have a location?", QuestionTypes.YesNo))
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        break;

                    case DeclareStep.AddNewTaskAddressName:
                        // Task address fields are optional and seeded with an empty answer, so the
                        // driver can skip each one.
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Location Name?", QuestionTypes.Text){IsMandatory = false})
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        currentQuestion.Answer = new Answer((int)tempStep, string.Empty);
                        break;

                    case DeclareStep.AddNewTaskAddressStreet:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Street Number and Name?", QuestionTypes.Text){IsMandatory = false})
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        currentQuestion.Answer = new Answer((int)tempStep, string.Empty);
                        break;

                    case DeclareStep.AddNewTaskAddressSuburb:
                        currentQuestion = new QuestionTag(new QuestionItem((int)tempStep, "Suburb?", QuestionTypes.Text) { IsMandatory = false })
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        currentQuestion.Answer = new Answer((int)tempStep, string.Empty);
                        break;

                    case DeclareStep.AddNewTaskAddressState:
                        currentQuestion = new QuestionTag(new QuestionItem((int)tempStep, "State?", QuestionTypes.Text) { IsMandatory = false })
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        currentQuestion.Answer = new Answer((int)tempStep, string.Empty);
                        break;

                    case DeclareStep.AddNewTaskAddressPostcode:
                        currentQuestion = new QuestionTag(new QuestionItem((int) tempStep, "Postcode?", QuestionTypes.Text){IsMandatory = false})
                        {
                            QuestionTitle = "Amend Safe Journey Plan",
                            AdditionalValidationRequired = null,
                            StandaloneQuestionList = StandaloneList,
                        };

                        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(currentQuestion, QuestionAnswered);
                        currentQuestion.Answer = new Answer((int)tempStep, string.Empty);
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Appends every item of a list that arrives after AddNewTrailer asked for it. A null list
        /// is ignored. StandaloneList has already been created by then.
        /// </summary>
        void ListDownloaded(IList list)
        {
            if (list != null)
            {
                StandaloneList.ListItems.AddRange(list.ListItems);
            }
        }

        /// <summary>
        /// Maps the answer back to its step by question id. Single-value steps save if the value
        /// changed and then end. Address and task field steps store the field and name the next
        /// step. Required steps let their helper choose the next step. Ids outside the enum match
        /// no case and are ignored.
        /// </summary>
        void QuestionAnswered(Answer a)
        {
            switch ((DeclareStep) a.QuestionId)
            {
                case DeclareStep.AmendDrivingMinutes:
                    CheckAmendDrivingMinutes(a);
                    SJPDeclareStep = DeclareStep.None;
                    break;

                case DeclareStep.AmendNonDrivingWorkMinutes:
                    CheckAmendNonDrivingWorkMinutes(a);
                    SJPDeclareStep = DeclareStep.None;
                    break;

                case DeclareStep.AmendLongRestMinutes:
                    CheckAmendRestMinutes(a);
                    SJPDeclareStep = DeclareStep.None;
                    break;

                case DeclareStep.AmendShortRestMinutes:
                    CheckAmendShortRestMinutes(a);
                    SJPDeclareStep = DeclareStep.None;
                    break;

                case DeclareStep.AmendStartTime:
                    CheckAmendStartTime(a);
                    SJPDeclareStep = DeclareStep.None;
                    break;

                case DeclareStep.AmendDistanceEst:
                    CheckAmendDistanceEst(a);
                    SJPDeclareStep = DeclareStep.None;
                    break;

                #region Pickup Address

                // The helper sets the next step for "Y" or "N". Any other answer leaves the step
                // at None, as AskQuestion left it.
                case DeclareStep.AmendPickUpAddressRequired:
                    CheckAmendPickUpAddressRequired(a);
                    break;

                // For example, a pickup flow runs Name, Street, Suburb, State and Postcode, then
                // ApplyPickupAddressChange, and ends with the step at None.
                case DeclareStep.AmendPickUpAddressName:
                    CheckAmendAddressName(a);
                    SJPDeclareStep = DeclareStep.AmendPickUpAddressStreet;
                    break;

                case DeclareStep.AmendPickUpAddressStreet:
                    CheckAmendAddressStreet(a);
                    SJPDeclareStep = DeclareStep.AmendPickUpAddressSuburb;
                    break;

                case DeclareStep.AmendPickUpAddressSuburb:
                    CheckAmendAddressSuburb(a);
                    SJPDeclareStep = DeclareStep.AmendPickUpAddressState;
                    break;

                case DeclareStep.AmendPickUpAddressState:
                    CheckAmendAddressState(a);
                    SJPDeclareStep = DeclareStep.AmendPickUpAddressPostcode;
                    break;

                case DeclareStep.AmendPickUpAddressPostcode:
                    CheckAmendAddressPostcode(a);
                    // Address changes are written only to the in-memory plan. Nothing in this flow
                    // calls SaveSJP.
                    ApplyPickupAddressChange();
                    SJPDeclareStep = DeclareStep.None;
                    break;

                #endregion

                #region Delivery Address

                // Delivery steps reuse the shared address setters, which write into whatever
                // _amendingAddress CheckAmendDeliveryAddress chose.
                case DeclareStep.AmendDeliveryAddressRequired:
                    CheckAmendDeliveryAddress(a);
                    break;

                case DeclareStep.AmendDeliveryAddressName:
                    CheckAmendAddressName(a);
                    SJPDeclareStep = DeclareStep.AmendDeliveryAddressStreet;
                    break;

                case DeclareStep.AmendDeliveryAddressStreet:
                    CheckAmendAddressStreet(a);
                    SJPDeclareStep = DeclareStep.AmendDeliveryAddressSuburb;
                    break;

                case DeclareStep.AmendDeliveryAddressSuburb:
                    CheckAmendAddressSuburb(a);
                    SJPDeclareStep = DeclareStep.AmendDeliveryAddressState;
                    break;

                case DeclareStep.AmendDeliveryAddressState:
                    CheckAmendAddressState(a);
                    SJPDeclareStep = DeclareStep.AmendDeliveryAddressPostcode;
                    break;

                case DeclareStep.AmendDeliveryAddressPostcode:
                    CheckAmendAddressPostcode(a);
                    ApplyDeliveryAddressChange();
                    SJPDeclareStep = DeclareStep.None;
                    break;

                #endregion

                #region Consignor Address

                // The consignor flow works like the delivery flow and ends in
                // ApplyConsignorChange.
                case DeclareStep.AmendConsignorRequired:
                    CheckAmendConsignor(a);
                    break;

                case DeclareStep.AmendConsignorName:
                    CheckAmendAddressName(a);
                    SJPDeclareStep = DeclareStep.AmendConsignorStreet;
                    break;

                case DeclareStep.AmendConsignorStreet:
                    CheckAmendAddressStreet(a);
                    SJPDeclareStep = DeclareStep.AmendConsignorSuburb;
                    break;

                case DeclareStep.AmendConsignorSuburb:
                    CheckAmendAddressSuburb(a);
                    SJPDeclareStep = DeclareStep.AmendConsignorState;
                    break;

                case DeclareStep.AmendConsignorState:
                    CheckAmendAddressState(a);
                    SJPDeclareStep = DeclareStep.AmendConsignorPostcode;
                    break;

                case DeclareStep.AmendConsignorPostcode:
                    CheckAmendAddressPostcode(a);
                    ApplyConsignorChange();
                    SJPDeclareStep = DeclareStep.None;
                    break;

                #endregion

                #region Consignee Address

                // The consignee flow works like the delivery flow and ends in
                // ApplyConsigneeChange.
                case DeclareStep.AmendConsigneeRequired:
                    CheckAmendConsignee(a);
                    break;

                case DeclareStep.AmendConsigneeName:
                    CheckAmendAddressName(a);
                    SJPDeclareStep = DeclareStep.AmendConsigneeStreet;
                    break;

                case DeclareStep.AmendConsigneeStreet:
                    CheckAmendAddressStreet(a);
                    SJPDeclareStep = DeclareStep.AmendConsigneeSuburb;
                    break;

                case DeclareStep.AmendConsigneeSuburb:
                    CheckAmendAddressSuburb(a);
                    SJPDeclareStep = DeclareStep.AmendConsigneeState;
                    break;

                case DeclareStep.AmendConsigneeState:
                    CheckAmendAddressState(a);
                    SJPDeclareStep = DeclareStep.AmendConsigneePostcode;
                    break;

                case DeclareStep.AmendConsigneePostcode:
                    CheckAmendAddressPostcode(a);
                    ApplyConsigneeChange();
                    SJPDeclareStep = DeclareStep.None;
                    break;

                #endregion

                #region Contractor Address

                // The contractor flow works like the delivery flow and ends in
                // ApplyContractorChange.
                case DeclareStep.AmendContractorRequired:
                    CheckAmendContractor(a);
                    break;

                case DeclareStep.AmendContractorName:
                    CheckAmendAddressName(a);
                    SJPDeclareStep = DeclareStep.AmendContractorStreet;
                    break;

                case DeclareStep.AmendContractorStreet:
                    CheckAmendAddressStreet(a);
                    SJPDeclareStep = DeclareStep.AmendContractorSuburb;
                    break;

                case DeclareStep.AmendContractorSuburb:
                    CheckAmendAddressSuburb(a);
                    SJPDeclareStep = DeclareStep.AmendContractorState;
                    break;

                case DeclareStep.AmendContractorState:
                    CheckAmendAddressState(a);
                    SJPDeclareStep = DeclareStep.AmendContractorPostcode;
                    break;

                case DeclareStep.AmendContractorPostcode:
                    CheckAmendAddressPostcode(a);
                    ApplyContractorChange();
                    SJPDeclareStep = DeclareStep.None;
                    break;

                #endregion

                #region Trailer

                case DeclareStep.AddNewTrailer:
                    CheckAddNewTrailer(a);
                    // After a trailer is added, the flow ends and TrailersToAmend keeps the new
                    // trailer until SaveAmendedTrailers runs.
                    SJPDeclareStep = DeclareStep.None;
                    break;

                #endregion

                #region Task

                // After the description the flow always asks whether the task has an address.
                case DeclareStep.AddNewTaskDescription:
                    CheckNewTaskDescription(a);
                    SJPDeclareStep = DeclareStep.AddNewTaskAddressRequired;
                    break;

                case DeclareStep.AddNewTaskAddressRequired:
                    CheckNewTaskAddressRequired(a);
                    break;

                case DeclareStep.AddNewTaskAddressName:
                    CheckNewTaskAddressName(a);
                    SJPDeclareStep = DeclareStep.AddNewTaskAddressStreet;
                    break;

                case DeclareStep.AddNewTaskAddressStreet:
                    CheckNewTaskAddressStreet(a);
                    SJPDeclareStep = DeclareStep.AddNewTaskAddressSuburb;
                    break;

                case DeclareStep.AddNewTaskAddressSuburb:
                    CheckNewTaskAddressSuburb(a);
                    SJPDeclareStep = DeclareStep.AddNewTaskAddressState;
                    break;

                case DeclareStep.AddNewTaskAddressState:
                    CheckNewTaskAddressState(a);
                    SJPDeclareStep = DeclareStep.AddNewTaskAddressPostcode;
                    break;

                case DeclareStep.AddNewTaskAddressPostcode:
                    CheckNewTaskAddressPostcode(a);
                    // The finished task goes only into TasksToAmend, so it reaches the plan only
                    // when SaveAmendedTasks runs.
                    ApplyTaskChange();
                    SJPDeclareStep = DeclareStep.None;
                    break;

                #endregion

                default:
                    break;
            }
        }

        /// <summary>
        /// A positive id picks a downloaded list item and adds it as a vehicle asset. A negative id
        /// picks a fleet trailer by index, and zero adds nothing. Sequences are renumbered in every
        /// case. A non-numeric answer throws from Convert.ToInt32, and this method does not catch
        /// it.
        /// </summary>
        private void CheckAddNewTrailer(Answer a)
        {
            var listItemId = Convert.ToInt32(a.QuestionAnswer);

            // The lookup runs before the sign check, but only the positive branch uses it.
            var selectedListItem = ((List)StandaloneList).ListItems.Where(n => n.ItemId == listItemId).FirstOrDefault();

            if (listItemId > 0)
            {
                TrailersToAmend.Add(
                    new SafeJourneyTrailer
                        {
                            ListItemID = selectedListItem.ItemId,
                            Name = selectedListItem.Name, 
                            TrailerType = TrailerType.VehicleAsset,
                            SjpId = SelectedSJP.SjpId,
                            ProfileId = SelectedSJP.ProfileId,
                            FleetID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentFleetId
                        });
            }
            else if (listItemId < 0)
            {
                // Reverses the numbering from the AddNewTrailer step: -1 gives index 0 and -3
                // gives index 2.
                var trailerIndex = ((listItemId * -1) - 1);
                var trailer = SafeJourneyModel.Trailers[trailerIndex];
                TrailersToAmend.Add(
                    new SafeJourneyTrailer
                    {
                        ListId = 0,
                        ListVersion = 0,
                        ListItemID = 0,
                        Name = trailer.Name,
                        FleetID = trailer.FleetID,
                        TrailerType = TrailerType.FleetTrailer,
                        VehicleID = trailer.VehicleID,
                        SjpId = SelectedSJP.SjpId,
                        ProfileId = SelectedSJP.ProfileId,
                    });
            }
            
            // Renumbering puts the new trailer last. With two trailers already present, the new
            // one gets sequence 3.
            ReorderTrailersToAmendSequence();
        }

        /// <summary>
        /// The five task address setters write into the new task's address, because
        /// CheckNewTaskAddressRequired pointed _amendingAddress at it.
        /// </summary>
        private void CheckNewTaskAddressPostcode(Answer a)
        {
            _amendingAddress.Postcode = a.QuestionAnswer;
        }

        private void CheckNewTaskAddressState(Answer a)
        {
            _amendingAddress.State = a.QuestionAnswer;
        }

        private void CheckNewTaskAddressSuburb(Answer a)
        {
            _amendingAddress.Suburb = a.QuestionAnswer;
        }

        private void CheckNewTaskAddressStreet(Answer a)
        {
            _amendingAddress.Street = a.QuestionAnswer;
        }

        private void CheckNewTaskAddressName(Answer a)
        {
            _amendingAddress.Name = a.QuestionAnswer;
        }

        /// <summary>
        /// "Y" gives the task a new address tied to the plan and points _amendingAddress at it for
        /// the field steps. "N" adds the task without an address and ends the flow. Any other
        /// answer ends the flow without adding the task.
        /// </summary>
        private void CheckNewTaskAddressRequired(Answer a)
        {
            if (a.QuestionAnswer == "Y")
            {
                SJPDeclareStep = DeclareStep.AddNewTaskAddressName;
                _editingTask.Address = new SafeJourneyPlanAddress
                    {
                        SjpId = SelectedSJP.SjpId,
                        ProfileId = SelectedSJP.ProfileId
                    };
                _amendingAddress = _editingTask.Address;
            }
            else if (a.QuestionAnswer == "N")
            {
                _editingTask.Address = null;
                _editingTask.AddressID = null;
                ApplyTaskChange();
                SJPDeclareStep = DeclareStep.None;
            }
        }

        /// <summary>
        /// The description is stored as typed, an empty string included.
        /// </summary>
        private void CheckNewTaskDescription(Answer a)
        {
            _editingTask.Description = a.QuestionAnswer;
        }

        /// <summary>
        /// An empty answer is ignored, and a parse failure is swallowed. A changed value is saved
        /// with the AmendCollectTime flag, which every estimate handler here sets. Unchanged values
        /// cause no save.
        /// </summary>
        void CheckAmendDrivingMinutes(Answer a)
        {
            try
            {
                if (!string.IsNullOrEmpty(a.QuestionAnswer))
                {
                    // Like the other estimates, this one is flagged as amended and saved when it
                    // changes.
                    var temp = Convert.ToInt32(a.QuestionAnswer);
                    if (temp != SelectedSJP.DrivingMinsEstimate)
                    {
                        SelectedSJP.DrivingMinsEstimate = temp;
                        SelectedSJP.ActualAmendFlag |= SafeJourneyAmendFlag.AmendCollectTime;
                        SafeJourneyModel.SaveSJP(SelectedSJP, false, false);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Parsed as a 16-bit value, so an answer above 32767 throws an OverflowException that is
        /// swallowed. For example, "40000" changes nothing.
        /// </summary>
        void CheckAmendNonDrivingWorkMinutes(Answer a)
        {
            try
            {
                if (!string.IsNullOrEmpty(a.QuestionAnswer))
                {
                    var temp = Convert.ToInt16(a.QuestionAnswer);
                    if (temp != SelectedSJP.NonDrivingWorkMinsEstimat)
                    {
                        SelectedSJP.NonDrivingWorkMinsEstimat = temp;
                        SelectedSJP.ActualAmendFlag |= SafeJourneyAmendFlag.AmendCollectTime;
                        SafeJourneyModel.SaveSJP(SelectedSJP, false, false);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handles the long rest estimate, with the same 16-bit parse and the same swallowed
        /// failures.
        /// </summary>
        void CheckAmendRestMinutes(Answer a)
        {
            try
            {
                if (!string.IsNullOrEmpty(a.QuestionAnswer))
                {
                    var temp = Convert.ToInt16(a.QuestionAnswer);
                    if (temp != SelectedSJP.LongRestMinEstimate)
                    {
                        SelectedSJP.LongRestMinEstimate = temp;
                        SelectedSJP.ActualAmendFlag |= SafeJourneyAmendFlag.AmendCollectTime;
                        SafeJourneyModel.SaveSJP(SelectedSJP, false, false);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handles the short rest estimate, in the same way as the long rest handler.
        /// </summary>
        void CheckAmendShortRestMinutes(Answer a)
        {
            try
            {
                if (!string.IsNullOrEmpty(a.QuestionAnswer))
                {
                    var temp = Convert.ToInt16(a.QuestionAnswer);
                    if (temp != SelectedSJP.ShortRestMinEstimate)
                    {
                        SelectedSJP.ShortRestMinEstimate = temp;
                        SelectedSJP.ActualAmendFlag |= SafeJourneyAmendFlag.AmendCollectTime;
                        SafeJourneyModel.SaveSJP(SelectedSJP, false, false);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Parsed with the current culture, the same culture used to format the value that seeded
        /// the prompt.
        /// </summary>
        void CheckAmendStartTime(Answer a)
        {
            try
            {
                if (!string.IsNullOrEmpty(a.QuestionAnswer))
                {
                    var temp = Convert.ToDateTime(a.QuestionAnswer);
                    if (temp != SelectedSJP.StartEstimate)
                    {
                        SelectedSJP.StartEstimate = temp;
                        SelectedSJP.ActualAmendFlag |= SafeJourneyAmendFlag.AmendCollectTime;
                        SafeJourneyModel.SaveSJP(SelectedSJP, false, false);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        void CheckAmendDistanceEst(Answer a)
        {
            try
            {
                if (!string.IsNullOrEmpty(a.QuestionAnswer))
                {
                    var temp = Convert.ToInt32(a.QuestionAnswer) * 1000;
                    // The stored value goes through the same /1000 then *1000 as the kilometres
                    // shown, so sending back the displayed number compares equal and nothing is
                    // saved.
                    if (temp != SelectedSJP.DistanceMetresEstimate / 1000 * 1000)
                    {
                        SelectedSJP.DistanceMetresEstimate = temp;
                        SelectedSJP.ActualAmendFlag |= SafeJourneyAmendFlag.AmendCollectTime;
                        SafeJourneyModel.SaveSJP(SelectedSJP, false, false);
                    } 
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// On "Y", an existing pickup address is edited in place, so each field answer changes the
        /// plan's address right away. A new address is attached only at ApplyPickupAddressChange.
        /// On "N", the address and its id are cleared at once.
        /// </summary>
        void CheckAmendPickUpAddressRequired(Answer a)
        {
            if (a.QuestionAnswer == "Y")
            {
                SJPDeclareStep = DeclareStep.AmendPickUpAddressName;
                _amendingAddress = SelectedSJP.PickupAddress ?? new SafeJourneyPlanAddress
                    {
                        SjpId = SelectedSJP.SjpId,
                        ProfileId = SelectedSJP.ProfileId,
                    };
            }
            else if (a.QuestionAnswer == "N")
            {
                // clear pickup address
                SJPDeclareStep = DeclareStep.None;
                SelectedSJP.PickupAddress = null;
                SelectedSJP.PickupAddressID = null;
            }
        }

        /// <summary>
        /// The five public setters serve all five plan address flows. They need _amendingAddress to
        /// have been set by the matching Required handler.
        /// </summary>
        public void CheckAmendAddressName(Answer a)
        {
            _amendingAddress.Name = a.QuestionAnswer;
        }

        public void CheckAmendAddressStreet(Answer a)
        {
            _amendingAddress.Street = a.QuestionAnswer;
        }

        public void CheckAmendAddressSuburb(Answer a)
        {
            _amendingAddress.Suburb = a.QuestionAnswer;
        }

        public void CheckAmendAddressState(Answer a)
        {
            _amendingAddress.State = a.QuestionAnswer;
        }

        public void CheckAmendAddressPostcode(Answer a)
        {
            _amendingAddress.Postcode = a.QuestionAnswer;
        }

        /// <summary>
        /// Attaches the edited address and copies its Id into PickupAddressID so the two stay in
        /// step. The same pattern is used for the other four address kinds.
        /// </summary>
        private void ApplyPickupAddressChange()
        {
            _selectedSJP.PickupAddress = _amendingAddress;
            _selectedSJP.PickupAddressID = _amendingAddress.Id;
        }

        private void ApplyDeliveryAddressChange()
        {
            _selectedSJP.DeliveryAddress = _amendingAddress;
            _selectedSJP.DeliveryAddressID = _amendingAddress.Id;
        }

        private void ApplyConsignorChange()
        {
            _selectedSJP.Consignor = _amendingAddress;
            _selectedSJP.ConsignorID = _amendingAddress.Id;
        }

        private void ApplyConsigneeChange()
        {
            _selectedSJP.Consignee = _amendingAddress;
            _selectedSJP.ConsigneeID = _amendingAddress.Id;
        }

        private void ApplyContractorChange()
        {
            _selectedSJP.Contractor = _amendingAddress;
            _selectedSJP.ContractorID = _amendingAddress.Id;
        }

        /// <summary>
        /// Appends the built task and renumbers it to the last sequence. TasksToAmend must exist
        /// from the AmendTask step.
        /// </summary>
        private void ApplyTaskChange()
        {
            TasksToAmend.Add(_editingTask);
            ReorderTasksToAmendSequence();
        }

        /// <summary>
        /// Same as the pickup handler, working on the plan's delivery address.
        /// </summary>
        void CheckAmendDeliveryAddress(Answer a)
        {
            if (a.QuestionAnswer == "Y")
            {
                SJPDeclareStep = DeclareStep.AmendDeliveryAddressName;
                _amendingAddress = SelectedSJP.DeliveryAddress ?? new SafeJourneyPlanAddress
                    {
                        SjpId = SelectedSJP.SjpId,
                        ProfileId = SelectedSJP.ProfileId,
                    };
            }
            else if (a.QuestionAnswer == "N")
            {
                // clear
                SelectedSJP.DeliveryAddress = null;
                SelectedSJP.DeliveryAddressID = null;
                SJPDeclareStep = DeclareStep.None;
            }
        }

        /// <summary>
        /// Same as the pickup handler, working on the plan's consignor.
        /// </summary>
        void CheckAmendConsignor(Answer a)
        {
            if (a.QuestionAnswer == "Y")
            {
                SJPDeclareStep = DeclareStep.AmendConsignorName;
                _amendingAddress = SelectedSJP.Consignor ?? new SafeJourneyPlanAddress
                    {
                        SjpId = SelectedSJP.SjpId,
                        ProfileId = SelectedSJP.ProfileId,
                    };
            }
            else if (a.QuestionAnswer == "N")
            {
                // clear
                SelectedSJP.Consignor = null;
                SelectedSJP.ConsignorID = null;
                SJPDeclareStep = DeclareStep.None;
            }
        }

        /// <summary>
        /// Same as the pickup handler, working on the plan's consignee.
        /// </summary>
        void CheckAmendConsignee(Answer a)
        {
            if (a.QuestionAnswer == "Y")
            {
                SJPDeclareStep = DeclareStep.AmendConsigneeName;
                _amendingAddress = SelectedSJP.Consignee ?? new SafeJourneyPlanAddress
                    {
                        SjpId = SelectedSJP.SjpId,
                        ProfileId = SelectedSJP.ProfileId,
                    };
            }
            else if (a.QuestionAnswer == "N")
            {
                // clear
                SelectedSJP.Consignee = null;
                SelectedSJP.ConsigneeID = null;
                SJPDeclareStep = DeclareStep.None;
            }
        }

        /// <summary>
        /// Same as the pickup handler, working on the plan's contractor.
        /// </summary>
        void CheckAmendContractor(Answer a)
        {
            if (a.QuestionAnswer == "Y")
            {
                SJPDeclareStep = DeclareStep.AmendContractorName;
                _amendingAddress = SelectedSJP.Contractor ?? new SafeJourneyPlanAddress
                    {
                        SjpId = SelectedSJP.SjpId,
                        ProfileId = SelectedSJP.ProfileId,
                    };
            }
            else if (a.QuestionAnswer == "N")
            {
                // clear
                SelectedSJP.Contractor = null;
                SelectedSJP.ContractorID = null;
                SJPDeclareStep = DeclareStep.None;
            }
        }

        void CheckAmendTrailer(Answer a)
        {
            if (a.QuestionAnswer == "Y")
            {
            }
            else if (a.QuestionAnswer == "N")
            {
                SJPDeclareStep = DeclareStep.None;
            }
        }

        /// <summary>
        /// Acts only on a "Y" answer. Complete and declare set QuestionType and send whatever
        /// Answers holds at that moment, usually null, so no question list is shown on this path.
        /// The listener event is raised for every answer.
        /// </summary>
        void SingleQuestionAnswered(Answer a)
        {
            switch ((SjpQuestions)a.QuestionId)
            {
                case SjpQuestions.ConfirmComplete:
                    if (a.QuestionAnswer.Equals("Y"))
                    {
                        // Setting EndQuestion makes SendQuestionAnswers complete the plan and
                        // clear the selection.
                        QuestionType = SjpQuestions.EndQuestion;
                        SendQuestionAnswers();
                        ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("SJP Completed", true);
                    }
                    break;

                case SjpQuestions.ConfirmDeclare:
                    if (a.QuestionAnswer.Equals("Y"))
                    {
                        QuestionType = SjpQuestions.StartQuestion;
                        SendQuestionAnswers();
                        ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("SJP Declared", true);
                    }
                    break;

                case SjpQuestions.ConfirmReject:
                    if (a.QuestionAnswer.Equals("Y"))
                    {
                        // Reject clears the selection before the status text is shown.
                        Reject();
                        ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("SJP Rejected", true);
                    }
                    break;
            }

            if (OnQuestionAnswered != null)
            {
                // Raised after the action, so listeners of a "Y" to complete or reject already see
                // SelectedSJP as null.
                OnQuestionAnswered((SjpQuestions)a.QuestionId, a.QuestionAnswer);
            }
        }
    }
}
