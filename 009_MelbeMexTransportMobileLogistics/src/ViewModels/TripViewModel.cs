/*
 * Runs the pre-trip and post-trip check flow on top of the shared QuestionsViewModel. When a trip
 * starts, the matching service either hands a plain question set to the questions view or supplies
 * a template that becomes TripItems, with a Review item added and any signature item moved last.
 * Navigation walks _currentTripTemplateItem, and within inspection items also _currentInspection.
 * Each step calls InitialiseStage and raises TripStageChanged so the view can redraw. Completion,
 * stop-work and incorrect answers all go through SetAnswers, which copies template answers into
 * the service before they are sent and the state is reset. Cached trips can also be flattened into
 * display rows for a log screen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.ShellApi;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Sys;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset;
using Association = MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset.Association;
using MelbeMex.Sys.Services;
namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    /// <summary>
    /// Holds the trip progress as two cursors: the TripItems index and the inspection answer index.
    /// PropertyChanged names such as TripStageChanged, TripComplete, TripCancelled, TripInValid and
    /// StartIncident tell the view what happened.
    /// </summary>
    public class TripViewModel : ViewModelBase
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(TripViewModel));

        /// <summary>
        /// None means no trip is running. In that state CurrentService returns null and question
        /// notifications are ignored.
        /// </summary>
        public enum TripState
        {
            None,
            PreTrip,
            PostTrip
        }

        /// <summary>
        /// Review is not a template type. It is added by TripQuestionsChanged. NonTemplate is also
        /// the resting value after any trip ends or is cancelled.
        /// </summary>
        public enum TripStage
        {
            None,
            NonTemplate,
            Question,
            AssetDec,
            Inspection,
            Review,
            Signature,
            Incident
        }

        /// <summary>
        /// Shared instance resolved from the container. Its PropertyChanged triggers rewiring of
        /// the trip services.
        /// </summary>
        private readonly LogisticsViewModel _logisticsViewModel;
        /// <summary>
        /// Shared question engine. It is reused for legacy question sets, template question items,
        /// review and the single incident question.
        /// </summary>
        private readonly QuestionsViewModel _questionsViewModel;
        /// <summary>
        /// Both services use the same interface. CurrentService picks one of them according to
        /// _tripState.
        /// </summary>
        private IPreTripService _preTripService;
        private IPreTripService _postTripService;
        /// <summary>
        /// Exposed read-only through CurrentTripState. It is changed only by StartTrip and by the
        /// reset paths.
        /// </summary>
        private TripState _tripState;
        /// <summary>
        /// Index into TripItems, set to -1 for a legacy question set. MoveToNextStage can push it
        /// to TripItems.Count just before CompleteTrip runs.
        /// </summary>
        private int _currentTripTemplateItem;
        /// <summary>
        /// Index into the Answers of the current inspection item. Each answer holds one inspected
        /// target: the unit itself or one attached asset.
        /// </summary>
        private int _currentInspection;
        /// <summary>
        /// Subscribes to both shared view models first so no later change is missed. Services are
        /// wired now only if logistics is already running; otherwise
        /// LogisticsViewModelPropertyChanged does it later.
        /// </summary>
        public TripViewModel()
        {
            _questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();
            _questionsViewModel.PropertyChanged += QuestionsViewModelOnPropertyChanged;
            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;
            _tripState = TripState.None;
            CurrentTripStage = TripStage.NonTemplate;
            TripItems = new List<TripTemplateItemAnswerPair>();

            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running && _logisticsViewModel.Logistics != null)
            {
                // Without this, a view model created after logistics started would keep null
                // services and every StartTrip would complete at once.
                InitialiseTripServcies();
            }
        }

        /// <summary>
        /// Set true after a question is answered incorrectly. Cleared on the next StartTrip.
        /// </summary>
        public bool ShowLogin { get; set; }

        /// <summary>
        /// Set true by StopWork. Cleared on the next StartTrip.
        /// </summary>
        public bool ShowStopWork { get; set; }

        public TripState CurrentTripState
        {
            get
            {
                return _tripState;
            }
        }

        public TripStage CurrentTripStage
        {
            get; private set;
        }

        /// <summary>
        /// Null once the questions view has run past its last or first question. Callers of
        /// ValidationError must only use it while a question is current.
        /// </summary>
        public QuestionTag CurrentQuestion
        {
            get
            {
                return _questionsViewModel.CurrentQuestionAnswered;
            }
        }

        /// <summary>
        /// Rebuilt only for template trips. A legacy question set leaves its contents from an
        /// earlier trip untouched.
        /// </summary>
        public List<TripTemplateItemAnswerPair> TripItems
        {
            get; private set;
        }

        public int LastScrollerYPosition { get; set; }

        /// <summary>
        /// Compares the cursor with the last index. For example, two question items plus a
        /// signature give [Question, Question, Review, Signature], so only index 3 is last.
        /// </summary>
        public bool IsLastStage
        {
            get
            {
                if (_currentTripTemplateItem == TripItems.Count - 1)
                    return true;
                return false;
            }
        }

        public string ValidationError
        {
            get { return CurrentQuestion.Question.IncorrectAnswerMessage; }
        }

        /// <summary>
        /// Only valid in the Inspection stage, where _currentInspection points into the current
        /// item's answers. Every other stage returns null.
        /// </summary>
        public Inspection CurrentInspection
        {
            get
            {
                if (CurrentTripStage == TripStage.Inspection)
                {
                    return TripItems[_currentTripTemplateItem].Answers[_currentInspection].Inspection;
                }
                return null;
            }
        }

        public string VehicleDisplayName
        {
            get { return _logisticsViewModel.Logistics.CurrentProfile.VehicleDisplayName; }
        }

        public string StatusBarText { get; set; }

        /// <summary>
        /// Only shown inside template question items past the first item. Other stages handle back
        /// through their own screens.
        /// </summary>
        public bool ShowBackButton
        {
            get
            {
                if (CurrentTripStage == TripStage.Question && _currentTripTemplateItem > 0)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Legacy sets are first when the current question has no predecessor. Template trips are
        /// only first on item 0: for a question item, the same predecessor test applies; for an
        /// inspection item, only answer 0 counts; any other stage at item 0 counts as first.
        /// </summary>
        public bool IsFirstQuestion
        {
            get
            {
                if (CurrentTripStage == TripStage.NonTemplate)
                {
                    if (_questionsViewModel.CurrentQuestionAnswered != null && _questionsViewModel.CurrentQuestionAnswered.PreviousQuestion == null)
                        return true;
                }
                else
                {
                    if (_currentTripTemplateItem == 0)
                    {
                        if (CurrentTripStage == TripStage.Question)
                        {
                            if (_questionsViewModel.CurrentQuestionAnswered != null && _questionsViewModel.CurrentQuestionAnswered.PreviousQuestion == null)
                                return true;
                        }
                        else
                        {
                            if (CurrentTripStage == TripStage.Inspection && _currentInspection > 0)
                                return false;
                            return true;
                        }
                    }
                }
                return false;
            }
        }
        #region Personal Logs
        /// <summary>
        /// Reads only the pre-trip service's cache, filtered by driver. If the login service or its
        /// provider is not there, driver id 0 is used, so only cached entries with DriverID 0
        /// appear.
        /// </summary>
        public List<CachedTripTemplateAnswer> PreTrips
        {
            get
            {
                var driverInfoProvider = (ServicesList.Instance["LoginService"] as LoginService)?["MccLoginProvider"] as IDriverInfoProvider;
                int driverID = driverInfoProvider?.GetDriverInfo()?.DriverId ?? 0;
                return _preTripService.CachedTripAnswers.Where(n => n.DriverID == driverID).ToList();
            }
        }

        public CachedTripTemplateAnswer SelectedTrip { get; set; }
        public List<CachedTripAnswerDisplayItem> SelectedTripDisplayItem { get; set; }
        public CachedAnsweredQuestions SelectedTripAnswers { get; set; }

        public List<CachedTripAnswerDisplayItem> SelectedTripAdditionalAnswers { get; set; }
        public string SelectedTripAdditionalQuestionTitle { get; set; }
        #endregion

        #region Trip
        /// <summary>
        /// Each trip begins by clearing the chosen service's answers. If there is no service or it
        /// reports no questions, the trip completes at once and raises TripComplete. Otherwise
        /// TripQuestionsChanged builds the first stage.
        /// </summary>
        public void StartTrip(bool preTrip)
        {
            ShowLogin = false;
            ShowStopWork = false;
            if (preTrip)
            {
                _tripState = TripState.PreTrip;
                _preTripService?.ResetAnswers();
                if (_preTripService == null || !_preTripService.IsPreTripQuestions)
                {//no pretrip forms so we are complete
                    CompleteTrip();
                    return;
                }
                TripQuestionsChanged(true);
            }
            else
            {
                _tripState = TripState.PostTrip;
                _postTripService?.ResetAnswers();
                // The post-trip branch checks the same IsPreTripQuestions flag, but on the
                // post-trip service.
                if (_postTripService == null || !_postTripService.IsPreTripQuestions)
                {//no posttrip forms so we are complete
                    CompleteTrip();
                    return;
                }
                TripQuestionsChanged(false);
            }
        }

        /// <summary>
        /// Leaving an asset declaration first records a Redeclared answer for every asset still on
        /// board that has no answer yet. Only then does the cursor advance.
        /// </summary>
        public void NextButtonPressed()
        {
            if (CurrentTripStage == TripStage.AssetDec)
            {
                AddAssetRedeclare();
            }

            MoveToNextStage();
        }

        public void BackButtonPressed()
        {
            GoBackToStage();
        }

        public void CancelButtonPressed()
        {
            CancelTrip();
        }

        /// <summary>
        /// Writes to Answers[0], so the current item must already hold at least one answer.
        /// </summary>
        public void SaveSignature(byte[] signature)
        {
            TripItems[_currentTripTemplateItem].Answers[0].Signature = signature;
        }

        /// <summary>
        /// tag.Item1 is matched against ItemId, and tag.Item2 is handed to ReviewQuestion. Only
        /// question items rebuild the question view. For other stages only the stage and cursor
        /// change, and StatusBarText is left as it was.
        /// </summary>
        public void ReviewItem(Tuple<int, string> tag)
        {
            TripTemplateItemAnswerPair item = TripItems.Where(a => a.Item.ItemId == tag.Item1).FirstOrDefault();
            if (item != null)
            {
                CurrentTripStage = item.Stage;
                _currentTripTemplateItem = TripItems.FindIndex(a => a.Item.ItemId == tag.Item1);

                switch (item.Stage)
                {
                    case TripStage.Question:
                        {
                            var ql = ServicesList.Instance["Models"] as ModelList;
                            var lm = ql.GetModel("Lists") as IListModel;
                            QuestionList list = lm.GetListNoDownload(item.Item.ItemListId) as QuestionList;
                            
                            // Loads the list from local storage without downloading. The item's
                            // stored answers are passed in so the review shows what was entered.
                            _questionsViewModel.InitialiseNewQuestions(list, item.Answers[0].QuestionAnswers, CurrentService.IsPreTrip, true, false);
                            _questionsViewModel.ActionTitleBarName = CurrentService.IsPreTrip ? "  PRE TRIP" : "  POST TRIP";
                            _questionsViewModel.ReviewQuestion(tag.Item2);
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Acts as a toggle against pending removals within the current item. If the asset was
        /// removed earlier, the Disassociation answer is dropped and nothing is added. For example,
        /// removing trailer A and then adding it back leaves no answer for A.
        /// </summary>
        public void AddAsset(AssetOnBoard asset, int terminalCreationId)
        {
            //first remove if it had already been removed
            TripTemplateItemAnswerPair item = TripItems[_currentTripTemplateItem];
            TripTemplateItemAnswer exists = item.Answers.Where(ass => ass.Association.AssetUniqueId == asset.AssetUniqueId && ass.Association.AssociationType == AssociationTypes.Disassociation).FirstOrDefault();
            if (exists != null)
            {
                item.Answers.Remove(exists);
                return;
            }

            TripTemplateItemAnswer newAnswer = new TripTemplateItemAnswer(TripItems[_currentTripTemplateItem].Item);
            newAnswer.Association = new Association() { AssetListId = asset.AssetListId, AssetUniqueId = asset.AssetUniqueId, AssociationType = AssociationTypes.Association, TerminalCreationId = terminalCreationId, SlaveVehicleId = asset.SlaveVehicleId };
            TripItems[_currentTripTemplateItem].Answers.Add(newAnswer);
            // Only a new Association reaches here. The data handler is asked for the asset's
            // defects and incidents.
            _logisticsViewModel.Logistics.Mcc.DataHandler.RequestAssetsDefects(asset.AssetUniqueId, asset.SlaveFleetId, asset.SlaveVehicleId);
            _logisticsViewModel.Logistics.Mcc.DataHandler.RequestAssetsIncidents(asset.AssetUniqueId, asset.SlaveFleetId, asset.SlaveVehicleId);
        }

        /// <summary>
        /// Mirrors AddAsset. Undoing an add just drops the Association answer. Otherwise any
        /// Redeclared answer is replaced by a Disassociation, so an asset gets at most one of those
        /// two answers from this method.
        /// </summary>
        public void RemoveAsset(AssetOnBoard asset, int terminalCreationId)
        {
            //first remove if it had already been added
            TripTemplateItemAnswerPair item = TripItems[_currentTripTemplateItem];

            TripTemplateItemAnswer exists = item.Answers.Where(ass => ass.Association.AssetUniqueId == asset.AssetUniqueId && ass.Association.AssociationType == AssociationTypes.Association).FirstOrDefault();
            if (exists != null)
            {
                item.Answers.Remove(exists);
                return;
            }
            exists = item.Answers.Where(ass => ass.Association.AssetUniqueId == asset.AssetUniqueId && ass.Association.AssociationType == AssociationTypes.Redeclared).FirstOrDefault();
            if (exists != null)
            {
                item.Answers.Remove(exists);
            }

            TripTemplateItemAnswer newAnswer = new TripTemplateItemAnswer(TripItems[_currentTripTemplateItem].Item);
            newAnswer.Association = new Association() { AssetListId = asset.AssetListId, AssetUniqueId = asset.AssetUniqueId, AssociationType = AssociationTypes.Disassociation, TerminalCreationId = terminalCreationId, SlaveVehicleId = asset.SlaveVehicleId };
            TripItems[_currentTripTemplateItem].Answers.Add(newAnswer);
        }

        /// <summary>
        /// Joins the names of the assets currently on board with ", ". Empty names add nothing, so
        /// a list of only empty names also returns "None".
        /// </summary>
        public string GetAssetSummary()
        {
            StringBuilder sb = new StringBuilder();
            foreach (AssetOnBoard asset in _logisticsViewModel.Logistics.TrackableAssetsModel.Assets)
            {
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(asset.Name);
            }
            if (sb.Length == 0)
                return "None";
            return sb.ToString();
        }

        /// <summary>
        /// Sends the answers down the incorrect-answer path, because the false argument calls
        /// QuestionsAnsweredIncorrectly. It then flags stop-work for this view and the summary, and
        /// raises TripInValid.
        /// </summary>
        public void StopWork()
        {
            SendAnswersAndResetModel(false);

            ShowStopWork = true;
            ServiceContainer.Resolve<SummaryViewModel>().ShowNotification =
                SummaryViewModel.ShowNotifications.ShowStopWork;
            OnPropertyChanged("TripInValid");
        }

        /// <summary>
        /// Only one incident is kept per item. An earlier incident is cancelled through
        /// IncidentReportViewModel before the new one replaces it, and then the trip advances.
        /// </summary>
        public void AddIncident(UnitCreatedIncident incident)
        {
            //first remove if already there
            TripTemplateItemAnswerPair item = TripItems[_currentTripTemplateItem];
            if (item.Answers[0].Incident != null)
            {
                IncidentReportViewModel vm = ServiceContainer.Resolve<IncidentReportViewModel>();
                vm.CancelIncidentForTrip(item.Answers[0].Incident);
            }
            item.Answers[0].Incident = incident;
            MoveToNextStage();
        }

        /// <summary>
        /// Re-runs the current Incident stage. This clears CreateIncident and shows the yes/no
        /// incident question again.
        /// </summary>
        public void CancelCreateIncident()
        {
            InitialiseStage();
        }
        #endregion

        #region Private
        void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            _log.DebugFormat("prop changed event {0}", args.PropertyName);
            // Any change of this property, in either direction, rewires the services.
            // InitialiseTripServcies sets them to null when Logistics is gone.
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                InitialiseTripServcies();
            }
        }

        /// <summary>
        /// Handlers are removed from the old services before the references are replaced. Without
        /// this, a repeated state change would attach TripQuestionsChanged twice or leave it on
        /// stale services.
        /// </summary>
        private void InitialiseTripServcies()
        {
            //add / remove handlers
            if (_preTripService != null)
            {
                _preTripService.OnQuestionsChanged -= TripQuestionsChanged;
            }
            if (_postTripService != null)
            {
                _postTripService.OnQuestionsChanged -= TripQuestionsChanged;
            }

            _preTripService = null;
            _postTripService = null;
            if (_logisticsViewModel.Logistics != null)
            {
                _preTripService = _logisticsViewModel.Logistics.PreTrip;
                _postTripService = _logisticsViewModel.Logistics.PostTrip;
            }

            if (_preTripService != null)
            {
                _preTripService.OnQuestionsChanged += TripQuestionsChanged;
            }
            if (_postTripService != null)
            {
                _postTripService.OnQuestionsChanged += TripQuestionsChanged;
            }
        }

        /// <summary>
        /// Called by StartTrip and by the services when their questions change. An event from the
        /// service not in use is ignored. A template is flattened so the signature goes after
        /// Review. For example, [Question, Signature, Inspection] becomes [Question, Inspection,
        /// Review, Signature].
        /// </summary>
        private void TripQuestionsChanged(bool isPreTrip)
        {
            //check that the pre or post service is the same as the state we are in
            IPreTripService service = CurrentService;
            if (service == null || service.IsPreTrip != isPreTrip)
            {//should not happen
                return;
            }

            if (!service.IsPreTripQuestions)
            {//form changed so reset everything
                CurrentTripStage = TripStage.None;
                _tripState = TripState.None;
                StatusBarText = null;
                OnPropertyChanged("TripStageChanged");
            }
            else
            {//initialise
                if (service.TripTemplate == null)
                {//legacy straing a question set
                    CurrentTripStage = TripStage.NonTemplate;
                    // The questions view keeps these answers itself, which is why SetAnswers
                    // returns early for NonTemplate.
                    _questionsViewModel.InitialiseNewQuestions(service.Questions, service.Answers, CurrentService.IsPreTrip, true, true);
                    _questionsViewModel.ActionTitleBarName = service.IsPreTrip ? "  PRE TRIP" : "  POST TRIP";
                    // Marks that no template item is current. TripItems is not touched.
                    _currentTripTemplateItem = -1;

                    OnPropertyChanged("TripStageChanged");
                }
                else
                {//template
                    _currentTripTemplateItem = 0;
                    TripItems.Clear();
                    TripTemplateItemAnswerPair signatureItem = null;
                    foreach (TripTemplateItem item in service.TripTemplate.ListItems)
                    {
                        if (item.TripTemplateType == TripTemplateTypes.Signature)
                        {//signature should be last, after the review
                            signatureItem = new TripTemplateItemAnswerPair(item);
                            continue;
                        }
                        TripItems.Add(new TripTemplateItemAnswerPair(item));
                    }

                    // Review is added only when at least one non-signature item exists. A template
                    // with only a signature therefore yields just [Signature].
                    if (TripItems.Count > 0)
                    {
                        TripItems.Add(new TripTemplateItemAnswerPair(TripStage.Review));
                    }

                    if (signatureItem != null)
                    {
                        TripItems.Add(signatureItem);
                    }
                    // Starts at item 0 with start=true, so a question item opens at its first
                    // question.
                    InitialiseStage();
                }
            }
        }

        /// <summary>
        /// Handles notifications from the shared questions view while a trip owns it.
        /// </summary>
        void QuestionsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            //only act on notifications if i have initiated a trip
            if (_tripState == TripState.None)
                return;


            // Inspection, asset declaration, signature and incident stages are ignored here. The
            // incident question reports back through the callbacks given to AnswerSingleQuestion.
            if (CurrentTripStage != TripStage.NonTemplate && CurrentTripStage != TripStage.Question && CurrentTripStage != TripStage.Review)
                return;

            if (propertyChangedEventArgs.PropertyName.Equals("CancelQuestionsPressed"))
            {
                CancelTrip();
                return;
            }

            // Each of these names means the question view moved.
            if (propertyChangedEventArgs.PropertyName.Equals("SavePressed") || propertyChangedEventArgs.PropertyName.Equals("QuestionsChanged") || propertyChangedEventArgs.PropertyName.Equals("QuestionChanged"))
            {
                // A null current question in a template item means the view ran off either end of
                // its list. LastButtonPressed decides the direction: back to the previous item, or
                // on to the next one.
                if (CurrentTripStage == TripStage.Question && _questionsViewModel.CurrentQuestionAnswered == null)
                {
                    if (_questionsViewModel.LastButtonPressed == QuestionsViewModel.ButtonPressed.Back)
                    {
                        GoBackToStage();
                    }
                    else
                    {
                        MoveToNextStage();
                    }
                }
                else if (CurrentTripStage == TripStage.NonTemplate && _questionsViewModel.CurrentQuestionAnswered == null)
                {
                    // A legacy set has no further stages, so finishing its questions finishes the
                    // trip.
                    CompleteTrip();
                }
                else
                {
                    OnPropertyChanged("QuestionChanged");
                }

            }
            if (propertyChangedEventArgs.PropertyName.Equals("QuestionIncorrect"))
            {
                // Answers are sent through QuestionsAnsweredIncorrectly and the trip is reset
                // before the view is told to show the login.
                SendAnswersAndResetModel(false);

                ShowLogin = true;
                OnPropertyChanged("TripInValid");
            }
            if (propertyChangedEventArgs.PropertyName.Equals("GoToReview"))
            {
                // Review sits last unless a signature item was moved after it. In that case Review
                // is second to last.
                if (TripItems[TripItems.Count - 1].Stage == TripStage.Review)
                    _currentTripTemplateItem = TripItems.Count - 1;
                else
                    _currentTripTemplateItem = TripItems.Count - 2;
                InitialiseStage();
            }
        }

        /// <summary>
        /// Returns null when no trip is running. Callers that dereference it, such as
        /// InitialiseStage and SetAnswers, must only run during a trip.
        /// </summary>
        private IPreTripService CurrentService
        {
            get
            {
                switch (_tripState)
                {
                    case TripState.PreTrip:
                        return _preTripService;
                    case TripState.PostTrip:
                        return _postTripService;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// start is true when entering an item going forwards. It is false when coming back from a
        /// later item, so question items reopen at their last question and inspection items at
        /// their last answer.
        /// </summary>
        private void InitialiseStage(bool start = true)
        {
            TripTemplateItemAnswerPair item = TripItems[_currentTripTemplateItem];
            CurrentTripStage = item.Stage;
            string stageTitle = "";
            switch (item.Stage)
            {
                case TripStage.Question:
                    {
                        stageTitle = "Questions";
                        var ql = ServicesList.Instance["Models"] as ModelList;
                        var lm = ql.GetModel("Lists") as IListModel;
                        QuestionList list = lm.GetListNoDownload(item.Item.ItemListId) as QuestionList;
                        _questionsViewModel.InitialiseNewQuestions(list, item.Answers[0].QuestionAnswers, CurrentService.IsPreTrip, true, false);
                        _questionsViewModel.ActionTitleBarName = CurrentService.IsPreTrip ? "  PRE TRIP" : "  POST TRIP";
                        // Only happens after a back step, so the driver lands on the question they
                        // answered last.
                        if (!start)
                            _questionsViewModel.GotoLastQuestion();
                    }
                    break;
                case TripStage.Inspection:
                {
                    stageTitle = "Inspection";
                    
                    // On a forward entry the inspection answers are reconciled with what is
                    // attached now. Existing answers are reused so earlier work survives; missing
                    // ones are created; unmatched ones are removed. For example, answers [unit,
                    // trailer A] with only trailer B now attached become [unit, B].
                    if (start)
                    {
                        _currentInspection = 0;

                        var item2 = TripItems[_currentTripTemplateItem];
                        // A separate list of candidates for removal. Matched answers are taken out
                        // of it, and whatever remains is deleted from Answers afterwards.
                        var currentUncheckedAnswers = item2.Answers.ToList();
                        
                        // The unit's own answer is matched by the profile's current fleet and unit
                        // ids.
                        TripTemplateItemAnswer defaultAnswer = item2.Answers.Where(a => a.Inspection.InspectedFleetId == _logisticsViewModel.Logistics.CurrentProfile.CurrentFleetId && a.Inspection.InspectedVehicleId == _logisticsViewModel.Logistics.CurrentProfile.CurrentUnitId).FirstOrDefault();
                        if (defaultAnswer == null)
                        {
                            TripTemplateItemAnswer inspectionItem = new TripTemplateItemAnswer(TripItems[_currentTripTemplateItem].Item);
                            // InspectedAssetUniqueKey -1 marks the answer for the unit itself
                            // rather than an attached asset.
                            inspectionItem.Inspection = new InspectionDisplay()
                            {
                                DefectTemplateUniqueKey = _logisticsViewModel.Logistics.CurrentProfile.DefectTemplateUniqueKey,//batchserver, looks up true defect template. itm.InspectionTemplateId is defect tempalte v defect group
                                InspectedAssetUniqueKey = -1,
                                InspectedFleetId = _logisticsViewModel.Logistics.CurrentProfile.CurrentFleetId,
                                InspectedVehicleId = _logisticsViewModel.Logistics.CurrentProfile.CurrentUnitId,
                                InspectedItems = new List<InspectionItem>()
                            };
                            item2.Answers.Add(inspectionItem);
                        }
                        else
                        {
                            currentUncheckedAnswers.Remove(defaultAnswer);
                        }

                        var attachedAssets = _logisticsViewModel.Logistics.TrackableAssetsModel.Assets;
                        foreach (var asset in attachedAssets)
                        {
                            // Asset answers are matched on asset id plus slave fleet and vehicle.
                            // A change in any of these counts as a different target.
                            TripTemplateItemAnswer assetInspection = item2.Answers.Where(a => a.Inspection.InspectedAssetUniqueKey == asset.AssetUniqueId && a.Inspection.InspectedFleetId == asset.SlaveFleetId && a.Inspection.InspectedVehicleId == asset.SlaveVehicleId).FirstOrDefault();
                            if (assetInspection == null)
                            {
                                TripTemplateItemAnswer inspectionItem = new TripTemplateItemAnswer(TripItems[_currentTripTemplateItem].Item);
                                inspectionItem.Inspection = new InspectionDisplay()
                                {
                                    DefectTemplateUniqueKey = asset.DefectTemplateUniqueKey ?? _logisticsViewModel.Logistics.CurrentProfile.DefectTemplateUniqueKey,
                                    InspectedAssetUniqueKey = asset.AssetUniqueId,
                                    InspectedFleetId = asset.SlaveFleetId,
                                    InspectedVehicleId = asset.SlaveVehicleId,
                                    InspectedItems = new List<InspectionItem>(),
                                    SelectedAsset = asset
                                };
                                item2.Answers.Add(inspectionItem);
                            }
                            else
                            {
                                currentUncheckedAnswers.Remove(assetInspection);
                            }
                        }

                        foreach (TripTemplateItemAnswer uncheckedAnswer in currentUncheckedAnswers)
                        {
                            item2.Answers.Remove(uncheckedAnswer);
                        }
                    }
                    else
                        _currentInspection = TripItems[_currentTripTemplateItem].Answers.Count - 1;

                    // Always opens the inspection view on the answer chosen above.
                    ServiceContainer.Resolve<InspectionViewModel>()
                                        .StartInspection(TripItems[_currentTripTemplateItem].Answers[_currentInspection].Inspection as InspectionDisplay, false);
                }
                    break;
                case TripStage.AssetDec:
                    {
                        stageTitle = "Asset Declaration";
                        // Entering the declaration resets this flag on the assets view.
                        ServiceContainer.Resolve<TrackableAssetsViewModel>().JobActionInProgress = false;
                    }
                    break;
                case TripStage.Review:
                    stageTitle = "Review";

                    break;
                case TripStage.Signature:
                    stageTitle = "Signature";

                    break;
                case TripStage.Incident:
                    {
                        stageTitle = "Incident";
                        // Entering the incident item always starts in question mode. GoBackToStage
                        // reads CreateIncident to decide how to go back.
                        CreateIncident = false;
                        // A single yes/no question with id 0, titled with the item name. Its
                        // answer goes to IncidentQuestionAnswered, and back and cancel map to the
                        // trip buttons.
                        QuestionTag tag = new QuestionTag(new QuestionItem(0, item.Item.Name, QuestionTypes.YesNo), null, 1);
                        tag.QuestionTitle = "Incident";
                        _questionsViewModel.AnswerSingleQuestion(
                            tag,
                            IncidentQuestionAnswered,
                            BackButtonPressed,
                            CancelButtonPressed);

                        // Restores an earlier answer so revisiting the item shows Y or N already
                        // chosen.
                        if (item.Answers[0].IncidentYesAnswer.HasValue)
                        {
                            _questionsViewModel.Answers.SetAnswer(new Answer(0, item.Answers[0].IncidentYesAnswer.Value ? "Y" : "N"));
                        }
                    }
                    break;
            }

            // Placeholder {3} comes first. For example, the second of five pre-trip items, an
            // inspection, reads "Pre Trip - 2 of 5 - Inspection".
            StatusBarText = string.Format("{3} - {0} of {1} - {2}", _currentTripTemplateItem + 1, TripItems.Count,
                                          stageTitle, CurrentService.IsPreTrip ? "Pre Trip" : "Post Trip");

            OnPropertyChanged("TripStageChanged");
        }

        /// <summary>
        /// Inspection items are walked answer by answer before the cursor moves to the next item.
        /// For example, with 3 answers, _currentInspection goes from 2 to 3, which is not less than
        /// 3, so the next item starts. Moving past the last item completes the trip.
        /// </summary>
        void MoveToNextStage()
        {
            bool move = false;


            if (CurrentTripStage == TripStage.Inspection)
            {
                _currentInspection++;
                if (_currentInspection >= TripItems[_currentTripTemplateItem].Answers.Count)
                {
                    _currentTripTemplateItem++;
                    move = true;
                }
            }
            else
            {
                _currentTripTemplateItem++;
                move = true;
            }

            if (move)
            {
                if (_currentTripTemplateItem < TripItems.Count)
                {
                    InitialiseStage();
                }
                else
                {
                    CompleteTrip();
                }
            }
            else
            {//inspection
                // The item is unchanged, so only the inspection view restarts, on the next answer.
                ServiceContainer.Resolve<InspectionViewModel>().StartInspection(TripItems[_currentTripTemplateItem].Answers[_currentInspection].Inspection as InspectionDisplay, false);
                OnPropertyChanged("TripStageChanged");
            }
        }

        /// <summary>
        /// Inverse of MoveToNextStage, with start=false so stages reopen at their end.
        /// </summary>
        void GoBackToStage()
        {
            bool move = false;

            if (CurrentTripStage == TripStage.Inspection)
            {
                // Only from the summary step does back leave the current inspection answer.
                // Earlier steps are undone inside the inspection view.
                if (ServiceContainer.Resolve<InspectionViewModel>().Step == InspectionViewModel.InspectionSteps.InspectSummary)
                {

                    _currentInspection--;
                    if (_currentInspection < 0)
                    {
                        _currentTripTemplateItem--;
                        move = true;
                    }
                }
                else
                {//just go back a step in the inspection.
                    ServiceContainer.Resolve<InspectionViewModel>().BackPressed();
                }
            }
            else if (CurrentTripStage == TripStage.Incident && CreateIncident)
            {// new incident, need to go back to the incident question
                move = true;
            }
            else
            {
                _currentTripTemplateItem--;
                move = true;
            }

            if (move)
            {
                if (_currentTripTemplateItem >= 0)
                {
                    InitialiseStage(false);
                }
                else
                {
                    // The cursor went before item 0.
                    if (_tripState == TripState.PostTrip)
                    {//cant go back from here
                        // The post trip cannot be left this way. The cursor is pinned at 0 without
                        // re-running the stage or raising an event.
                        _currentTripTemplateItem = 0;
                    }
                    else
                    {
                        // Backing out of the first pre-trip item abandons the trip without sending
                        // anything.
                        CancelTrip();
                    }
                }
            }
            else
            {//inspection
                // Reached both when stepping to the previous answer within an item and after
                // BackPressed inside an inspection. In either case the view is started on
                // _currentInspection and the page redraws.
                ServiceContainer.Resolve<InspectionViewModel>().StartInspection(TripItems[_currentTripTemplateItem].Answers[_currentInspection].Inspection as InspectionDisplay, false);
                OnPropertyChanged("TripStageChanged");
            }
        }

        /// <summary>
        /// Copies every template answer into the service in TripItems order, after clearing what
        /// the service held. It then clears defects and incidents for every removed asset and sends
        /// each inspection. It runs before the stage is reset, because a NonTemplate stage makes it
        /// return at once.
        /// </summary>
        private void SetAnswers()
        {
            if (CurrentTripStage == TripStage.NonTemplate)
            {//answers stored in the model, so dont need to do anything
                return;
            }
            if (TripItems.Count > 0)
            {
                IPreTripService service = CurrentService;
                service.TripTemplateAnswers.Clear();
                foreach (TripTemplateItemAnswerPair pair in TripItems)
                {//dont need to clean up defects etc, it happens when filling in items as it is too complex to do at this level
                    service.TripTemplateAnswers.AddRange(pair.Answers.ToArray());

                }

                // Every Disassociation in any asset declaration item drops that asset's stored
                // defects and incidents, keyed by asset id and slave vehicle.
                foreach (var item in TripItems.FindAll(t => t.Stage == TripStage.AssetDec))
                {
                    foreach (TripTemplateItemAnswer ass in item.Answers.FindAll(a => a.Association.AssociationType == AssociationTypes.Disassociation))
                    {
                        ServiceContainer.Resolve<DefectReportViewModel>().DefectReportModel.RemoveDefectsForAsset(ass.Association.AssetUniqueId, ass.Association.SlaveVehicleId);
                        ServiceContainer.Resolve<IncidentReportViewModel>().IncidentReportModel.RemoveIncidentsForAsset(ass.Association.AssetUniqueId, ass.Association.SlaveVehicleId);
                    }
                }

                // Every answer of an inspection item carries an inspection, so each one is sent
                // through the defect report model.
                foreach (var item in TripItems.FindAll(t => t.Stage == TripStage.Inspection))
                {
                    foreach (TripTemplateItemAnswer ans in item.Answers)
                    {
                        ServiceContainer.Resolve<DefectReportViewModel>().DefectReportModel.SendInspection(ans.Inspection as InspectionDisplay, false, false);
                    }
                }
            }
        }

        /// <summary>
        /// Used both after the last item and when StartTrip finds nothing to ask. The answers go
        /// through SendAnswers.
        /// </summary>
        private void CompleteTrip()
        {
            SendAnswersAndResetModel();
            //save answers
            OnPropertyChanged("TripComplete");
        }

        /// <summary>
        /// Post trip answers are sent even when incomplete. Pre trip answers are simply dropped.
        /// </summary>
        private void CancelTrip()
        {
            if (_tripState == TripState.PostTrip)
            {//just send the ones that are filled in
                SetAnswers();
                _postTripService.SendAnswers();
            }
            _tripState = TripState.None;
            StatusBarText = null;
            CurrentTripStage = TripStage.NonTemplate;

            OnPropertyChanged("TripCancelled");
        }

        /// <summary>
        /// Walks over a copy of the on-board assets. Each asset with no Association or Redeclared
        /// answer in this item is redeclared through the assets model. The returned terminal id is
        /// stored on a new Redeclared answer. A Disassociation answer does not count as existing
        /// here.
        /// </summary>
        private void AddAssetRedeclare()
        {
            TripTemplateItemAnswerPair assetsPair = TripItems[_currentTripTemplateItem];
            TrackableAssetsModel tm = _logisticsViewModel.Logistics.TrackableAssetsModel;
            TripTemplateItem item = TripItems[_currentTripTemplateItem].Item;
            List<AssetOnBoard> currentAssets = tm.Assets.ToList();
            foreach (AssetOnBoard asset in currentAssets)
            {
                TripTemplateItemAnswer existing = assetsPair.Answers.Where(a => a.Association.AssetUniqueId == asset.AssetUniqueId && (a.Association.AssociationType == AssociationTypes.Association || a.Association.AssociationType == AssociationTypes.Redeclared)).FirstOrDefault();
                if (existing != null)
                    continue;

                TripTemplateItemAnswer newAnswer = new TripTemplateItemAnswer(item);
                int terminalCreatedId = tm.RedeclareAssociation(asset);
                newAnswer.Association = new Association() { AssetListId = asset.AssetListId, AssetUniqueId = asset.AssetUniqueId, AssociationType = AssociationTypes.Redeclared, TerminalCreationId = terminalCreatedId, SlaveVehicleId = asset.SlaveVehicleId };
                assetsPair.Answers.Add(newAnswer);
            }
        }

        /// <summary>
        /// The flag chooses between SendAnswers and QuestionsAnsweredIncorrectly. The trip state is
        /// cleared afterwards, so CurrentService still resolves while sending.
        /// </summary>
        private void SendAnswersAndResetModel(bool answetCorrect = true)
        {
            SetAnswers();

            if (answetCorrect)
                CurrentService?.SendAnswers();
            else
                CurrentService.QuestionsAnsweredIncorrectly();

            _tripState = TripState.None;
            StatusBarText = null;
            CurrentTripStage = TripStage.NonTemplate;
        }
        #endregion

        #region Incident
        /// <summary>
        /// True from the moment a yes/no answer leads to an incident until the incident question is
        /// shown again or answered without one.
        /// </summary>
        public bool CreateIncident { get; private set; }
        /// <summary>
        /// True when the driver must pick from the incident template list. False when a unique key
        /// leads straight to one incident.
        /// </summary>
        public bool SelectIncidentFromTemplate { get; private set; }

        /// <summary>
        /// Stores the yes or no answer on the item's first answer. Each answer picks its own
        /// incident list and key from the template item.
        /// </summary>
        void IncidentQuestionAnswered(Answer a)
        {   
            TripTemplateItemAnswerPair item = TripItems[_currentTripTemplateItem];

            ListId incidentTemplateListId = null;
            int? uniqueKey = null;
            if (a.QuestionAnswer == "Y")
            {
                item.Answers[0].IncidentYesAnswer = true;
                incidentTemplateListId = item.Item.YesIncidentList;
                uniqueKey = item.Item.YesIncidentUniqueKey;
            }
            else
            {//no
                item.Answers[0].IncidentYesAnswer = false;
                incidentTemplateListId = item.Item.NoIncidentList;
                uniqueKey = item.Item.NoIncidentUniqueKey;
            }

            // A null list means this answer needs no incident. Any incident made earlier for the
            // item is cancelled and cleared before moving on.
            if (incidentTemplateListId == null)
            {//not incident asnwer
                if (item.Answers[0].Incident != null)
                {
                    IncidentReportViewModel vm = ServiceContainer.Resolve<IncidentReportViewModel>();
                    vm.CancelIncidentForTrip(item.Answers[0].Incident);
                    item.Answers[0].Incident = null;
                }
                MoveToNextStage();
                CreateIncident = false;
                return;
            }
            CreateIncident = true;

            IncidentReportViewModel incidentScreen = ServiceContainer.Resolve<IncidentReportViewModel>();
            if (uniqueKey.HasValue)
            {
                //direct to the incident
                SelectIncidentFromTemplate = false;
                // A false return re-runs the current stage, which clears CreateIncident and shows
                // the question again. StartIncident is not raised.
                if (!incidentScreen.CreateIncidentForTrip(incidentTemplateListId, uniqueKey.Value))
                {//already done, so move on
                    InitialiseStage();
                    return;
                }
            }
            else
            {//customise list
                // Without a key, the incident screen is told which list to offer and to start at
                // template selection.
                SelectIncidentFromTemplate = true;
                incidentScreen.IncidentTemplateListId = incidentTemplateListId;
                incidentScreen.QuestionType = IncidentReportViewModel.IncidentQuestions.IncidentTemplate;
            }
            // The view opens the incident screen. Its result comes back through AddIncident or
            // CancelCreateIncident.
            OnPropertyChanged("StartIncident");
        }
        #endregion

        #region Display Logs

        /// <summary>
        /// Flattens one cached trip into display rows, in the stored answer order. Each cached
        /// answer type has its own overload.
        /// </summary>
        public List<CachedTripAnswerDisplayItem> GetTripDisplayItems(CachedTripTemplateAnswer answer)
        {
            List<CachedTripAnswerDisplayItem> items = new List<CachedTripAnswerDisplayItem>();
            TripTemplateTypes? lastType = null;
            foreach (CachedTripTemplateItemAnswer ans in answer.Answers)
            {
                switch (ans.ItemType)
                {
                    case TripTemplateTypes.Question:
                    {
                        // Top-level questions get their own "Questions" title and numbering from 1
                        // with no parent prefix.
                        List<CachedTripAnswerDisplayItem> inspectionItems = GetTripDisplayItems(1, ans.QuestionAnswers, null, true);
                        items.AddRange(inspectionItems);
                        break;
                    }
                    case TripTemplateTypes.Association:
                    {
                        // The "Asset Declaration" title is added once per run of consecutive
                        // association answers. For example, [Association, Association, Question,
                        // Association] gives title, A, A, questions, title, A.
                        if (lastType == null || lastType != TripTemplateTypes.Association)
                        {
                            items.Add(new CachedTripAnswerDisplayItem()
                                      {Indent = 1, Question = "Asset Declaration", Type = DisplayType.Title});
                        }

                        CachedTripAnswerDisplayItem displayItem = GetTripDisplayItems(1, ans.Association);
                        items.Add(displayItem);
                    }
                    break;
                    case TripTemplateTypes.Inspection:
                    {
                        List<CachedTripAnswerDisplayItem> inspectionItems = GetTripDisplayItems(1, ans.Inspection);
                        items.AddRange(inspectionItems);
                    }
                    break;
                    case TripTemplateTypes.Incident:
                    {
                        List<CachedTripAnswerDisplayItem> inspectionItems = GetTripDisplayItems(1, ans.Incident);
                        items.AddRange(inspectionItems);
                    }
                    break;
                    case TripTemplateTypes.Signature:
                    {
                        // A title row is followed by the signature picture row with an empty
                        // answer.
                        items.Add(new CachedTripAnswerDisplayItem()
                                  {Indent = 1, Type = DisplayType.Title, Question = "Signature"});
                        CachedTripAnswerDisplayItem displayItem = new CachedTripAnswerDisplayItem()
                                                                  {
                                                                          Indent = 1, 
                                                                          Answer = string.Empty,
                                                                          Picture = ans.Signature,
                                                                          Type = DisplayType.Signature
                                                                  };
                        items.Add(displayItem);

                        break;
                    }
                }
                // Other item types add no rows but still update lastType, which breaks an
                // association run.
                lastType = ans.ItemType;
            }
            return items;
        }

        /// <summary>
        /// The association type's enum name becomes the question text, and the asset's display name
        /// becomes the answer.
        /// </summary>
        private CachedTripAnswerDisplayItem GetTripDisplayItems(int indent, CachedAssociation association)
        {
            CachedTripAnswerDisplayItem assetDeclaration = new CachedTripAnswerDisplayItem()
                                                           {
                                                                   Indent = indent,
                                                                   Question = association.AssociationType.ToString(),
                                                                   Answer = association.AssetDisplayName,
                                                                   Type = DisplayType.Asset
                                                           };
            return assetDeclaration;
        }

        /// <summary>
        /// One title row names the inspected asset. Each inspected item then adds a row with its
        /// result. Defect notes and defect answers are added only when a defect exists.
        /// </summary>
        private List<CachedTripAnswerDisplayItem> GetTripDisplayItems(int indent, CachedInspection inspection)
        {
            List<CachedTripAnswerDisplayItem> items = new List<CachedTripAnswerDisplayItem>();
            CachedTripAnswerDisplayItem inspectionItem = new CachedTripAnswerDisplayItem()
                                                         {
                                                                 Indent = indent,
                                                                 Question =
                                                                         string.Format("Inspection {0}",
                                                                                       inspection.InspectedAssetName),
                                                                 Answer = null,
                                                                 Type = DisplayType.Title
                                                         };
            items.Add(inspectionItem);
            if (inspection.InspectedItems != null)
            {
                foreach (CachedInspectionItem ins in inspection.InspectedItems)
                {
                    inspectionItem = new CachedTripAnswerDisplayItem()
                                     {
                                             Indent = indent,
                                             Question = ins.DefectTypeName,
                                             Answer = ins.Defect?.DefectNotes,
                                             InspectionResults = ins.Result,
                                             Type = DisplayType.Inspection,
                                             AdditionalAnswers = ins.Defect?.Answers
                                     };
                    items.Add(inspectionItem);
                }
            }
            return items;
        }

        /// <summary>
        /// Always returns two rows: a title, and the incident itself. A null incident gives an
        /// empty question and answer.
        /// </summary>
        private List<CachedTripAnswerDisplayItem> GetTripDisplayItems(int indent, CachedIncident incident)
        {
            string answer = string.Empty;
            if (incident != null)
            {
                // A non-blank description is appended after a comma. For example, answer "Y" with
                // description "text" becomes "Y, text".
                if (!string.IsNullOrWhiteSpace( incident?.Description))
                {
                    answer = string.Format("{0}, {1}", incident.IncidentAnswer, incident.Description);
                }
                else
                {
                    answer = incident.IncidentAnswer;
                }
            }
            
            return new List<CachedTripAnswerDisplayItem>()
                   {
                           new CachedTripAnswerDisplayItem()
                           {
                                   Indent = indent,
                                   Type = DisplayType.Title,
                                   Question = "Incident"
                           },
                           new CachedTripAnswerDisplayItem()
                           {
                                   Type = DisplayType.Incident, Question = incident?.IncidentQuestion ?? string.Empty, Answer = answer, AdditionalAnswers = incident?.Answers
                           }
                   };
        }

        /// <summary>
        /// Numbers questions in order and recurses into conditional follow-ups, one indent deeper,
        /// with the parent number as prefix. For example, follow-ups of question 2 become 2.1 and
        /// 2.2. addQuestinHeader is passed down, so each follow-up block gets its own title when it
        /// is true.
        /// </summary>
        internal List<CachedTripAnswerDisplayItem> GetTripDisplayItems(int indent, CachedAnsweredQuestions answer, string parentQuestionNumber = null, bool addQuestinHeader = true)
        {
            List<CachedTripAnswerDisplayItem> items = new List<CachedTripAnswerDisplayItem>();
            if (addQuestinHeader)
            {
                items.Add(new CachedTripAnswerDisplayItem()
                          {Indent = indent, Question = "Questions", Type = DisplayType.Title});
            }

            // Numbering restarts at 1 for every list, including each conditional sub-list.
            int questionNumber = 1;
            foreach (CachedAnswer question in answer.Answers)
            {
                string displayQuestionNumber;
                if (string.IsNullOrWhiteSpace(parentQuestionNumber))
                {
                    displayQuestionNumber = string.Format("{0}", questionNumber);
                }
                else
                {
                    displayQuestionNumber = string.Format("{0}.{1}", parentQuestionNumber, questionNumber);
                }

                CachedTripAnswerDisplayItem displayItem = new CachedTripAnswerDisplayItem()
                                                          {
                                                                  Indent = indent,
                                                                  Question = question.Question,
                                                                  Answer = question.QuestionAnswer,
                                                                  QuestionNumber = displayQuestionNumber,
                                                                  Picture = question.Photo,
                                                                  Type = DisplayType.Question
                                                          };
                items.Add(displayItem);

                //add conditional answers
                if (question.ConditionalAnsweredQuestions != null)
                {
                    List<CachedTripAnswerDisplayItem> conditionalItems = GetTripDisplayItems(indent + 1,
                                                                                             question.
                                                                                                     ConditionalAnsweredQuestions,
                                                                                             displayQuestionNumber,
                                                                                             addQuestinHeader);
                    items.AddRange(conditionalItems);
                }

                questionNumber++;
            }
            // A signature row is added only when signature bytes are present. A null or empty
            // signature adds nothing.
            if ((answer.Signature?.Length ?? 0) > 0)
            {

                CachedTripAnswerDisplayItem displayItem = new CachedTripAnswerDisplayItem()
                                                          {
                                                                  Indent = indent,
                                                                  Question = "Signature",
                                                                  Answer = string.Empty,
                                                                  Picture = answer.Signature,
                                                                  Type = DisplayType.Signature
                                                          };
                items.Add(displayItem);
                
            }
            return items;
        }
        #endregion

    }
}
