/*
 * Runs the driver's incident report as a chain of single questions, then sends the finished
 * incident through the incident report model. QuestionType holds the current step. AskQuestion
 * builds the question for that step and passes QuestionAnswered, BackPressed and CancelledPressed
 * to the shared questions view model as callbacks; those handlers only move QuestionType, and none
 * of them calls AskQuestion itself. The forward order is template, asset (for asset-linked
 * templates only), description, time, and then the template's own question list or an immediate
 * send. Private fields keep each step's answer until SendNewIncident reads them all together. The
 * bound report model follows the logistics state, and its events refresh the incident list and the
 * selected incident.
 */
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data.IncidentReport;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Sys.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    /// <summary>
    /// One instance holds the whole in-progress report in its fields, so only one incident can be
    /// built at a time.
    /// </summary>
    public class IncidentReportViewModel : ViewModelBase
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(IncidentReportViewModel));
        /// <summary>
        /// The three collaborators are resolved once, when the instance is constructed, and reused
        /// for its lifetime.
        /// </summary>
        private readonly LogisticsViewModel _logisticsViewModel = Utilities.ServiceContainer.Resolve<LogisticsViewModel>();
        private readonly QuestionsViewModel _questionsViewModel = Utilities.ServiceContainer.Resolve<QuestionsViewModel>();
        private readonly StatusBarViewModel _statusBarViewModel = Utilities.ServiceContainer.Resolve<StatusBarViewModel>();
        /// <summary>
        /// Each value is cast to int and used as the QuestionItem id of its question, so
        /// QuestionAnswered can cast an answer's QuestionId back to find the step. With the default
        /// numbering, None is 0, IncidentTemplate is 1 and IncidentAsset is 6.
        /// </summary>
        public enum IncidentQuestions
        {
            None,
            IncidentTemplate,
            IncidentDescription,
            IncidentTime,
            IncidentQuestion,
            AddIncidentNote,
            IncidentAsset
        }

        public Services.Models.IncidentReportModel IncidentReportModel { get; private set; }
        public IncidentQuestions QuestionType { get; set; }
        public AnsweredQuestions Answers { get; private set; }
        public QuestionList QuestionList { get; private set; }
        public QuestionList StandaloneList { get; private set; }

        /// <summary>
        /// These fields hold the answers of the earlier steps. Later steps and SendNewIncident read
        /// them, and SetIncidentTemplate resets the template group as a unit.
        /// </summary>
        IncidentTemplateItem _selectedIncidentTemplate;
        int _selectedTemplateListItemID;
        string _selectedTemplateListItemName;
        string _selectedTemplateListItemInstructions;
        int _selectedTemplateIncidentQuestionListID;
        QuestionList _selectedTemplateIncidentQuestionList;
        string _incidentDescription;
        DateTime _incidentTime;
        int _selectedAssetListItemId;
        int _selectedAssetUniqueId;
        int _selectedFleetId;
        int _selectedVehicleId;
        string _selectedAssetName;
        

        public IncidentReportViewModel()
        {
            // The handler is subscribed before the state check, so a logistics session that starts
            // after construction still binds the model. The check below covers a session that was
            // already running.
            _logisticsViewModel.PropertyChanged += LogisticsViewModel_PropertyChanged;

            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _log.Debug("initialise Incident model");
                InitialiseModel(_logisticsViewModel.Logistics.IncidentReportModel);
            }
        }

        /// <summary>
        /// Shows the question for the current QuestionType. Each step gets a fresh StandaloneList,
        /// and QuestionType None or IncidentQuestion falls through and shows nothing.
        /// </summary>
        internal void AskQuestion()
        {
            QuestionTag rootQuestion = null;

            switch (QuestionType)
            {
                // Copies the template list's items into a new list, so the questions view never
                // works on the shared template list itself. When no template list is available,
                // the question is shown with no choices.
                case IncidentQuestions.IncidentTemplate:
                    StandaloneList = new QuestionList();
                    var list = IncidentTemplates;
                    if (list != null)
                    {
                        StandaloneList.ListItems.AddRange(list.ListItems);
                    }

                    rootQuestion = new QuestionTag(new QuestionItem((int)QuestionType, "Select incident type", GenericProtocol.Logistics.Lists.QuestionTypes.List), null, 1)
                    {
                        QuestionTitle = "REPORT NEW INCIDENT",
                        AdditionalValidationRequired = null,
                        StandaloneQuestionList = StandaloneList
                    };
                    
                    var triipVm = Utilities.ServiceContainer.Resolve<TripViewModel>();
                    // Outside the Incident trip stage the template question is the first step, so
                    // it gets no back handler.
                    if (triipVm.CurrentTripStage != TripViewModel.TripStage.Incident)
                        _questionsViewModel.AnswerSingleQuestion(rootQuestion, QuestionAnswered, null, CancelledPressed);
                    // I the createion of a incident from the Incident vm then we need to handle the back presses
                    else
                        _questionsViewModel.AnswerSingleQuestion(rootQuestion, QuestionAnswered, BackPressed, CancelledPressed);
                    break;
                case IncidentQuestions.IncidentDescription:
                    StandaloneList = new QuestionList();


                    // The description is optional, so an empty answer still advances to the time
                    // step.
                    var qq = new QuestionItem((int)QuestionType, "Please describe the incident", GenericProtocol.Logistics.Lists.QuestionTypes.Text);
                    qq.IsMandatory = false;
                    rootQuestion = new QuestionTag(qq, null, 1)
                    {
                        QuestionTitle = $"REPORT NEW {_selectedTemplateListItemName.ToUpper()}",
                        AdditionalValidationRequired = null,
                        StandaloneQuestionList = StandaloneList
                    };
                    _questionsViewModel.AnswerSingleQuestion(rootQuestion, QuestionAnswered, BackPressed, CancelledPressed);
                    // This empty-string answer, keyed to the description question id, is set on
                    // the tag after the tag has been handed to the questions view model.
                    rootQuestion.Answer = new Answer((int)QuestionType, string.Empty);
                    break;
                case IncidentQuestions.IncidentTime:
                    StandaloneList = new QuestionList();
                    rootQuestion = new QuestionTag(new QuestionItem((int)QuestionType, "What time did the incident occur?", GenericProtocol.Logistics.Lists.QuestionTypes.Time), null, 1)
                    {
                        QuestionTitle = $"REPORT NEW {_selectedTemplateListItemName.ToUpper()}",
                        AdditionalValidationRequired = null,
                        StandaloneQuestionList = StandaloneList
                    };
                    _questionsViewModel.AnswerSingleQuestion(rootQuestion, QuestionAnswered, BackPressed, CancelledPressed);
                    break;
                case IncidentQuestions.AddIncidentNote:
                    StandaloneList = new QuestionList();
                    rootQuestion = new QuestionTag(new QuestionItem((int)QuestionType, "Incident Note", GenericProtocol.Logistics.Lists.QuestionTypes.Text), null, 1)
                    {
                        QuestionTitle = $"ADD INCIDENT NOTE",
                        AdditionalValidationRequired = null,
                        StandaloneQuestionList = StandaloneList
                    };
                    // The note step has no back handler. A note is always added on its own, to the
                    // existing SelectedIncident.
                    _questionsViewModel.AnswerSingleQuestion(rootQuestion, QuestionAnswered, null, CancelledPressed);
                    break;
                case IncidentQuestions.IncidentAsset:
                    StandaloneList = new QuestionList();
                    if (_logisticsViewModel.Logistics != null && _logisticsViewModel.Logistics.CurrentProfile != null)
                    {
                        string primeMoverName = _logisticsViewModel.Logistics.CurrentProfile.VehicleDisplayName;
                        // The prime mover is listed with item id 0. CheckIncidentAssetAnswer
                        // treats 0 as the vehicle itself, not as a trackable asset.
                        StandaloneList.ListItems.Add(new ListItem(0, primeMoverName ?? "Prime Mover"));
                    }
                    // Trackable assets are listed by their Id. CheckIncidentAssetAnswer looks the
                    // chosen asset up by the same Id.
                    StandaloneList.ListItems.AddRange(_logisticsViewModel.Logistics.TrackableAssetsModel.Assets.Select((n) => new ListItem(n.Id, n.Name)));

                    rootQuestion = new QuestionTag(new QuestionItem((int)QuestionType, "Select Asset", GenericProtocol.Logistics.Lists.QuestionTypes.List),
                        null, 1)
                    {
                        QuestionTitle = "Select Incident Asset",
                        AdditionalValidationRequired = null,
                        StandaloneQuestionList = StandaloneList,
                        SortDelegate = (items) => items.OrderByDescending(n => n.ItemId == 0).ThenBy(n => n.Name).ToList()
                    };
                    _questionsViewModel.AnswerSingleQuestion(rootQuestion, QuestionAnswered, BackPressed, CancelledPressed);
                    break;
            }
        }

        /// <summary>
        /// Builds a new list on every read. It keeps incidents with no driver (DriverID 0) or the
        /// logged-in driver's, newest first, and returns null while no model is bound.
        /// </summary>
        public List<Incident> Incidents
        {
            get
            {
                var driverId = 0;
                var _ms = Sys.Services.ServicesList.Instance["Mcc"] as Services.Comms.InterfaceCommsService;
                var _dataHandler = _ms.DataHandler as Services.Comms.LogisticsDataHandler;
                // With no login data, driverId stays 0, so only incidents with DriverID 0 pass the
                // filter.
                if (_dataHandler.LoginData != null)
                {
                    driverId = _dataHandler.LoginData.DriverId;
                }

                if (IncidentReportModel != null)
                    return IncidentReportModel.Incidents.Where(n => (n.DriverID == 0 || n.DriverID == driverId)).OrderByDescending(n => n.IncidentTime).ToList();
                else
                    return null;
            }
        }

        public Incident SelectedIncident { get; set; }
        public List<IncidentLog> SelectedIncidentLogs { get; set; }
        public List<IncidentQuestionAnswer> SelectedIncidentAnswers { get; set; }

        public GenericProtocol.Logistics.Lists.ListId IncidentTemplateListId { get; set; }

        /// <summary>
        /// Needs SelectedIncident to be set; it passes that incident's server IncidentId to the
        /// model.
        /// </summary>
        internal void RefreshSelectedIncidentAnswer()
        {
            IncidentReportModel.RefreshIncidentAnswer(SelectedIncident.IncidentId);
        }

        /// <summary>
        /// Moves QuestionType one step back through the chain. For None, and for any step that is
        /// not listed, it does nothing.
        /// </summary>
        public void BackPressed()
        {
            var triipVm = Utilities.ServiceContainer.Resolve<TripViewModel>();
            switch (QuestionType)
            {
                default:
                    return;
                // Going back from the template question list returns to the time question, and the
                // time question returns to the description.
                case IncidentQuestions.IncidentQuestion:
                    QuestionType = IncidentQuestions.IncidentTime;
                    return;
                case IncidentQuestions.IncidentTime:
                    QuestionType = IncidentQuestions.IncidentDescription;
                    return;
                case IncidentQuestions.IncidentDescription:
                    // An asset-linked template asked for an asset before the description, so back
                    // returns to the asset question.
                    if (_selectedIncidentTemplate != null && _selectedIncidentTemplate.AssociationType == GenericProtocol.Logistics.IncidentReport.AssociationType.Asset)
                    {
                        QuestionType = IncidentQuestions.IncidentAsset;
                    }
                    else
                    {
                        // when the incident was generated from the incidet veiw then it will always be generaled from a template
                        // this ensures that once created the user is returned to the Incident view
                        if (triipVm.CurrentTripStage == TripViewModel.TripStage.Incident)
                        {
                            if (triipVm.SelectIncidentFromTemplate)
                            {
                                QuestionType = IncidentQuestions.IncidentTemplate;
                            }
                            else
                            {
                                QuestionType = IncidentQuestions.None;
                                triipVm.BackButtonPressed();
                            }
                        }
                        else
                        {
                            QuestionType = IncidentQuestions.IncidentTemplate;
                        }
                    }
                    return;
                case IncidentQuestions.IncidentAsset:
                    {
                        // when the incident was generated from the incidet veiw then it will always be generaled from a template
                        // this ensures that once created the user is returned to the Incident view
                        if (triipVm.CurrentTripStage == TripViewModel.TripStage.Incident)
                        {
                            if (triipVm.SelectIncidentFromTemplate)
                            {
                                QuestionType = IncidentQuestions.IncidentTemplate;
                            }
                            else
                            {
                                QuestionType = IncidentQuestions.None;
                                triipVm.BackButtonPressed();
                            }
                        }
                        else
                        {
                            QuestionType = IncidentQuestions.IncidentTemplate;
                        }
                         
                    }
                    return;
                // Leaving the first step ends the flow. In the Incident trip stage the trip view
                // model also gets its back press, so the user returns to that view.
                case IncidentQuestions.IncidentTemplate:
                    if (triipVm.CurrentTripStage == TripViewModel.TripStage.Incident)
                    {
                        triipVm.BackButtonPressed();
                    }
                    QuestionType = IncidentQuestions.None;
                    return;
                case IncidentQuestions.AddIncidentNote:
                    QuestionType = IncidentQuestions.None;
                    return;
            }
        }

        /// <summary>
        /// Starts an incident from a template chosen elsewhere, identified by its UniqueKey rather
        /// than by its list ItemId. Returns false only for an asset-linked template when no assets
        /// are on board; the status bar says why, and QuestionType is left unchanged.
        /// </summary>
        public bool CreateIncidentForTrip(GenericProtocol.Logistics.Lists.ListId templateListId, int templateUniqueKey)
        {
            // This is set first because IncidentTemplates uses it in place of the profile's
            // template list id.
            IncidentTemplateListId = templateListId;
            GenericProtocol.Logistics.Lists.IncidentTemplateItem templateItem = null;
            var list = IncidentTemplates;
            if (list != null)
                templateItem = list.ListItems.Find((n) => n.UniqueKey == templateUniqueKey) as GenericProtocol.Logistics.Lists.IncidentTemplateItem;
            // An unknown key clears the template, and the flow then goes on to the description
            // with no template selected.
            SetIncidentTemplate(templateItem);
            if (_selectedIncidentTemplate != null && _selectedIncidentTemplate.AssociationType == GenericProtocol.Logistics.IncidentReport.AssociationType.Asset)
            {
                // check there are some assests to check
                if (_logisticsViewModel.Logistics.TrackableAssetsModel.Assets.Count > 0)
                    QuestionType = IncidentQuestions.IncidentAsset;
                else
                {
                    Utilities.ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Can't select this incident as no Assets on board", true);
                    return false;
                }
            }
            else
            {
                QuestionType = IncidentQuestions.IncidentDescription;
            }
            
            return true;
        }

        public void CancelIncidentForTrip(GenericProtocol.Logistics.IncidentReport.UnitCreatedIncident incident)
        {
            IncidentReportModel.CancelIncident(incident);
        }

        void LogisticsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            _log.DebugFormat("prop changed event {0}", args.PropertyName);
            // Only CurrentLogisticsState is handled. Running binds the session's report model and
            // Idle unbinds it; other states leave the current binding in place.
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
                {
                    _log.Debug("initialise Fatigue model");
                    InitialiseModel(_logisticsViewModel.Logistics.IncidentReportModel);
                }
                else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Idle)
                {
                    _log.Debug("initialise Fatigue model to null");
                    InitialiseModel(null);
                }
            }
        }

        /// <summary>
        /// Swaps the bound report model. Handlers are removed from the old model first, so a
        /// replaced model no longer drives this instance and no handler is attached twice. The
        /// change notification is raised only when a new model is bound, not when it is set to
        /// null.
        /// </summary>
        void InitialiseModel(Services.Models.IncidentReportModel model)
        {
            if (IncidentReportModel != null)
            {
                IncidentReportModel.IncidentsUpdated -= IncidentReportModel_IncidentsUpdated;
                IncidentReportModel.IncidentUpdated -= IncidentReportModel_IncidentUpdated;
            }

            IncidentReportModel = model;

            if (IncidentReportModel != null)
            {
                IncidentReportModel.IncidentsUpdated += IncidentReportModel_IncidentsUpdated;
                IncidentReportModel.IncidentUpdated += IncidentReportModel_IncidentUpdated;

                OnIncidentReportModelUpdate();
            }
        }

        void SendNewIncident()
        {
            // A normal report belongs to the current trip and uses the status bar's driver name.
            // In the Incident trip stage it does not, and the name comes from the login data
            // instead.
            var forCurrentTrip = true;
            var driverName = _statusBarViewModel.DriverName;
            var tripVm = Utilities.ServiceContainer.Resolve<TripViewModel>();
            if (tripVm.CurrentTripStage == TripViewModel.TripStage.Incident)
            {
                forCurrentTrip = false;
                var logisticsData = _logisticsViewModel.Logistics.Mcc.DataHandler.LoginData;
                driverName = logisticsData != null ? logisticsData.DriverName : "Unknown";

            }
       
            // Reads every field gathered in the earlier steps. Answers is null when the template
            // had no question list to show (see SetupQuestion).
            var incident = IncidentReportModel.SendNewIncident(_selectedIncidentTemplate, driverName, _selectedTemplateListItemName,
                _incidentDescription, _incidentTime, _selectedTemplateIncidentQuestionList, Answers, _selectedFleetId,
                _selectedVehicleId,_selectedAssetListItemId, _selectedAssetUniqueId, forCurrentTrip);

            // An incident made outside the current trip is also passed to the trip view model.
            if (!forCurrentTrip)
                tripVm.AddIncident(incident);

        }

        /// <summary>
        /// Shows the template's full question list through the questions view model, with fresh
        /// answers tied to that list's id.
        /// </summary>
        void DisplayList(QuestionList list)
        {
            QuestionList = list;
            ResetAnswers();
            Answers.ClearAnswers();

            if (QuestionList != null)
            {
                // The flag makes sure the handler is subscribed only once.
                // QuestionsPropertyChanged clears it whenever it unsubscribes, so the next list
                // subscribes again.
                if (!_addedListenerToQuestionModel)
                {
                    _addedListenerToQuestionModel = true;
                    _questionsViewModel.PropertyChanged += QuestionsPropertyChanged;
                }
                Answers.QuestionListId = list.Id;
                _questionsViewModel.InitialiseNewQuestions(QuestionList, Answers, true, false, true);
                _questionsViewModel.QuestionTitle = $"REPORT NEW {_selectedTemplateListItemName.ToUpper()}";
                _questionsViewModel.AdditionalQuestion = _selectedTemplateListItemInstructions;
                _questionsViewModel.ActionTitleBarName = $"{_selectedTemplateListItemName.ToUpper()} QUESTION";
                _questionsViewModel.SaveButtonName = "Send\nIncident";
                _questionsViewModel.CheckAnswers = true;
            }
        }

        /// <summary>
        /// Listens for the end of the question-list step. Each outcome unsubscribes first, so the
        /// handler runs at most once per list.
        /// </summary>
        void QuestionsPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals("SavePressed"))
            {
                _questionsViewModel.PropertyChanged -= QuestionsPropertyChanged;
                _addedListenerToQuestionModel = false;

                // The step is reset before the send, so the flow is already finished when the
                // incident goes out.
                QuestionType = IncidentQuestions.None;
                SendNewIncident();
            }
            else if (args.PropertyName.Equals("CancelQuestionsPressed"))
            {
                _questionsViewModel.PropertyChanged -= QuestionsPropertyChanged;
                _addedListenerToQuestionModel = false;
                QuestionType = IncidentQuestions.None;
            }
            else if (_questionsViewModel.LastButtonPressed == QuestionsViewModel.ButtonPressed.Back)
            {
                if (args.PropertyName.Equals("QuestionChanged") || args.PropertyName.Equals("NonWizardQuestionFinished"))
                {
                    _questionsViewModel.PropertyChanged -= QuestionsPropertyChanged;
                    _addedListenerToQuestionModel = false;
                    BackPressed();
                }
            }
        }

        /// <summary>
        /// Answers exists only while a question list is set, and always carries that list's id.
        /// </summary>
        void ResetAnswers()
        {
            if (QuestionList != null)
            {
                Answers = new AnsweredQuestions();
                Answers.QuestionListId = QuestionList.Id;
            }
            else
            {
                Answers = null;
            }
        }

        /// <summary>
        /// Stores the answer for the step its QuestionId names, then sets the next step. For
        /// example, an answer with QuestionId 3 (IncidentTime) stores the time and runs
        /// SetupQuestion.
        /// </summary>
        void QuestionAnswered(GenericProtocol.Logistics.Lists.Answer a)
        {
            switch ((IncidentQuestions)a.QuestionId)
            {
                default:
                    return;
                case IncidentQuestions.IncidentTemplate:
                    CheckIncidentTemplateAnswer(a);
                    if (_selectedIncidentTemplate != null && _selectedIncidentTemplate.AssociationType == GenericProtocol.Logistics.IncidentReport.AssociationType.Asset)
                    {
                        // With no assets on board, QuestionType stays at IncidentTemplate and only
                        // the status bar changes.
                        if (_logisticsViewModel.Logistics.TrackableAssetsModel.Assets.Count > 0)
                            QuestionType = IncidentQuestions.IncidentAsset;
                        else
                            Utilities.ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Can't select this incident as no Assets on board", true);
                    }
                    else
                    {
                        QuestionType = IncidentQuestions.IncidentDescription;
                    }
                    return;
                case IncidentQuestions.IncidentAsset:
                    CheckIncidentAssetAnswer(a);
                    QuestionType = IncidentQuestions.IncidentDescription;
                    return;
                case IncidentQuestions.IncidentDescription:
                    CheckIncidentDescriptionAnswer(a);
                    QuestionType = IncidentQuestions.IncidentTime;
                    return;
                case IncidentQuestions.IncidentTime:
                    CheckIncidentTimeAnswer(a);
                    SetupQuestion();
                    return;
                case IncidentQuestions.AddIncidentNote:
                    CheckAddIncidentNoteAnswer(a);
                    QuestionType = IncidentQuestions.None;
                    return;
            }
        }

        /// <summary>
        /// The list answer is the chosen item's ItemId as text; for example, "12" selects the
        /// template whose ItemId is 12. A blank answer, a non-number or an unknown id clears the
        /// selection.
        /// </summary>
        void CheckIncidentTemplateAnswer(GenericProtocol.Logistics.Lists.Answer a)
        {
            GenericProtocol.Logistics.Lists.IncidentTemplateItem templateItem = null;
            if (!string.IsNullOrWhiteSpace(a.QuestionAnswer))
            {
                var selectedId = 0;
                if (int.TryParse(a.QuestionAnswer, out selectedId))
                {
                    var list = IncidentTemplates;
                    if (list != null)
                        templateItem = list.ListItems.Find((n) => n.ItemId == selectedId) as GenericProtocol.Logistics.Lists.IncidentTemplateItem;
                }
            }
            SetIncidentTemplate(templateItem);
        }

        /// <summary>
        /// Copies the chosen template into the step fields, or resets them all when the template is
        /// null. The question list id is paired with -1 to form the ListId, the same form
        /// IncidentTemplates uses.
        /// </summary>
        void SetIncidentTemplate(GenericProtocol.Logistics.Lists.IncidentTemplateItem itemId)
        {
            if (itemId != null)
            {
                _selectedTemplateListItemID = itemId.ItemId;
                _selectedIncidentTemplate = itemId;
                _selectedTemplateIncidentQuestionListID = itemId.QuestionListId;
                _selectedTemplateListItemName = itemId.Name;
                _selectedTemplateListItemInstructions = itemId.Instructions;
                var m = _logisticsViewModel.Logistics.ListModel as ListModel;
                // The returned list is stored at once, and the callback also writes this field, so
                // a list delivered later through the callback replaces what GetList returned.
                _selectedTemplateIncidentQuestionList = m.GetList(new GenericProtocol.Logistics.Lists.ListId(_selectedTemplateIncidentQuestionListID, -1), (l) => { _selectedTemplateIncidentQuestionList = l as GenericProtocol.Logistics.Lists.QuestionList; }) as GenericProtocol.Logistics.Lists.QuestionList;
            }
            else
            {
                _selectedIncidentTemplate = null;
                _selectedTemplateListItemID = 0;
                _selectedTemplateListItemName = string.Empty;
                _selectedTemplateIncidentQuestionListID = 0;
                _selectedTemplateIncidentQuestionList = null;
                _selectedTemplateListItemInstructions = null;
            }
        }

        void CheckIncidentDescriptionAnswer(GenericProtocol.Logistics.Lists.Answer a)
        {
            _incidentDescription = a.QuestionAnswer;
        }

        void CheckIncidentTimeAnswer(GenericProtocol.Logistics.Lists.Answer a)
        {
            // An answer that cannot be parsed, including an empty one, falls back to the current
            // UTC time. Parsing follows the current culture.
            if (!DateTime.TryParse(a.QuestionAnswer, out _incidentTime))
                _incidentTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Id 0 selects the prime mover from the current profile, with asset unique id and list id
        /// both 0. A positive id selects the matching trackable asset. A blank, non-numeric,
        /// negative or unknown id leaves the asset fields at their previous values.
        /// </summary>
        void CheckIncidentAssetAnswer(GenericProtocol.Logistics.Lists.Answer a)
        {
            if (!string.IsNullOrWhiteSpace(a.QuestionAnswer))
            {
                var selectedId = 0;
                if (int.TryParse(a.QuestionAnswer, out selectedId))
                {
                    var m = _logisticsViewModel.Logistics.ListModel as ListModel;
                    if (selectedId == 0)
                    {
                        // it is the prime mover is separate and doesnt have an incident id reference
                        _selectedFleetId = _logisticsViewModel.Logistics.CurrentProfile.CurrentFleetId;
                        _selectedVehicleId = _logisticsViewModel.Logistics.CurrentProfile.CurrentUnitId;
                        _selectedAssetName = _logisticsViewModel?.Logistics?.CurrentProfile?.VehicleDisplayName ?? "Prime Mover"; 
                        _selectedAssetUniqueId = 0;
                        _selectedAssetListItemId = 0;
                    }
                    else if (selectedId > 0)
                    {
                        var asset = _logisticsViewModel.Logistics.TrackableAssetsModel.Assets.Find((n) => n.Id == selectedId);
                        if (asset != null)
                        {
                            _selectedAssetName = asset.Name;
                            _selectedAssetUniqueId = asset.AssetUniqueId;
                            _selectedAssetListItemId = asset.AssetId;
                            _selectedFleetId = asset.SlaveFleetId;
                            _selectedVehicleId = asset.SlaveVehicleId;
                        }
                    }
                }
            }
        }

        void CheckAddIncidentNoteAnswer(GenericProtocol.Logistics.Lists.Answer a)
        {
            // A blank note is ignored. Otherwise the note is added to SelectedIncident under the
            // status bar's driver name.
            if (!string.IsNullOrWhiteSpace(a.QuestionAnswer))
            {
                IncidentReportModel.AddIncidentNote(SelectedIncident, _statusBarViewModel.DriverName, a.QuestionAnswer);
            }
        }

        /// <summary>
        /// Ends the single-question chain. The template's question list is shown only when it has a
        /// positive id, has loaded, and needs a signature or has items. Otherwise the incident is
        /// sent at once with no answers. For example, a template whose QuestionListId is 0 is sent
        /// right after the time is given.
        /// </summary>
        void SetupQuestion()
        {
            if (_selectedTemplateIncidentQuestionListID > 0)
            {
                var list = _selectedTemplateIncidentQuestionList;
                if (list != null)
                {
                    if (list.SignatureRequired || list.ListItems.Count > 0)
                    {
                        DisplayList(list);
                        QuestionType = IncidentQuestions.IncidentQuestion;
                        return;
                    }
                }
            }
            QuestionType = IncidentQuestions.None;
            Answers = null;
            SendNewIncident();
        }

        /// <summary>
        /// Replaces SelectedIncident with the updated copy when it is the same incident, so views
        /// bound to it show the new logs and answers. Null logs or answers become empty lists.
        /// </summary>
        void IncidentReportModel_IncidentUpdated(Incident Incident)
        {
            if (SelectedIncident != null)
            {
                if (Incident != null)
                {
                    // because the one we have been working on may never have been sent
                    // the incidentIds may be different so find it by the uniqueId
                    if ((SelectedIncident.IncidentId > 0 && SelectedIncident.IncidentId == Incident.IncidentId) ||
                        (SelectedIncident.IncidentId == 0 && SelectedIncident.Id == Incident.Id))
                    {
                        SelectedIncident = Incident;
                        SelectedIncidentLogs = Incident.Logs ?? new List<IncidentLog>();
                        SelectedIncidentAnswers = Incident.Answers ?? new List<IncidentQuestionAnswer>();

                        OnPropertyChanged("SelectedIncident");
                    }
                }
            }
        }

        /// <summary>
        /// The event's list is not read here. The match is made against the filtered Incidents
        /// property instead. Incidents is always raised, whether or not a selected incident was
        /// refreshed.
        /// </summary>
        void IncidentReportModel_IncidentsUpdated(List<Incident> incidents)
        {
            if (SelectedIncident != null)
            {
                // An incident not yet given a server IncidentId (0) is matched by its local Id, as in
                // IncidentReportModel_IncidentUpdated. Incidents is filtered to this driver, so a
                // selected incident of another driver is not refreshed here.
                var incident = Incidents.Find((i) => (SelectedIncident.IncidentId > 0 && i.IncidentId == SelectedIncident.IncidentId) || (SelectedIncident.IncidentId == 0 && i.Id == SelectedIncident.Id));
                if (incident != null)
                {
                    SelectedIncident = incident;
                    SelectedIncidentLogs = incident.Logs ?? new List<IncidentLog>();
                    SelectedIncidentAnswers = incident.Answers ?? new List<IncidentQuestionAnswer>();
                    OnPropertyChanged("SelectedIncident");

                }
            }


            OnPropertyChanged("Incidents");


        }

        void OnIncidentReportModelUpdate()
        {
            OnPropertyChanged("IncidentReportModel");
        }

        /// <summary>
        /// Ends the flow from any step. In the Incident trip stage, the trip view model is also
        /// told to cancel the incident it was creating.
        /// </summary>
        void CancelledPressed()
        {
            QuestionType = IncidentQuestions.None;
            if (Utilities.ServiceContainer.Resolve<TripViewModel>().CurrentTripStage == TripViewModel.TripStage.Incident)
            {
                Utilities.ServiceContainer.Resolve<TripViewModel>().CancelCreateIncident();
            }
        }

        /// <summary>
        /// Uses IncidentTemplateListId when one has been set, otherwise the current profile's
        /// template list id paired with -1. No callback is passed, so a list that is not yet
        /// available comes back as whatever GetList returns at that moment.
        /// </summary>
        GenericProtocol.Logistics.Lists.IList IncidentTemplates => (_logisticsViewModel.Logistics.ListModel as ListModel).GetList(IncidentTemplateListId ?? new GenericProtocol.Logistics.Lists.ListId((int)((Mobile.Logistics.Services.CurrentProfileService)Sys.Services.ServicesList.Instance["CurrentProfile"]).IncidentTemplateListId, -1), null);

        /// <summary>
        /// True while QuestionsPropertyChanged is subscribed to the questions view model.
        /// </summary>
        bool _addedListenerToQuestionModel;
    }
}
