/*
 * Runs a step-by-step defect inspection for the current vehicle or a trackable asset. The user
 * picks what to inspect, the defect template's types become a tree of inspectable items, and each
 * item can be linked to an existing defect with notes or given a new defect with a comment and
 * question answers. Step holds the current stage. LoadInspectionStep shows that stage's question
 * through the questions view model, and the answer, back, cancel and save handlers set the next
 * Step for the caller to load. Defect type, severity and question lists may arrive later through
 * GetList callbacks, which store the list and rebuild the tree. Login status changes clear
 * AssetInspectionRequired when no user is logged in under the named provider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.DefectReport;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.Utilities.TreeView;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class InspectionViewModel : ViewModelBase
    {
        /// <summary>
        /// Besides naming the stage, each value is cast to int and used as the question ID of the
        /// single question shown for that stage, so QuestionAnswered can cast answer.QuestionId
        /// back to a step.
        /// </summary>
        public enum InspectionSteps
        {
            None,
            SelectAsset,
            InspectSummary,
            SelectDefect,
            ExistingDefectAddNotes,
            NewDefectComment,
            NewDefectQuestion,
        }

        /// <summary>
        /// These view models are resolved from the service container once, when the instance is
        /// built, and are then shared with the rest of the app.
        /// </summary>
        private readonly LogisticsViewModel _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
        private readonly QuestionsViewModel _questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();
        private readonly DefectReportViewModel _defectViewModel = ServiceContainer.Resolve<DefectReportViewModel>();
        /// <summary>
        /// Holds the logistics login service only while logistics is Running, and null otherwise.
        /// It is kept so that LoginChanged can be unhooked from the old service before a new one is
        /// hooked.
        /// </summary>
        private LoginService _loginService;
        /// <summary>
        /// The comment from the NewDefectComment step is held here until the defect questions are
        /// saved, because the new defect object is only built at that point.
        /// </summary>
        private string _defectComment;
        /// <summary>
        /// Set by SelectInspectionItem. On save it supplies the new defect's type and is the
        /// starting point of the severity lookup.
        /// </summary>
        private DefectTypeItem _selectedDefectTypeItem;
        /// <summary>
        /// Set by LoadDefectTypes to the current template's defect types. CheckStopWork uses it to
        /// map inspected items back to their types.
        /// </summary>
        private IEnumerable<DefectTypeItem> _defectItems;
        /// <summary>
        /// Guards against subscribing QuestionsPropertyChanged twice. It is reset every time the
        /// handler unsubscribes.
        /// </summary>
        private bool _addedListenerToQuestionModel;
        /// <summary>
        /// Non-null only while an asset is being removed, and then holds a snapshot of that asset's
        /// defects. GetDefects prefers it, and SendInspectioins reports whether it is set.
        /// </summary>
        private List<Defect> _removedAssetDefects;
        /// <summary>
        /// Records whether the asset picker was shown, so that Back from the summary can return to
        /// it.
        /// </summary>
        private bool _selectAssetAsked;
        /// <summary>
        /// Replaced with a fresh list each time a single-question step is loaded.
        /// </summary>
        private QuestionList StandaloneList;

        /// <summary>
        /// Subscribes to logistics changes so the login service hookup is redone whenever the
        /// logistics state changes.
        /// </summary>
        public InspectionViewModel()
        {
            InspectionTreeItems = new List<TreeNodeInfo<InspectionDisplayItem>>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;
            InitialiseViewModel();
        }

        public bool JobInspection { get; private set; }

        public bool AssetInspectionRequired { get; private set; }

        /// <summary>
        /// Validate runs on every item before any result is read, so each HasError is refreshed
        /// even after the first failure. The method returns true only when no item has an error,
        /// which includes the case of no items.
        /// </summary>
        internal bool ValidateInspections()
        {
            InspectionItems.ForEach(n => n.Validate());

            return InspectionItems.TrueForAll(n => !n.HasError);
        }

        /// <summary>
        /// The third argument is true only when a removed-asset defect snapshot exists. Setting
        /// Step to None ends the workflow.
        /// </summary>
        internal void SendInspectioins()
        {
            AssetInspectionRequired = false;
            _defectViewModel.DefectReportModel.SendInspection(Inspection, true, _removedAssetDefects != null);
            Step = InspectionSteps.None;
        }

        /// <summary>
        /// Only items that carry a new or an existing defect are checked. The running stopWork
        /// value is passed back into the defect view model on each call, so the result builds up
        /// across all such items. Null is returned when the severity list is not loaded or when no
        /// item matches a known defect type.
        /// </summary>
        internal DefectReportViewModel.StopWork CheckStopWork()
        {
            DefectReportViewModel.StopWork stopWork = null;

            var severityList = Inspection.SeverityList;
            if (severityList != null)
            {
                foreach (var item in Inspection.InspectedItems.OfType<InspectionDisplayItem>())
                {
                    if (item.NewDefect == null && item.ExistingDefect == null)
                    {
                        continue;
                    }

                    var defectItem = _defectItems.FirstOrDefault(d => d.UniqueKey == item.DefectTypeUniqueKey);
                    if (defectItem != null)
                    {
                        stopWork = _defectViewModel.CheckStopWork(defectItem, Inspection.DefectTypeList, Inspection.SeverityList, stopWork, item.DefectDescription);
                    }
                }
            }

            return stopWork;
        }

        #region Public Properties

        public AnsweredQuestions Answers { get; private set; }
        public QuestionList QuestionList { get; private set; }
        public InspectionSteps Step { get; set; }
        public InspectionDisplay Inspection { get; private set; }
        public InspectionDisplayItem CurrentEditingItem { get; set; }

        /// <summary>
        /// Builds a new list on every access. Inspection must be set, and every inspected item must
        /// be an InspectionDisplayItem, or the Cast throws.
        /// </summary>
        public List<InspectionDisplayItem> InspectionItems
        {
            get
            {
                return Inspection.InspectedItems.Cast<InspectionDisplayItem>().ToList();                
            }
        }
        /// <summary>
        /// Holds the flattened, visible defect-type tree. LoadDefectTypes replaces it whenever
        /// types are loaded.
        /// </summary>
        public List<TreeNodeInfo<InspectionDisplayItem>> InspectionTreeItems { get; private set; }
        public string StopWorkDefectText { get; private set; }
        public string StopWorkInstructions { get; private set; }
        #endregion
        #region Public Methods

        /// <summary>
        /// Prepares for the asset picker. Inspection stays null until an asset is chosen in
        /// CheckSelectAssetAnswer.
        /// </summary>
        public void InititialiseInspection()
        {
            _selectAssetAsked = true;
            Step = InspectionSteps.SelectAsset;
            Inspection = null;
        }

        /// <summary>
        /// Uses the given inspection as is and skips the asset picker. Clearing the removed-asset
        /// snapshot makes GetDefects use the live defect list.
        /// </summary>
        public void StartInspection(InspectionDisplay inspection, bool jobInspection = false)
        {
            _selectAssetAsked = false;
            Inspection = inspection;
            Step = InspectionSteps.InspectSummary;
            JobInspection = jobInspection;
            AssetInspectionRequired = false;
            _removedAssetDefects = null;
            InitialiseInspection(inspection);
        }

        /// <summary>
        /// Shows the question for the current Step. None and InspectSummary have no case here, so
        /// nothing is shown for them.
        /// </summary>
        public void LoadInspectionStep()
        {
            // The locality is used to format the defect creation dates in the SelectDefect list.
            var locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

            var listModel = _logisticsViewModel.Logistics.ListModel;

            switch (Step)
            {
                case InspectionSteps.SelectAsset:
                    {
                        // The label "Prime Mover" is used when there is no logistics data or no
                        // current profile.
                        var fleetName = _logisticsViewModel.Logistics != null && _logisticsViewModel.Logistics.CurrentProfile != null ? _logisticsViewModel.Logistics.CurrentProfile.VehicleDisplayName : "Prime Mover";
                        StandaloneList = new QuestionList();
                        // Item ID 0 stands for the vehicle itself. SelectAssetOnBoard treats 0 as
                        // the vehicle, and any other ID as an asset ID.
                        StandaloneList.ListItems.Add(new ListItem(0, fleetName));
                        StandaloneList.ListItems.AddRange(_logisticsViewModel.Logistics.TrackableAssetsModel.Assets.Select(n => new ListItem(n.Id, n.Name)));

                        // The sort keeps the vehicle first, because OrderByDescending puts true
                        // before false, and then orders by name. For example, {5 "Alpha", 0
                        // "Truck", 3 "Beta"} becomes Truck, Alpha, Beta.
                        var question = new QuestionTag(new QuestionItem((int)Step, "Select Asset For Inspection", QuestionTypes.List), null) { QuestionTitle = "Inspection", AdditionalValidationRequired = null, StandaloneQuestionList = StandaloneList, SortDelegate = list => list.OrderByDescending(n => n.ItemId == 0).ThenBy(n => n.Name).ToList() };
                        _questionsViewModel.AnswerSingleQuestion(question, QuestionAnswered, null, CancelledPressed);
                    }

                    break;
                case InspectionSteps.SelectDefect:
                    {
                        StandaloneList = new QuestionList();
                        // Entry 0 means "new defect". When a new defect is already pending, its
                        // comment is shown instead of the add text.
                        var newText = CurrentEditingItem.NewDefect != null ? string.Format("(New) {0}", CurrentEditingItem.NewDefect.Comment) : "Add New Defect";
                        var i = 1;
                        // Keeps defects of the item's defect type. When an asset key greater than
                        // 0 is set, defects match on that key; otherwise they match on fleet and
                        // vehicle IDs. Results are ordered newest first, labelled with local time
                        // where a creation time exists, and the counter i is passed as the fourth
                        // ListItem argument in that order.
                        var defects = GetDefects().Where(n => n.DefectTypeUniqueKey == CurrentEditingItem.DefectTypeItem.UniqueKey
                            && ((Inspection.InspectedAssetUniqueKey > 0 && n.AssetUniqueKey == Inspection.InspectedAssetUniqueKey)
                                || (Inspection.InspectedAssetUniqueKey <= 0 && n.FleetID == Inspection.InspectedFleetId && n.VehicleID == Inspection.InspectedVehicleId))).OrderByDescending(n => n.CreateTime)
                                    .Select(n => new ListItem(n.DefectId, n.CreateTime.HasValue ? string.Format("{0} - {1}", n.CreateTime.Value.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute), n.Description) : n.Description, null, i++));
                        StandaloneList.ListItems.Add(new ListItem(0, newText));
                        StandaloneList.ListItems.AddRange(defects);

                        // Entry 0 stays first, and the rest are ordered by UniqueKey.
                        var question = new QuestionTag(new QuestionItem((int)Step, "Select existing defect or add new defect", QuestionTypes.List), null) { QuestionTitle = "Select Defect", AdditionalValidationRequired = null, StandaloneQuestionList = StandaloneList, SortDelegate = list => list.OrderByDescending(n => n.ItemId == 0).ThenBy(n => n.UniqueKey).ToList() };
                        _questionsViewModel.AnswerSingleQuestion(question, QuestionAnswered, null, CancelledPressed);
                        // Preselects the item's current ExistingDefectId: 0 for a new defect, -1
                        // after a new defect was saved, or the ID of a chosen existing defect.
                        question.Answer = new Answer((int)Step, CurrentEditingItem.ExistingDefectId.ToString());
                    }

                    break;
                case InspectionSteps.ExistingDefectAddNotes:
                {
                    StandaloneList = new QuestionList();
                    // Unlike the selection steps, this step and the comment step pass BackPressed,
                    // so Back returns to SelectDefect.
                    var question = new QuestionTag(new QuestionItem((int)Step, "Defect Notes", QuestionTypes.Comment), null) { QuestionTitle = "Add Defect Notes", AdditionalValidationRequired = null, StandaloneQuestionList = StandaloneList };
                    _questionsViewModel.AnswerSingleQuestion(question, QuestionAnswered, BackPressed, CancelledPressed);

                    if (CurrentEditingItem.NewDefect != null)
                    {
                        question.Answer = new Answer((int)Step, CurrentEditingItem.ExistingDefectNote ?? string.Empty);
                    }
                }

                    break;
                case InspectionSteps.NewDefectComment:
                    {
                        StandaloneList = new QuestionList();
                        var question = new QuestionTag(new QuestionItem((int)Step, "Defect Comment", QuestionTypes.Comment), null) { QuestionTitle = "Add Defect Comment", AdditionalValidationRequired = null, StandaloneQuestionList = StandaloneList };
                        _questionsViewModel.AnswerSingleQuestion(question, QuestionAnswered, BackPressed, CancelledPressed);

                        // When a new defect is already pending, its saved comment is prefilled for
                        // editing.
                        if (CurrentEditingItem.NewDefect != null)
                        {
                            question.Answer = new Answer((int)Step, CurrentEditingItem.NewDefect.Comment.ToString());
                        }
                    }

                    break;
                case InspectionSteps.NewDefectQuestion:

                    // The step runs only when SelectInspectionItem found a usable defect question
                    // list. Without one, it falls back to the summary.
                    if (QuestionList != null)
                    {
                        // QuestionsPropertyChanged handles save, cancel and back for this step.
                        // The flag prevents a second subscription if the step is loaded again
                        // before the handler unsubscribes.
                        if (!_addedListenerToQuestionModel)
                        {
                            _questionsViewModel.PropertyChanged += QuestionsPropertyChanged;
                            _addedListenerToQuestionModel = true;
                        }

                        _questionsViewModel.InitialiseNewQuestions(QuestionList, Answers, true);
                        _questionsViewModel.ActionTitleBarName = "DEFECT QUESTION";
                        _questionsViewModel.SaveButtonName = "Save\nDefect";
                    }
                    else
                    {
                        Step = InspectionSteps.InspectSummary;
                    }

                    break;
            }
        }

        /// <summary>
        /// Must run before the SelectDefect step is loaded, because that step and the save handler
        /// read CurrentEditingItem and the values set here. The defect question list is used only
        /// when it requires a signature or has at least one question.
        /// </summary>
        public void SelectInspectionItem(InspectionDisplayItem inspectionItem)
        {
            CurrentEditingItem = inspectionItem;
            var defectList = Inspection.DefectQuestionList;
            if (defectList != null
                && (defectList.SignatureRequired || defectList.ListItems.Count > 0))
            {
                QuestionList = defectList;
            }
            else
            {
                QuestionList = null;
            }

            // Answers from a pending new defect are reused so they can be edited. Otherwise a
            // fresh, empty set is made, or Answers is null when there is no question list.
            if (CurrentEditingItem.NewDefect != null && CurrentEditingItem.NewDefect.Answers != null)
            {
                Answers = CurrentEditingItem.NewDefect.Answers;
            }
            else
            {
                ResetAnswers();
                Answers?.ClearAnswers();
            }

            // Looks up the item's defect type by item ID. The as-cast gives null when the match is
            // not a DefectTypeItem.
            _selectedDefectTypeItem = Inspection.DefectTypeList.ListItems.Find(n => n.ItemId == inspectionItem.DefectTypeItemId) as DefectTypeItem;
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Routes by question ID, which holds the step value. NewDefectQuestion has no case because
        /// its result comes through QuestionsPropertyChanged.
        /// </summary>
        private void QuestionAnswered(Answer answer)
        {
            switch ((InspectionSteps)answer.QuestionId)
            {
                case InspectionSteps.SelectAsset:
                    CheckSelectAssetAnswer(answer);
                    break;
                case InspectionSteps.SelectDefect:
                    CheckSelectDefectAnswer(answer);
                    break;
                case InspectionSteps.ExistingDefectAddNotes:
                    CheckExistingDefectAddNotesAnswer(answer);
                    break;
                case InspectionSteps.NewDefectComment:
                    CheckDefectCommentAnswer(answer);
                    break;
            }
        }

        /// <summary>
        /// Only the comment is stored here. The defect itself is created after its questions are
        /// saved.
        /// </summary>
        private void CheckDefectCommentAnswer(Answer answer)
        {
            _defectComment = answer.QuestionAnswer;
            Step = InspectionSteps.NewDefectQuestion;
        }

        /// <summary>
        /// The answer is the chosen list item ID. A blank or non-numeric answer is ignored and Step
        /// is left unchanged.
        /// </summary>
        private void CheckSelectAssetAnswer(Answer answer)
        {
            int id;
            if (!string.IsNullOrWhiteSpace(answer.QuestionAnswer) && int.TryParse(answer.QuestionAnswer, out id))
            {
                SelectAssetOnBoard(id, false, false);
                // Set after SelectAssetOnBoard, which clears the flag, so that Back from the
                // summary returns to the asset picker.
                _selectAssetAsked = true;
            }
        }

        /// <summary>
        /// Builds a fresh inspection each time. ID 0 inspects the current profile's vehicle and
        /// uses its defect template. Any other ID is looked up in the trackable assets, and the
        /// asset's own template key is used when it has one, else the profile's.
        /// </summary>
        public void SelectAssetOnBoard(int assetOnBoardId, bool assetInspectionRequired, bool assetBeingRemoved)
        {
            _selectAssetAsked = false;
            AssetInspectionRequired = assetInspectionRequired;
            Inspection = new InspectionDisplay() { InspectedItems = new List<InspectionItem>() };
            if (assetOnBoardId == 0)
            {
                Inspection.InspectedAssetUniqueKey = 0;
                Inspection.InspectedFleetId = _logisticsViewModel.Logistics.CurrentProfile.CurrentFleetId;
                Inspection.InspectedVehicleId = _logisticsViewModel.Logistics.CurrentProfile.CurrentUnitId;
                Inspection.SelectedAsset = null;
                Inspection.DefectTemplateUniqueKey = _logisticsViewModel.Logistics.CurrentProfile.DefectTemplateUniqueKey;
            }
            else
            {
                var asset = _logisticsViewModel.Logistics.TrackableAssetsModel.Assets.Find(n => n.Id == assetOnBoardId);
                Inspection.InspectedAssetUniqueKey = asset.AssetUniqueId;
                Inspection.InspectedFleetId = asset.SlaveFleetId;
                Inspection.InspectedVehicleId = asset.SlaveVehicleId;
                Inspection.SelectedAsset = asset;
                Inspection.DefectTemplateUniqueKey = asset.DefectTemplateUniqueKey ?? _logisticsViewModel.Logistics.CurrentProfile.DefectTemplateUniqueKey;
            }

            // A snapshot is taken when the asset is being removed. It matches defects by asset key
            // when that key is greater than 0, and otherwise by vehicle ID alone.
            if (assetBeingRemoved)
            {
                if (Inspection.InspectedAssetUniqueKey > 0)
                {
                    _removedAssetDefects = _defectViewModel.Defects.FindAll(d => d.AssetUniqueKey == Inspection.InspectedAssetUniqueKey);
                }
                else
                {
                    _removedAssetDefects = _defectViewModel.Defects.FindAll(d => d.VehicleID == Inspection.InspectedVehicleId);
                }
            }
            else
            {
                _removedAssetDefects = null;
            }

            // This may set Step to InspectSummary once the defect types are available.
            InitialiseInspection(Inspection);
        }

        /// <summary>
        /// Stores the notes and revalidates the item, then returns to the summary. If no item is
        /// being edited, it only returns to the summary.
        /// </summary>
        private void CheckExistingDefectAddNotesAnswer(Answer answer)
        {
            if (CurrentEditingItem != null)
            {
                CurrentEditingItem.ExistingDefectNote = answer.QuestionAnswer;
                CurrentEditingItem.Validate();
            }

            Step = InspectionSteps.InspectSummary;
        }

        /// <summary>
        /// An inspection that already has a template loads its types straight away. Otherwise the
        /// template is found by unique key, and the match with the highest ItemId wins. If the key
        /// is 0 or less, or no template matches, nothing changes, including InspectionTreeItems.
        /// </summary>
        private void InitialiseInspection(InspectionDisplay inspection)
        {
            if (inspection.DefectTemplateItem != null)
            {
                LoadDefectTypes(inspection);
            }
            else if (inspection.DefectTemplateUniqueKey > 0)
            {
                var listModel = _logisticsViewModel.Logistics.ListModel as ListModel;
                var defectTemplateItem = listModel.GetAllDefectTemplateListItems().Where(n => n.UniqueKey == inspection.DefectTemplateUniqueKey).
                    OrderByDescending(n => n.ItemId).FirstOrDefault() as DefectTemplateItem;
                if (defectTemplateItem != null)
                {
                    inspection.DefectTemplateItem = defectTemplateItem;
                    // GetList's return value is used at once, and may be null. When the callback
                    // runs, it stores the delivered list and rebuilds the tree.
                    inspection.DefectTypeList = listModel.GetList(new ListId(defectTemplateItem.DefectTypeListID), result =>
                    {
                        inspection.DefectTypeList = result as DefectTypeList;
                        LoadDefectTypes(inspection);
                    }) as DefectTypeList;
                    // The question list callback only stores the list. SelectInspectionItem reads
                    // it later.
                    inspection.DefectQuestionList = listModel.GetList(new ListId(defectTemplateItem.QuestionListId), result =>
                    {
                        inspection.DefectQuestionList = result as QuestionList;
                    }) as QuestionList;

                    // Builds from whatever type list is available now. If it is still null, the
                    // tree is cleared until the callback reloads it.
                    LoadDefectTypes(inspection);
                }
            }
        }

        /// <summary>
        /// Builds the tree only when at least one defect type is inspectable, with a null
        /// Inspectable counting as true. Otherwise InspectionTreeItems becomes empty and Step is
        /// left as it was.
        /// </summary>
        private void LoadDefectTypes(InspectionDisplay inspection)
        {
            var defectTypeList = inspection.DefectTypeList;
            if (defectTypeList != null)
            {
                if (defectTypeList.ListItems.OfType<DefectTypeItem>().Any(n => n.Inspectable ?? true))
                {
                    var listModel = _logisticsViewModel.Logistics.ListModel as ListModel;
                    inspection.SeverityList = listModel.GetList(new ListId(defectTypeList.DefectSeverityListId), result =>
                        {
                            inspection.SeverityList = result as List;
                        }) as List;

                    _defectItems = defectTypeList.ListItems.OfType<DefectTypeItem>();

                    var tree = TreeStateManager.GetTree(_defectItems.Select(n =>
                    {
                        // An existing item for the same defect type item ID is reused, so defects
                        // already entered survive a reload.
                        var item = inspection.InspectedItems.FirstOrDefault(i => i.DefectTypeItemId == n.ItemId) as InspectionDisplayItem;

                        if (item == null)
                        {
                            item = new InspectionDisplayItem() { DefectTypeItemId = n.ItemId, DefectTypeItem = n, Inspectable = n.Inspectable ?? true };
                        }

                        return item;
                    }).OrderBy(i => i.DefectTypeName).ToList(), n => n.DefectTypeUniqueKey, n => n.ParentDefectTypeUniqueKey);

                    var items = new List<TreeNodeInfo<InspectionDisplayItem>>();

                    TreeStateManager.TraverseTree(items, tree);
                    
                    foreach (var item in items)
                    {
                        // A parent stays visible only if some leaf under it is inspectable. For
                        // example, children A (not inspectable) and B (inspectable) keep the
                        // parent, while two non-inspectable leaves hide it.
                        if (item.WithChildren)
                        {
                            var flattenChildren = TreeStateManager.FlatenTreeNodes(item.Children);
                            item.Visible = flattenChildren.Any(n => !n.WithChildren && n.Id.Inspectable);
                        }
                        else
                        {
                            item.Visible = item.Id.Inspectable;
                        }
                    }

                    // Only the flat list is filtered. Each node's Children collection is left as
                    // it was built.
                    items.RemoveAll(n => !n.Visible);

                    var topLevelItems = items.Where(n => n.ParentNode == null);
                    SetIndex(topLevelItems);

                    InspectionTreeItems = items;

                    // Only inspectable leaf items become inspected items, and this replaces the
                    // previous list.
                    inspection.InspectedItems = items.Where(n => !n.WithChildren && n.Id.Inspectable).Select(n => n.Id).Cast<InspectionItem>().ToList();
                    Step = InspectionSteps.InspectSummary;
                    return;
                }
            }

            InspectionTreeItems = new List<TreeNodeInfo<InspectionDisplayItem>>();
        }

        /// <summary>
        /// Numbers the nodes 1, 2, 3 in enumeration order. It recurses into Children, so each level
        /// restarts at 1. For example, top-level nodes P and Q get 1 and 2, and P's two children
        /// get 1 and 2.
        /// </summary>
        private void SetIndex(IEnumerable<TreeNodeInfo<InspectionDisplayItem>> items)
        {
            var index = 1;
            

            items.OrderBy(n => n.Id.DefectTypeName);
            foreach (var item in items)
            {
                item.Index = index;
                if (item.WithChildren)
                {
                    SetIndex(item.Children);    
                }
                

                index++;
            }
        }

        /// <summary>
        /// ID 0 starts a new defect and clears any existing-defect note. Any other ID drops a
        /// pending new defect and links the defect found by ID, which is null if none matches. A
        /// blank or non-numeric answer is ignored.
        /// </summary>
        private void CheckSelectDefectAnswer(Answer answer)
        {
            int defectID;
            if (!string.IsNullOrWhiteSpace(answer.QuestionAnswer)
                && int.TryParse(answer.QuestionAnswer, out defectID))
            {
                CurrentEditingItem.ExistingDefectId = defectID;
                if (defectID == 0)
                {
                    CurrentEditingItem.ExistingDefectNote = string.Empty;
                    Step = InspectionSteps.NewDefectComment;
                }
                else
                {
                    CurrentEditingItem.NewDefect = null;
                    Step = InspectionSteps.ExistingDefectAddNotes;
                    CurrentEditingItem.ExistingDefect = GetDefects().FirstOrDefault(d => d.DefectId == defectID);
                }
            }
        }

        /// <summary>
        /// New answers are tied to the current question list's ID. With no list, Answers is null.
        /// </summary>
        private void ResetAnswers()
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
        /// Walks up the parents while an item has a parent but no severity of its own. For example,
        /// a child with severity 0 and parent key 7 returns parent 7's severity 3. A top-level item
        /// without one returns its own value, which is 0 or less.
        /// </summary>
        private int GetSeverityUniqueKey(DefectTypeItem defectItem)
        {
            if (defectItem.ParentItemUniqueID > 0 && defectItem.SeverityItemUniqueID <= 0)
            {
                var parent = Inspection.DefectTypeList.ListItems.FirstOrDefault(n => n.UniqueKey == defectItem.ParentItemUniqueID) as DefectTypeItem;
                if (parent != null)
                {
                    return GetSeverityUniqueKey(parent);
                }
            }

            return defectItem.SeverityItemUniqueID;
        }

        /// <summary>
        /// Save, cancel and back each unsubscribe the handler and clear the flag, so the next
        /// NewDefectQuestion load subscribes again.
        /// </summary>
        private void QuestionsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("SavePressed"))
            {
                _questionsViewModel.PropertyChanged -= QuestionsPropertyChanged;
                _addedListenerToQuestionModel = false;
                
                var severityUniqueKey = GetSeverityUniqueKey(_selectedDefectTypeItem);
                // When the severity list is missing or holds no match, the new defect's default
                // severity stays null.
                var severityListItem = Inspection.SeverityList?.ListItems.Find(n => n.UniqueKey == severityUniqueKey);
                // -1 marks the item as having a new defect rather than an existing one.
                CurrentEditingItem.ExistingDefectId = -1;
                CurrentEditingItem.ExistingDefectNote = string.Empty;
                // The asset list ID is 0 when the vehicle itself is inspected.
                CurrentEditingItem.NewDefect = new UnitCreatedDefect()
                {
                    Answers = Answers,
                    AssetListItemId = Inspection.SelectedAsset == null ? 0 : Inspection.SelectedAsset.AssetId,
                    FleetId = Inspection.InspectedFleetId,
                    VehicleId = Inspection.InspectedVehicleId,
                    Comment = _defectComment,
                    TemplateListItemId = Inspection.DefectTemplateItem.ItemId,
                    TypeListItemId = _selectedDefectTypeItem.ItemId,
                    DefaultSeverityListItemId = severityListItem?.ItemId,
                    UnitCreatedId = 0,
                };
                if (CurrentEditingItem != null)
                {
                    CurrentEditingItem.Validate();
                }

                Step = InspectionSteps.InspectSummary;
            }
            else if (e.PropertyName.Equals("CancelQuestionsPressed"))
            {
                if (CurrentEditingItem != null)
                {
                    CurrentEditingItem.Validate();
                }

                _questionsViewModel.PropertyChanged -= QuestionsPropertyChanged;
                _addedListenerToQuestionModel = false;

                Step = InspectionSteps.InspectSummary;
            }
            else
            {
                // Back is acted on only when the questions view reports a question change or a
                // finished non-wizard question after the Back button. BackPressed then moves from
                // NewDefectQuestion to NewDefectComment.
                if (_questionsViewModel.LastButtonPressed == QuestionsViewModel.ButtonPressed.Back)
                {
                    if (e.PropertyName.Equals("QuestionChanged") || e.PropertyName.Equals("NonWizardQuestionFinished"))
                    {
                        _questionsViewModel.PropertyChanged -= QuestionsPropertyChanged;
                        _addedListenerToQuestionModel = false;
                        
                        BackPressed();
                    }                
                }
            }
        }

        /// <summary>
        /// Only CurrentLogisticsState changes matter. They re-pick the login service.
        /// </summary>
        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                InitialiseViewModel();
            }
        }

        /// <summary>
        /// Unhooks from the previous service first, so that LoginChanged is never attached twice or
        /// left on a service that has been replaced.
        /// </summary>
        private void InitialiseViewModel()
        {
            if (_loginService != null)
            {
                _loginService.OnLoginStatusChanged -= LoginChanged;                
            }

            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _loginService = _logisticsViewModel.Logistics.LoginService;
            }
            else
            {
                _loginService = null;
            }

            if (_loginService != null)
            {
                _loginService.OnLoginStatusChanged += LoginChanged;

                // With no user logged in under this provider, a pending asset inspection is no
                // longer required.
                if (!_loginService.AnyUserLoggedIn("MccLoginProvider"))
                {
                    AssetInspectionRequired = false;
                }
            }
        }

        /// <summary>
        /// The same rule is checked on every login status change, whatever the provider or result.
        /// </summary>
        private void LoginChanged(string providerName, LoginResult result)
        {
            if (!_loginService.AnyUserLoggedIn("MccLoginProvider"))
            {
                AssetInspectionRequired = false;
            }            
        }

        /// <summary>
        /// While an asset is being removed, its snapshot is used; otherwise the live defect list is
        /// used.
        /// </summary>
        private List<Defect> GetDefects()
        {
            return _removedAssetDefects ?? _defectViewModel.Defects;
        }

        #endregion
        #region Click Method

        /// <summary>
        /// Maps each step to the step before it. From the summary, Back returns to the asset picker
        /// only if the picker was shown; otherwise Step is unchanged.
        /// </summary>
        public void BackPressed()
        {
            switch (Step)
            {
                case InspectionSteps.SelectAsset:
                {
                    Step = InspectionSteps.None;
                }

                    break;
                case InspectionSteps.SelectDefect:
                {
                    Step = InspectionSteps.InspectSummary;
                }

                    break;
                case InspectionSteps.ExistingDefectAddNotes:
                {
                    Step = InspectionSteps.SelectDefect;
                }

                    break;
                case InspectionSteps.NewDefectComment:
                {
                    Step = InspectionSteps.SelectDefect;
                }

                    break;
                case InspectionSteps.NewDefectQuestion:
                {
                    Step = InspectionSteps.NewDefectComment;
                }

                    break;
                case InspectionSteps.InspectSummary:

                    if (_selectAssetAsked)
                    {
                        Step = InspectionSteps.SelectAsset;
                    }

                    break;
            }
        }
        #endregion

        #region Cancelled Method

        /// <summary>
        /// Cancel from any single-question step ends the workflow.
        /// </summary>
        private void CancelledPressed()
        {
            Step = InspectionSteps.None;
        }

        #endregion
    }
}
