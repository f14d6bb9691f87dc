/*
 * Runs a step-by-step defect report on the shared questions screen and keeps a selected defect in
 * step with the defect report model. QuestionType holds the current step. AskQuestion shows the
 * single question for that step, QuestionAnswered reads the answer and picks the next step, and
 * BackPressed or CancelledPressed step back or end the flow. The asset answer loads the asset's
 * defect template with its type, question and severity lists, and the type answers walk down the
 * type tree through _selectedTypeParentID. SetupQuestion then shows the template's question list
 * or sends at once, and SendNewDefect posts the defect and checks whether its severity, or an
 * ancestor's, calls for stop work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.DefectReport;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using Android.Util;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
	/// <summary>
	/// Holds the in-progress defect's selections in private fields between steps, so each step
	/// depends on the earlier steps having filled them.
	/// </summary>
	public class DefectReportViewModel : ViewModelBase
	{
		private static readonly ILog _log = LogManager.GetLogger(typeof(DefectReportViewModel));
		/// <summary>
		/// ItemId of the chosen defect template; it is the first value sent with a new defect.
		/// </summary>
		private int _selectedTemplateListItemID;
		/// <summary>
		/// Holds the parsed list answer (0 for the vehicle itself). For a real asset it is then
		/// replaced by the asset's AssetUniqueId, which is the value sent.
		/// </summary>
		private int _selectedAssetUniqueId;
		private int _selectedFleetId;
		private int _selectedVehicleId;
		private string _selectedAssetName;
		private int _selectedTemplateDefectTypeListID;
		private DefectTypeList _selectedTemplateDefectTypeList = null;
		private List _selectedTemplateSeverityList = null;
		/// <summary>
		/// UniqueKey of the type whose children the next type question lists; 0 lists the top
		/// level.
		/// </summary>
		private int _selectedTypeParentID;
		private DefectTypeItem _selectedDefect;
		private string _defectComment;
		private DefectSeverityItem _selectedSeverityListItem = null;
		/// <summary>
		/// Guards against subscribing to the questions screen twice. The handler clears it each
		/// time it unsubscribes.
		/// </summary>
		private bool _addedListenerToQuestionModel;
		private int _selectedTemplateDefectQuestionListID;
		private QuestionList _selectedTemplateDefectQuestionList;

		/// <summary>
		/// Resolved once from the service container when this view model is built, so all three are
		/// shared with the rest of the app.
		/// </summary>
		private readonly LogisticsViewModel _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
		private readonly QuestionsViewModel _questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();
		private readonly StatusBarViewModel _statusBarViewModel = ServiceContainer.Resolve<StatusBarViewModel>();
		public DefectReportModel DefectReportModel { get; private set; }

		public DefectQuestions QuestionType { get; set; }
		public AnsweredQuestions Answers { get; private set; }
		public QuestionList QuestionList { get; private set; }
		public QuestionList StandaloneList { get; private set; }

		/// <summary>
		/// Null while no model is bound, for example when logistics is not running.
		/// </summary>
		public List<Defect> Defects => DefectReportModel?.Defects;

		public Defect SelectedDefect { get; set; }
		public List<DefectLog> SelectedDefectLogs { get; set; }
		public List<DefectQuestionAnswer> SelectedDefectAnswers { get; set; }

		/// <summary>
		/// Collects the descriptions of defects that require work to stop, together with the
		/// instructions from the matching severity.
		/// </summary>
		public class StopWork
		{
			public StopWork()
            {
                Defects = new List<string>();
            }

			public List<string> Defects { get; }
			
			public string Instructions { get; set; }
		}

		/// <summary>
		/// Set only when a send finds a stop-work severity. A later send that finds none leaves it
		/// as it was.
		/// </summary>
		public StopWork LastStopWork { get; set; } = null;

		public DefectReportViewModel()
		{
            // Subscribes before checking the current state, so a later switch to running or not
            // running still rebinds the model.
            _logisticsViewModel.PropertyChanged += LogisticsViewModel_PropertyChanged;

            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _log.Debug("initialise Defect model");
                InitialiseModel(_logisticsViewModel.Logistics.DefectReportModel);
            }
		}

		internal void RefreshSelectedDefectAnswer()
		{
			// Needs SelectedDefect to be set; a null selection throws here.
			DefectReportModel.RefreshDefectAnswer(SelectedDefect.DefectId);
		}

		internal void SendNewDefect()
		{
			// Needs _selectedDefect to be set. A missing question list sends an empty answer set,
			// a missing comment sends an empty string, and an unknown severity sends a null item
			// id.
			DefectReportModel.SendNewDefect(_selectedTemplateListItemID, _selectedDefect.ItemId, _selectedDefect.Name, _selectedAssetUniqueId, _selectedAssetName, _statusBarViewModel.DriverName, _selectedTemplateDefectQuestionList, Answers ?? new AnsweredQuestions(), _defectComment ?? string.Empty, _selectedSeverityListItem?.ItemId, _selectedFleetId, _selectedVehicleId, _selectedAssetUniqueId, _selectedDefect.UniqueKey);

			StopWork stopWork = null;
			// Starts from null so CheckStopWork creates a new StopWork only when a stop-work
			// severity is found; the comment becomes the listed description.
			stopWork = CheckStopWork(_selectedDefect, _selectedTemplateDefectTypeList, _selectedTemplateSeverityList, stopWork, _defectComment);
			if (stopWork != null)
			{
				LastStopWork = stopWork;
				QuestionType = DefectQuestions.StopWork;
			}
			else
			{
				QuestionType = DefectQuestions.None;
			}
		}

		public bool SetupQuestion()
		{
			var questionList = _selectedTemplateDefectQuestionList;
			// A template list with no questions and no signature, or none (not loaded), sends the
			// defect at once; true means the question screen is shown and the send waits for
			// SavePressed.
			if (questionList != null)
			{
				if (questionList.SignatureRequired || questionList.ListItems.Count > 0)
				{
					DisplayList(questionList);
				    return true;
				}
			}
			// Storing the list, possibly null, lets ResetAnswers give Answers that list's id, or
			// leave Answers null when there is no list.
			QuestionList = questionList;
			ResetAnswers();
			SendNewDefect();
		    return false;
		}

		private void DisplayList(QuestionList list)
		{
			QuestionList = list;
			ResetAnswers();
			// ResetAnswers has just made a new AnsweredQuestions for this non-null list, so
			// Answers is set here.
			Answers.ClearAnswers();
			if (QuestionList != null)
			{
				if (!_addedListenerToQuestionModel)
				{
					_addedListenerToQuestionModel = true;
					_questionsViewModel.PropertyChanged += QuestionsPropertyChanged;
				}
                Answers.QuestionListId = list.Id;
				// Hands the list and the shared Answers object to the questions screen. Answers
				// filled there are the ones SendNewDefect later posts.
				_questionsViewModel.InitialiseNewQuestions(QuestionList, Answers, true, false, true);
				_questionsViewModel.ActionTitleBarName = "DEFECT QUESTION";
				// The embedded newline splits the save button's caption over two lines.
				_questionsViewModel.SaveButtonName = "Send\nDefect";
				_questionsViewModel.CheckAnswers = true;
			}
		}

		void QuestionsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
		{
			// Save and cancel both unsubscribe and clear the flag, so the next DisplayList
			// subscribes again. Save also clears the step before sending, and SendNewDefect may
			// then set StopWork.
			if (args.PropertyName.Equals("SavePressed"))
			{
				_questionsViewModel.PropertyChanged -= QuestionsPropertyChanged;
				_addedListenerToQuestionModel = false;
				QuestionType = DefectQuestions.None;
				SendNewDefect();
			}
			else if (args.PropertyName.Equals("CancelQuestionsPressed"))
			{
				_questionsViewModel.PropertyChanged -= QuestionsPropertyChanged;
				_addedListenerToQuestionModel = false;
				QuestionType = DefectQuestions.None;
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

		private void ResetAnswers()
		{
			if (QuestionList != null)
			{
				Answers = new AnsweredQuestions();
				Answers.QuestionListId = QuestionList.Id;
			}
			else
				Answers = null;
		}

		/// <summary>
		/// The question id is the step's enum value, so QuestionAnswered can cast it back. For
		/// None, DefectQuestion and StopWork nothing is shown.
		/// </summary>
		internal void AskQuestion()
		{
			QuestionTag tag = null;
			var listModel = _logisticsViewModel.Logistics.ListModel;
			switch (QuestionType)
			{
			    default:
			        break;
				case DefectQuestions.DefectAsset:
				{
					// The vehicle's display name comes from the current profile, with a fixed
					// fallback when there is no profile.
					var defaultProfile = _logisticsViewModel.Logistics != null && _logisticsViewModel.Logistics.CurrentProfile != null ? _logisticsViewModel.Logistics.CurrentProfile.VehicleDisplayName : "Prime Mover";
					StandaloneList = new QuestionList();
					// Id 0 stands for the vehicle itself, and CheckDefectAssetAnswer treats it
					// that way. Other items use each tracked asset's Id.
					StandaloneList.ListItems.Add(new ListItem(0, defaultProfile));
					StandaloneList.ListItems.AddRange(_logisticsViewModel.Logistics.TrackableAssetsModel.Assets.Select(n => new ListItem(n.Id, n.Name)));
					// Sorting descending on "ItemId == 0" puts the vehicle entry first (true sorts
					// above false), then orders the assets by name.
					tag = new QuestionTag(new QuestionItem((int)QuestionType, "Select Asset", QuestionTypes.List), null) { QuestionTitle = "Select Defect Asset", AdditionalValidationRequired = null, StandaloneQuestionList = StandaloneList, SortDelegate = list => list.OrderByDescending(n => n.ItemId == 0).ThenBy(n => n.Name).ToList() };
					// There is no back callback for the asset step, because it is the first step.
					_questionsViewModel.AnswerSingleQuestion(
					tag,
					(a) => { QuestionAnswered(a); },
					null,
					new OnSingleQuestionButtonPressed(CancelledPressed));
				}
				break;
				case DefectQuestions.DefectComment:
				{
					StandaloneList = new QuestionList();
					tag = new QuestionTag(new QuestionItem((int)QuestionType, "Defect Comment", QuestionTypes.Text), null) { QuestionTitle = "Add Defect Comment", AdditionalValidationRequired = null, StandaloneQuestionList = StandaloneList };
					_questionsViewModel.AnswerSingleQuestion(
					tag,
					(a) => { QuestionAnswered(a); },
					new OnSingleQuestionButtonPressed(BackPressed),
					new OnSingleQuestionButtonPressed(CancelledPressed));
				}
				break;
				case DefectQuestions.DefectType:
				case DefectQuestions.DefectSubType:
				{
					string title = "Select Type";
					string dialogTitle = "Select Defect Type";
					if (QuestionType == DefectQuestions.DefectSubType)
					{
						title = "Select Sub Type";
						dialogTitle = "Select Defect Sub Type";
					}
					StandaloneList = new QuestionList();
					// If the type list has not arrived from GetList yet, the question opens with
					// no choices.
					if (_selectedTemplateDefectTypeList != null)
					{
						// Shows only the items whose parent is _selectedTypeParentID. With 0 these
						// are the top-level types; otherwise they are the chosen type's children.
						StandaloneList.ListItems.AddRange(_selectedTemplateDefectTypeList.OfType<DefectTypeItem>().Where(n => n.ParentItemUniqueID == _selectedTypeParentID));
					}
					tag = new QuestionTag(new QuestionItem((int)QuestionType, title, QuestionTypes.List), null) { QuestionTitle = dialogTitle, AdditionalValidationRequired = null, StandaloneQuestionList = StandaloneList };
					_questionsViewModel.AnswerSingleQuestion(
					tag,
					(a) => { QuestionAnswered(a); },
					new OnSingleQuestionButtonPressed(BackPressed),
					new OnSingleQuestionButtonPressed(CancelledPressed));
				}
				break;
				case DefectQuestions.AddDefectNote:
				{
					StandaloneList = new QuestionList();
					tag = new QuestionTag(new QuestionItem((int)QuestionType, "Defect Note", QuestionTypes.Text), null) { QuestionTitle = "Add Defect Note", AdditionalValidationRequired = null, StandaloneQuestionList = StandaloneList };
					// A note is added to an existing SelectedDefect outside the new-defect flow,
					// so it has no back step.
					_questionsViewModel.AnswerSingleQuestion(
					tag,
					(a) => { QuestionAnswered(a); },
					null,
					new OnSingleQuestionButtonPressed(CancelledPressed));
				}
				break;
			}
		}

		private void QuestionAnswered(Answer a)
		{
			switch ((DefectQuestions)a.QuestionId)
			{
				case DefectQuestions.DefectAsset:
				{
					CheckDefectAssetAnswer(a);
				}
				break;
				case DefectQuestions.DefectType:
				case DefectQuestions.DefectSubType:
				{
					// True means the chosen type has children, so another level is asked for.
					// Otherwise the flow moves on to the comment.
					if (CheckDefectTypeAnswer(a))
					{
						QuestionType = DefectQuestions.DefectSubType;
					}
					else
					{
						QuestionType = DefectQuestions.DefectComment;
					}
				}
				break;
				case DefectQuestions.DefectComment:
				{
					CheckDefectCommentAnswer(a);
					// The step after the comment is the template's question list, which
					// SetupQuestion handles.
					QuestionType = DefectQuestions.DefectQuestion;
				}
				break;
				case DefectQuestions.AddDefectNote:
				{
					CheckAddDefectNoteAnswer(a);
					QuestionType = DefectQuestions.None;
				}
				break;
			}
		}

		/// <summary>
		/// Parses the list answer and matches it against each item's ItemId. The severity item is
		/// found by UniqueKey. Returns true only when the chosen item has children, and in that
		/// case the next question lists them.
		/// </summary>
		private bool CheckDefectTypeAnswer(Answer a)
		{
			int defectUniqueKey = 0;
			if (!string.IsNullOrWhiteSpace(a.QuestionAnswer) &&
			    int.TryParse(a.QuestionAnswer, out defectUniqueKey))
			{
				// get the selected defect
				_selectedDefect = StandaloneList.ListItems.Find(n => n.ItemId == defectUniqueKey) as DefectTypeItem;
				if (_selectedDefect != null)
				{
					// get the severity item
					var listModel = _logisticsViewModel.Logistics.ListModel;
					var severityListItemUniqueId = _selectedDefect.SeverityItemUniqueID;
					if (_selectedTemplateSeverityList != null)
					{
						_selectedSeverityListItem = _selectedTemplateSeverityList.ListItems.Where(n => n.UniqueKey == severityListItemUniqueId).OfType<DefectSeverityItem>().FirstOrDefault();
						if (_selectedSeverityListItem == null)
							_log.ErrorFormat("SeverityListItemUniqueKey {0} not found", severityListItemUniqueId);
					}
					else
					{
						// Reached when the severity list is still loading or was not found, so the
						// defect is sent without a severity.
						_log.ErrorFormat("SeverityList {0} not found", _selectedTemplateDefectTypeList.DefectSeverityListId);
						_selectedSeverityListItem = null;
					}
					// check if defect has sub types
					if (((List)_selectedTemplateDefectTypeList).ListItems.OfType<DefectTypeItem>().Any(n => n.ParentItemUniqueID == _selectedDefect.UniqueKey))
					{
						// Makes the next type question list the chosen item's children.
						_selectedTypeParentID = ((ListItem)_selectedDefect).UniqueKey;
						return true;
					}
				}
			}
			else
			{
				_selectedDefect = null;
			}
			return false;
		}

		private void CheckDefectCommentAnswer(Answer a)
		{
			_defectComment = a.QuestionAnswer;
		}

		private void CheckDefectAssetAnswer(Answer a)
		{
			// TryParse writes straight into the field. A failed parse leaves it at 0.
			if (!string.IsNullOrWhiteSpace(a.QuestionAnswer) &&
			    int.TryParse(a.QuestionAnswer, out _selectedAssetUniqueId))
			{
				var listModel = _logisticsViewModel.Logistics.ListModel as ListModel;
				int defectTemplateUniqueKey = 0;
				// Item 0 is the prime mover entry added in AskQuestion, so its template, fleet and
				// unit come from the current profile instead of the asset list, and it has no asset
				// name: the defect list shows the vehicle's name for it.
				if (_selectedAssetUniqueId == 0)
				{
					_selectedAssetName = string.Empty;
					defectTemplateUniqueKey = _logisticsViewModel.Logistics.CurrentProfile.DefectTemplateUniqueKey;
					_selectedFleetId = _logisticsViewModel.Logistics.CurrentProfile.CurrentFleetId;
					_selectedVehicleId = _logisticsViewModel.Logistics.CurrentProfile.CurrentUnitId;
				}
				else if (_selectedAssetUniqueId > 0)
				{
					var asset = _logisticsViewModel.Logistics.TrackableAssetsModel.Assets.Find(n => n.Id == _selectedAssetUniqueId);
					if (asset != null)
					{
						_selectedAssetName = asset.Name;
						// An asset with no template of its own uses the vehicle profile's
						// template.
						defectTemplateUniqueKey = asset.DefectTemplateUniqueKey ?? _logisticsViewModel.Logistics.CurrentProfile.DefectTemplateUniqueKey;
						_selectedAssetUniqueId = asset.AssetUniqueId;
						_selectedFleetId = asset.SlaveFleetId;
						_selectedVehicleId = asset.SlaveVehicleId;
					}
				}
				// A key of 0 covers a negative id, an asset not found and a template key that is
				// not set. Each ends the flow with QuestionType None.
				if (defectTemplateUniqueKey > 0)
				{
					var defectTemplate = listModel.GetAllDefectTemplateListItems().Find(n => n.UniqueKey == defectTemplateUniqueKey) as DefectTemplateItem;
					if (defectTemplate != null)
					{
						_selectedTemplateListItemID = defectTemplate.ItemId;
						_selectedTemplateDefectTypeListID = defectTemplate.DefectTypeListID;
						_selectedTemplateDefectQuestionListID = defectTemplate.QuestionListId;
						// GetList may return null now and fill the field later through the
						// callback, so the type, question and severity lists can arrive after this
						// method returns. Code reading them must allow for null. The severity list
						// is the type list's, so it is looked up again when the type list arrives.
						Action getSeverityList = () =>
						{
							if (_selectedTemplateDefectTypeList != null)
							{
								var severityListID = _selectedTemplateDefectTypeList.DefectSeverityListId;
								_selectedTemplateSeverityList = listModel.GetList(new ListId(severityListID, -1), (l) => { _selectedTemplateSeverityList = l as List; }) as List;
							}
							else
							{
								_selectedTemplateSeverityList = null;
							}
						};
						// When the type list arrives late, its callback also looks up the severity
						// list again, because the severity list id comes from the type list.
						_selectedTemplateDefectTypeList = listModel.GetList(new ListId(_selectedTemplateDefectTypeListID, -1), (l) => { _selectedTemplateDefectTypeList = l as DefectTypeList; getSeverityList(); }) as DefectTypeList;
						_selectedTemplateDefectQuestionList = listModel.GetList(new ListId(_selectedTemplateDefectQuestionListID, -1), (l) => { _selectedTemplateDefectQuestionList = l as QuestionList; }) as QuestionList;
						// Looks up the severity list now from whatever type list GetList has
						// already returned; with no type list it stays null until the callback
						// runs.
						getSeverityList();

						// Restarts the type walk at the top level for the new template.
						_selectedTypeParentID = 0;
						QuestionType = DefectQuestions.DefectType;
						return;
					}
					QuestionType = DefectQuestions.None;
					return;
				}
			}
			else
			{
				_selectedDefect = null;
				_selectedAssetName = string.Empty;
			}
			QuestionType = DefectQuestions.None;
			return;
		}

		private void CheckAddDefectNoteAnswer(Answer a)
		{
			// A blank note is ignored. Otherwise the note goes on SelectedDefect under the
			// driver's name.
			if (!string.IsNullOrWhiteSpace(a.QuestionAnswer))
			{
				DefectReportModel.AddDefectNote(SelectedDefect, _statusBarViewModel.DriverName, a.QuestionAnswer, true);
			}
		}

		void LogisticsViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
		{
			_log.DebugFormat("prop changed event {0}", args.PropertyName);
			// Only Running and NotRunning rebind the model. Other states leave the current binding
			// as it is.
			if (args.PropertyName.Equals("CurrentLogisticsState"))
			{
				if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
				{
					_log.Debug("initialise Fatigue model");
					InitialiseModel(_logisticsViewModel.Logistics.DefectReportModel);
				}
				else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.NotRunning)
				{
					_log.Debug("initialise Fatigue model to null");
					InitialiseModel(null);
				}
			}
		}

		/// <summary>
		/// Detaches from the old model before swapping, so events from an old model no longer reach
		/// this view model. A change notice is raised only when a new model is bound.
		/// </summary>
		private void InitialiseModel(DefectReportModel model)
		{
			// remove any eventhandlers from the old model
			if (DefectReportModel != null)
			{
				DefectReportModel.DefectsUpdated -= DefectReportModel_DefectsUpdated;
				DefectReportModel.DefectUpdated -= DefectReportModel_DefectUpdated;
			}
			// setup the new model
			DefectReportModel = model;
			
			// add our events
			if (DefectReportModel != null)
			{
				DefectReportModel.DefectsUpdated += DefectReportModel_DefectsUpdated;
				DefectReportModel.DefectUpdated += DefectReportModel_DefectUpdated;

				OnDefectReportModelUpdate();
			}
		}

		/// <summary>
		/// Matches by server DefectId once one is assigned, and otherwise by local Id. A match
		/// replaces SelectedDefect with the new instance and turns null logs or answers into empty
		/// lists for the view.
		/// </summary>
		private void DefectReportModel_DefectUpdated(Defect defect)
		{
			if (SelectedDefect != null && defect != null)
			{
				if ((SelectedDefect.DefectId > 0 && SelectedDefect.DefectId == defect.DefectId)
					||
					(SelectedDefect.DefectId == 0 && SelectedDefect.Id == defect.Id))
				{
					SelectedDefect = defect;
					SelectedDefectLogs = defect.Logs ?? new List<DefectLog>();
					SelectedDefectAnswers = defect.Answers ?? new List<DefectQuestionAnswer>();
					OnPropertyChanged("SelectedDefect");
				}
			}
			
		}

		private void DefectReportModel_DefectsUpdated(List<Defect> defects)
		{
			if (SelectedDefect != null)
			{
				// A defect not yet given a server DefectId (0) is matched by its local Id, as in
				// DefectReportModel_DefectUpdated.
				var selectedDefect = Defects.Find(d => (SelectedDefect.DefectId > 0 && d.DefectId == SelectedDefect.DefectId) || (SelectedDefect.DefectId == 0 && d.Id == SelectedDefect.Id));
				if (selectedDefect != null)
				{
					SelectedDefect = selectedDefect;
					SelectedDefectLogs = selectedDefect.Logs ?? new List<DefectLog>();
					SelectedDefectAnswers = selectedDefect.Answers ?? new List<DefectQuestionAnswer>();
				}
			}
			OnPropertyChanged("Defects");
		}

		private void OnDefectReportModelUpdate()
		{
			OnPropertyChanged("DefectReportModel");
		}

		/// <summary>
		/// Checks the defect's own severity first and then its ancestors, stopping at the nearest
		/// one marked StopWork. For example, a subtype whose severity is not stop-work, under a
		/// parent whose severity is, takes the parent's instructions. Returns stopWork unchanged
		/// when defect or severityList is null.
		/// </summary>
		public StopWork CheckStopWork(DefectTypeItem defect, List defectList, List severityList, StopWork stopWork, string description)
		{
			if (defect != null && severityList != null)
			{
				if (severityList.ListItems.Find(n => n.UniqueKey == defect.SeverityItemUniqueID) is DefectSeverityItem severity && severity.StopWork)
				{
					if (stopWork == null)
						stopWork = new StopWork();
					// If a StopWork was passed in, its instructions are overwritten and the
					// description is added to its list.
					stopWork.Instructions = severity.Instructions;
					stopWork.Defects.Add(description);
				}
				else
				{
					stopWork = CheckParentStopWork(defectList, severityList, stopWork, defect.ParentItemUniqueID, description);
				}
			}
			return stopWork;
		}

		/// <summary>
		/// Recursion climbs one parent at a time and ends at the first key that is not in
		/// defectList, or at the first ancestor whose severity is marked StopWork.
		/// </summary>
		private StopWork CheckParentStopWork(List defectList, List severityList, StopWork stopWork, int parentUniqueId, string description)
		{
			if (defectList.ListItems.Find(n => n.UniqueKey == parentUniqueId) is DefectTypeItem parent)
			{
				if (severityList.ListItems.Find(n => n.UniqueKey == parent.SeverityItemUniqueID) is DefectSeverityItem severity && severity.StopWork)
				{
					if (stopWork == null)
						stopWork = new StopWork();
					stopWork.Instructions = severity.Instructions;
					stopWork.Defects.Add(description);
				}
				else
				{
					stopWork = CheckParentStopWork(defectList, severityList, stopWork, parent.ParentItemUniqueID, description);
				}
			}
			return stopWork;
		}

		/// <summary>
		/// Moves one step back; None, StopWork and other steps are left unchanged. From the comment
		/// or subtype step the type level is rebuilt by GetDefectType.
		/// </summary>
		public void BackPressed()
		{
			switch (QuestionType)
			{
                default:
                    break;
				case DefectQuestions.DefectQuestion:
					QuestionType = DefectQuestions.DefectComment;
					break;
				case DefectQuestions.DefectComment:
					QuestionType = GetDefectType();
					break;
				case DefectQuestions.DefectSubType:
					QuestionType = GetDefectType();
					break;
				case DefectQuestions.DefectType:
					QuestionType = DefectQuestions.DefectAsset;
					break;
				case DefectQuestions.DefectAsset:
					QuestionType = DefectQuestions.None;
					break;
				case DefectQuestions.AddDefectNote:
					QuestionType = DefectQuestions.None;
					break;
			}
		}

		/// <summary>
		/// Needs _selectedDefect to be set. For example, child B of top-level A: Back from the
		/// comment makes A selected and lists A's children (SubType), and a second Back lists the
		/// top level (DefectType), since A's parent key is 0.
		/// </summary>
		private DefectQuestions GetDefectType()
		{
			if (_selectedDefect.ParentItemUniqueID > 0)
			{
				// Moves the selection up to the parent, so each further Back climbs one more
				// level.
				_selectedDefect = _selectedTemplateDefectTypeList.ListItems.Find(n => n.UniqueKey == _selectedDefect.ParentItemUniqueID) as DefectTypeItem;
				_selectedTypeParentID = _selectedDefect.UniqueKey;
				return DefectQuestions.DefectSubType;
			}
			_selectedTypeParentID = 0;
			return DefectQuestions.DefectType;
		}

		/// <summary>
		/// Cancel ends the flow at any step without sending.
		/// </summary>
		private void CancelledPressed()
		{
			QuestionType = DefectQuestions.None;
		}

		/// <summary>
		/// Steps in wizard order. StopWork marks that a sent defect needs stop work, with details
		/// in LastStopWork.
		/// </summary>
		public enum DefectQuestions
		{
			None,
			DefectAsset,
			DefectType,
			DefectSubType,
			DefectComment,
			DefectQuestion,
			AddDefectNote,
			StopWork,
		}
	}
}
