/*
 * Runs a question-and-answer flow: QuestionTag wraps each question, or a review or signature step,
 * as a node in a doubly linked chain, and QuestionsViewModel builds that chain from a QuestionList
 * and moves a current-question pointer along it as buttons are pressed, raising named
 * property-changed notifications for the view. Answers live in an AnsweredQuestions store held by
 * the view model. A YES/NO answer can splice in a sub-chain of conditional questions whose answers
 * are kept inside that parent's Answer, so each tag finds its store by walking up its parent tags.
 * Tags reach the view model through ServiceContainer, so one must be registered and initialised
 * before tags read or write answers.
 */
using System;
using System.ComponentModel;
using System.Timers;
using System.Collections.Generic;

using MelbeMex.Transport.Mobile.Logistics;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{

	/// <summary>
	/// One step of the flow; equality compares the question's ItemId and the parent chain, so the
	/// same question reached under different parents counts as a different tag.
	/// </summary>
	public class QuestionTag : IEquatable<QuestionTag>
	{
		/// <summary>
		/// Review and Signature tags come from the first constructor and carry no QuestionItem, so
		/// their Answer is null and members that read _question are only for Question tags.
		/// </summary>
		public enum TagTypes
		{ 
			Question,
			Review,
			Signature
		};

		public TagTypes TagType { get; private set; }
		/// <summary>
		/// Set only for conditional questions and points at the YES/NO tag that spliced them in; it
		/// drives numbering, answer lookup and the walk up in NextQuestion.
		/// </summary>
		private QuestionItem _question;
		private QuestionTag _parentTag;
		private QuestionTag _nextQuestion;
		/// <summary>
		/// First tag of the spliced conditional chain; while set on a YES/NO tag it takes the place
		/// of _nextQuestion.
		/// </summary>
		private QuestionTag _conditionalQuestion;
		/// <summary>
		/// Position within this tag's own level, starting at 1.
		/// </summary>
		private int _number;

		public QuestionItem Question
		{
			get { return _question; }
		}

		public bool DisableNextButton { get; set; }

		/// <summary>
		/// The getter returns null when there is no question or no store, which happens for a
		/// conditional tag whose parent has no answer.
		/// </summary>
		public Answer Answer
		{
			get 
			{
				if (_question != null)
				{
					var answers = GetAnswers();
					if (answers != null)
						return answers.GetAnswer(_question.ItemId);
					return null;
				}

				return null;
			}

			set
			{
				// The answer is stored before the conditional check so that tags built there find
				// this answer's conditional store through GetAnswers.
				GetAnswers().SetAnswer(value);

				if (_question.QuestionType == QuestionTypes.YESNO)
					CheckIfConditionalQuestionsUsed(value);
			}
		}

		public List<Answer> MultiAnswers
		{
			get { return GetAnswers().GetMultiAnswers(_question.ItemId); }
		}

		/// <summary>
		/// Joins the numbers up the parent chain, e.g. the third conditional question under
		/// top-level question 2 is "2.3", and one nested under that is "2.3.1".
		/// </summary>
		public string QuestionNumber
		{
			get
			{
				if (_parentTag == null)
					return _number.ToString();
				return string.Format("{0}.{1}", _parentTag.QuestionNumber, _number);
			}
		}

		public byte[] Signature
		{
			get { return GetAnswers().Signature; }
			set { GetAnswers().Signature = value; }
		}

		/// <summary>
		/// Order matters: a YES/NO tag with a conditional chain goes into that chain first;
		/// otherwise a conditional tag with no next link climbs to the first ancestor that has one,
		/// so after the last question under question 2 comes question 3.
		/// </summary>
		public QuestionTag NextQuestion
		{
			get
			{
				if (_question != null 
					&& _question.QuestionType == QuestionTypes.YESNO
					&& _conditionalQuestion != null)
						return _conditionalQuestion;

				if (_nextQuestion == null && _parentTag != null)
				{
					// Find the parent question that has a next question
					for (QuestionTag questionParent = _parentTag; questionParent != null; questionParent = questionParent._parentTag)
					{
						if (questionParent._nextQuestion != null)
							return questionParent._nextQuestion;
					}
				}

				return _nextQuestion;
			}
			// Writes only the plain link; a conditional chain already set still takes priority in
			// the getter.
			internal set { _nextQuestion = value; }
		}

		public QuestionTag PreviousQuestion { get; set; }

		public string QuestionTitle { get; set; }

		public OnAdditionalValidationRequired AdditionalValidationRequired { get; set; }

		public QuestionList StandaloneQuestionList { get; set; }

		public bool HideDecimalPoint { get; set; }

		public double MaxNumericValue { get; set; }

		public string Unit { get; set; }

		public string ExtraCommandText { get; set; }

		public string ExtraCommandValue { get; set; }

		public bool HasExtraCommand { get { return (!string.IsNullOrEmpty(ExtraCommandText)); } }

		public int DecimalPlaces { get; set; }

		public Func<IList<IListItem>, List<IListItem>> SortDelegate{ get; set; }

		public bool HideAddButton { get; set; }

		/// <summary>
		/// Maximum number of characters allowed in this question. 
		/// </summary>
		public int? MaxTextLength { get; set; }

		/// <summary>
		/// Used for Review and Signature steps, which carry no question; two decimal places is the
		/// numeric default.
		/// </summary>
		public QuestionTag(TagTypes type, QuestionTag parentTag, int number)
		{
			_parentTag = parentTag;
			TagType = type; 
			_number = number;
			DecimalPlaces = 2;
		}

		public QuestionTag(QuestionItem question, QuestionTag parentTag = null, int number = 1)
		{
			_question = question;
			_parentTag = parentTag;
			TagType = TagTypes.Question; 
			_number = number;
			DecimalPlaces = 2;

			// Reads any stored answer so that a reopened questionnaire with a saved Y or N
			// rebuilds its conditional chain at once; this needs the answer store to be in place
			// before tags are built.
			if (_question.QuestionType == QuestionTypes.YESNO)
				CheckIfConditionalQuestionsUsed(Answer);
		}

		#region IEquatable Overrides

		/// <summary>
		/// Needed for List<T>.Contains
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public bool Equals(QuestionTag other)
		{
			// Equal only when both have no parent, or both have equal parents; a parentless tag
			// never equals a tag that has a parent.
			if (other == null)
				return false;

			if (_question.ItemId == other._question.ItemId)
			{
				if (_parentTag == null && other._parentTag == null)
					return true;
				else if (_parentTag != null)
					return _parentTag.Equals(other._parentTag);
			}

			return false;
		}

		#endregion

		/// <summary>
		/// Replaces all selections: position i in selectedItems matches the i-th list item in
		/// enumeration order, so ids 10, 20, 30 with [true, false, true] store "10" and "30". The
		/// array must be at least as long as the list.
		/// </summary>
		public void ListMultiSelectionAnswered(bool[] selectedItems)
		{
            AnsweredQuestions answers = GetAnswers();
			answers.ClearAnswer (_question.ItemId);

            IList list = ServiceContainer.Resolve<QuestionsViewModel>().ListModel.GetListNoDownload (_question.ListId);

            if (list != null) 
			{
                    int count = 0;
                    foreach (IListItem item in list) 
					{
						if (selectedItems[count]) 
							answers.AddMultiAnswer (new Answer(_question.ItemId, item.ItemId.ToString()));

                        count = count+1;
                    }
            }
		}

		/// <summary>
		/// Toggles one item; it adds only when missing and removes only when present, so repeated
		/// calls with the same state change nothing.
		/// </summary>
		public void ListMultiSelectionAnswered(string itemId, bool selected)
		{
            var answers = GetAnswers();
            var answer = MultiAnswers.Find(a => a.QuestionAnswer == itemId);
            
			if (selected && answer == null)
				answers.AddMultiAnswer(new Answer(_question.ItemId, itemId));
			else if (!selected && answer != null)
				answers.RemoveMultiAnswer(answer);
		}

		/// <summary>
		/// Maps an index to a list item id, e.g. index 1 over ids 10, 20, 30 stores "20"; -1, an
		/// index past the end or a missing list all clear the answer.
		/// </summary>
		public void ListSingleSelectionAnswered(int selectedItem)
		{
            var answers = GetAnswers();

			if (selectedItem == -1)
				answers.ClearAnswer(_question.ItemId);
			else
			{
				bool found = false;

				IList list = ServiceContainer.Resolve<QuestionsViewModel>().ListModel.GetListNoDownload(_question.ListId);
				int count = 0;
				if (list != null)
				{
					foreach (IListItem item in list)
					{
						if (count == selectedItem)
						{
							answers.SetAnswer(new Answer(_question.ItemId, item.ItemId.ToString()));
							found = true;
							break;
						}
						count = count + 1;
					}
				}

				if (!found)
					answers.ClearAnswer(_question.ItemId);
			}
		}

		/// <summary>
		/// Dropping _conditionalQuestion makes NextQuestion fall back to the plain next link.
		/// </summary>
		public void ClearAnswer()
		{
			GetAnswers().ClearAnswer(_question.ItemId);
			_conditionalQuestion = null;
		}

		public void AddMultiAnswer(Answer a)
		{
			GetAnswers().AddMultiAnswer(a);
		}

		public void RemoveMultiAnswer(Answer a)
		{
			GetAnswers().RemoveMultiAnswer(a);
		}

		/// <summary>
		/// Existing multi answers are read before the clear and added back after a, so a ends up
		/// first and the earlier order is kept behind it.
		/// </summary>
		public void InsertMultiAnswerAtStart(Answer a)
		{
			List<Answer> multAnswers = MultiAnswers;
			AnsweredQuestions answers = GetAnswers();
			answers.ClearAnswer(_question.ItemId);

			answers.AddMultiAnswer(a);

			foreach (Answer ans in multAnswers)
			{
				answers.AddMultiAnswer(ans);
			}
		}

		#region Helpers

		/// <summary>
		/// "Y" uses YesQuestionList and "N" uses NoQuestionList; a list with Id above 0 builds a
		/// sub-chain, otherwise the conditional chain and the answer's conditional store are
		/// dropped. Any other answer leaves the current chain as it is.
		/// </summary>
		private void CheckIfConditionalQuestionsUsed(Answer answer)
		{
			if (answer == null)
			{
				_conditionalQuestion = null;
			}
			else if (answer.QuestionAnswer.Equals("Y"))
			{
				if (_question.YesQuestionList != null && _question.YesQuestionList.Id > 0)
				{
					QuestionsViewModel pageViewModel = ServiceContainer.Resolve<QuestionsViewModel>();
					var condQuestions = pageViewModel.ListModel.GetListNoDownload(_question.YesQuestionList) as QuestionList;

					_conditionalQuestion = CreateConditionalQuestions(answer, condQuestions);

					// During review, new conditional questions must be walked first; DisableReview
					// records the plain next tag so NextButtonPressed resumes review on reaching
					// it.
					if (pageViewModel.InReview)
						pageViewModel.DisableReview(_nextQuestion);
				}
				else
				{
					_conditionalQuestion = null;
					answer.ConditionalAnsweredQuestions = null;
				}
            }
            else if(answer.QuestionAnswer.Equals("N"))
            {
                if (_question.NoQuestionList != null && _question.NoQuestionList.Id > 0)
                {
                    QuestionsViewModel pageViewModel = ServiceContainer.Resolve<QuestionsViewModel>();
                    var condQuestions = pageViewModel.ListModel.GetListNoDownload(_question.NoQuestionList) as QuestionList;

                    _conditionalQuestion = CreateConditionalQuestions(answer, condQuestions);

                    if (pageViewModel.InReview)
                        pageViewModel.DisableReview(_nextQuestion);
                }
                else
                {
                    _conditionalQuestion = null;
                    answer.ConditionalAnsweredQuestions = null;
                }
            }
		}

		/// <summary>
		/// Builds the sub-chain and returns its first tag, or null when the list has no items. The
		/// first tag's previous is this tag, and the last tag, or a trailing signature step, links
		/// back to the old next tag so the main chain carries on after it.
		/// </summary>
		private QuestionTag CreateConditionalQuestions(Answer answer, QuestionList condQuestions)
		{
			QuestionTag oldNextQuestion = _nextQuestion;
			// The conditional store is kept when it belongs to the same list, so answering Y again
			// keeps earlier sub-answers; switching from Y to N starts a new store.
			if (answer.ConditionalAnsweredQuestions == null || !answer.ConditionalAnsweredQuestions.QuestionListId.Equals(condQuestions.Id))
			{
				answer.ConditionalAnsweredQuestions = new AnsweredQuestions();
				answer.ConditionalAnsweredQuestions.QuestionListId = condQuestions.Id;
			}

			QuestionTag firstQuestion = null;
			QuestionTag previousQuestion = null;

			int count = 1;
			foreach (QuestionItem conditionalQuestion in condQuestions.ListItems)
			{
				// Each new tag's constructor reads its saved answer through this tag's answer, so
				// nested conditional chains are rebuilt too.
				QuestionTag newTag = new QuestionTag(conditionalQuestion, this, count++);
				newTag.PreviousQuestion = previousQuestion;
				if (firstQuestion == null)
				{
					firstQuestion = newTag;
					firstQuestion.PreviousQuestion = this;
				}

				if (previousQuestion != null)
					previousQuestion.NextQuestion = newTag;

				previousQuestion = newTag;
			}

			if (condQuestions.SignatureRequired)
			{
				QuestionTag q = new QuestionTag(TagTypes.Signature, this, count);
				q.PreviousQuestion = previousQuestion;
				q.NextQuestion = oldNextQuestion;

				if (previousQuestion != null)
					previousQuestion.NextQuestion = q;
			}
			else if (previousQuestion != null)
				previousQuestion.NextQuestion = oldNextQuestion;

			return firstQuestion;
		}

		/// <summary>
		/// Top-level tags use the view model's current store; a conditional tag uses the
		/// conditional store inside its parent's answer, and null when the parent has no answer.
		/// </summary>
		private AnsweredQuestions GetAnswers()
		{
			if (_parentTag != null)
			{
				AnsweredQuestions answers = _parentTag.GetAnswers();
				if (answers != null)
				{
					Answer ans = answers.GetAnswer(_parentTag._question.ItemId);
					if (ans != null)
						return ans.ConditionalAnsweredQuestions;
				}
				return null;
			}

			return ServiceContainer.Resolve<QuestionsViewModel>().Answers;
		}

		#endregion
	}


	/// <summary>
	/// Has two modes: wizard mode walks the tag chain with Next and Back, while single-question
	/// mode shows one tag and reports through delegates. The view reacts to notifications such as
	/// "QuestionChanged".
	/// </summary>
	public class QuestionsViewModel : ViewModelBase
	{
         public enum ButtonPressed
         {
             None,
             Cancel,
             Next,
             Back,
             Save,
             Summary
         }
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(QuestionsViewModel));
		private QuestionList _questions;
		private AnsweredQuestions _answers;
		private IListModel _listModel;
		private readonly LogisticsViewModel _logisticsViewModel;
		private QuestionTag _firstQuestion;
		/// <summary>
		/// The tag that was current when ReviewQuestion(tag) was called; SummaryButtonPressed
		/// returns to it.
		/// </summary>
		private QuestionTag _reviewQuestion;
		/// <summary>
		/// Where review mode resumes after conditional questions were added during review.
		/// </summary>
		private QuestionTag _backInReviewQuestion;

		private OnSingleQuestionAnswered _singleQuestionAnswered;
		private OnSingleQuestionButtonPressed _singleQuestionBack;
		private OnSingleQuestionButtonPressed _singleQuestionCancel;
		/// <summary>
		/// Separate store for AnswerSingleQuestion; while set, Answers returns it instead of
		/// _answers.
		/// </summary>
		private AnsweredQuestions _singleQuestionAnswers;

		private bool _showCancelButton;

		public IListModel ListModel
		{
			get { return _listModel; }
		}

		public QuestionTag FirstQuestion
		{
			get { return _firstQuestion; }
		}

		public QuestionTag CurrentQuestionAnswered { get; set; }

		public string SaveButtonName { get; set; }

		public string ActionTitleBarName { get; set; }

		public bool ShowCancelButton
		{
			get
			{
				if (UseWizard)
					return _showCancelButton;

				return true;
			}
		}

		/// <summary>
		/// In wizard mode it depends on whether the current tag has a previous step; otherwise a
		/// back delegate must be set.
		/// </summary>
		public bool ShowBackButton
		{
			get
			{
				if (UseWizard && CurrentQuestionAnswered != null)
				{
					if (CurrentQuestionAnswered.PreviousQuestion != null)
						return true;

					return false;
				}

				if (_singleQuestionBack != null)
					return true;

				return false;
			}
		}

		public bool InReview { get; set; }
		public bool SignatureSavesAnswers { get; set; }

		public bool UseWizard { get; private set; }

		public QuestionList Questions
		{
			get { return _questions; }
		}

		/// <summary>
		/// Top-level tags read and write through this, so during a single question they use the
		/// separate store.
		/// </summary>
		public AnsweredQuestions Answers
		{
			get
			{
				if (_singleQuestionAnswers != null)
					return _singleQuestionAnswers;
				
				return _answers;
			}
		}

		public int LastScrollerYPosition { get; set; }

		public bool CheckAnswers { get; set; }

		public bool ReadOnly { get; set; }

		public string QuestionTitle { get; set; }

		public string AdditionalQuestion { get; set; }

		public ButtonPressed LastButtonPressed { get; private set; }

		public bool ShowHHMM { get; set; }

		public int CurrentPhotoBeingTaken { get; set; }

		string _searchString;
		/// <summary>
		/// Only a non-null value raises "SearchStringChanged"; navigation sets null to clear the
		/// search without a notification.
		/// </summary>
		public string SearchString
		{
			get { return _searchString; }
			set {
				_searchString = value;
				if (_searchString != null)
					OnPropertyChanged ("SearchStringChanged");
			}
		}

        /// <summary>
        /// Set by AnswerSingleQuestion and cleared before delegates run, so Cancel and Next can
        /// tell whether a delegate started another single question and must not reset its state.
        /// </summary>
        bool _singleQuestionUpdated = false;
       
		/// <summary>
		/// The list model stays null until logistics exists; the handler keeps it in step
		/// afterwards.
		/// </summary>
		public QuestionsViewModel()
		{
			_logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
			_logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

			if (_logisticsViewModel.Logistics != null)
			{
                _log.Debug ("set list model");
				_listModel =_logisticsViewModel.Logistics.ListModel;
			}
		}

		/// <summary>
		/// Resets all state and links one tag per question. _answers is set before the tags are
		/// built because each tag's constructor reads its answer. With three questions, review and
		/// signature, the numbers are 1 to 3, then 4 for review and 5 for signature.
		/// </summary>
		public void InitialiseNewQuestions(QuestionList questions, AnsweredQuestions answers, bool showCancelButton = true, bool useWizard = false, bool useReview = true)
		{
			ShowHHMM = false;

			_questions = questions;
			_answers = answers;
			_singleQuestionAnswers = null;
			SaveButtonName = "Continue";
			ActionTitleBarName = null;
			_showCancelButton = showCancelButton;
			InReview = false;
			SignatureSavesAnswers = false;
			_reviewQuestion = null;
			_backInReviewQuestion = null;
			UseWizard = useWizard;
			CheckAnswers = false;
			ReadOnly = false;
			QuestionTitle = null;
			AdditionalQuestion = null;
            _singleQuestionBack = null; 
            _singleQuestionCancel = null;
            _firstQuestion = null;

			// Add question tags
			QuestionTag firstTag = null;
			QuestionTag prevTag = null;
			int count = 1;
			foreach (QuestionItem question in questions.ListItems)
			{
				QuestionTag questionTag = new QuestionTag(question, null, count++);
				questionTag.PreviousQuestion = prevTag;

				if (_firstQuestion == null)
					_firstQuestion = questionTag;

				if (prevTag != null)
					prevTag.NextQuestion = questionTag;
				prevTag = questionTag;
			}

			// The review step exists only in wizard mode with useReview.
			if (useWizard && useReview)
			{
				QuestionTag reviewTag = new QuestionTag(QuestionTag.TagTypes.Review, null, count++);
				reviewTag.PreviousQuestion = prevTag;
				if (prevTag != null)
					prevTag.NextQuestion = reviewTag;
				prevTag = reviewTag;
			}

			if (questions.SignatureRequired)
			{
				QuestionTag signTag = new QuestionTag(QuestionTag.TagTypes.Signature, null, count);
				signTag.PreviousQuestion = prevTag;
				if (prevTag != null)
					prevTag.NextQuestion = signTag;

				// In the wizard the signature step follows, so the save button reads "Next".
				if (useWizard)
					SaveButtonName = "Next";
			}

			if (UseWizard)
				CurrentQuestionAnswered = _firstQuestion;
			else
				CurrentQuestionAnswered = null;
               

            LastButtonPressed = ButtonPressed.None;
			OnPropertyChanged("QuestionsChanged");
		}

		/// <summary>
		/// Switches to single-question mode with a fresh answer store; it raises no notification.
		/// </summary>
		public void AnswerSingleQuestion(QuestionTag question, OnSingleQuestionAnswered questionAnsweredDelegate, OnSingleQuestionButtonPressed backButtonDelegate = null, OnSingleQuestionButtonPressed cancelButtonDelegate = null)
		{
			ShowHHMM = false;
			InReview = false;
			UseWizard = false;
            _singleQuestionUpdated = true;
			CurrentQuestionAnswered = question;
			_singleQuestionAnswered = questionAnsweredDelegate;
			_singleQuestionAnswers = new AnsweredQuestions();
			ReadOnly = false;
            LastButtonPressed = ButtonPressed.None;
			_singleQuestionBack = backButtonDelegate;
			_singleQuestionCancel = cancelButtonDelegate;
		}

		/// <summary>
		/// In single-question mode it clears the answer, calls the cancel delegate and reports
		/// finished; in wizard mode it asks for the whole set to be cancelled.
		/// </summary>
		public void CancelQuestionButtonPressed()
		{
            LastButtonPressed = ButtonPressed.Cancel;
            if (!UseWizard)
            {
                // Cancel button cancels the question
                _singleQuestionUpdated = false;

                if (CurrentQuestionAnswered != null)
                    CurrentQuestionAnswered.ClearAnswer();

                // invoke the delegate
                if (_singleQuestionCancel != null)
                    _singleQuestionCancel();

                OnPropertyChanged("NonWizardQuestionFinished");

				// Reset only when the delegate did not start another single question.
				if (!_singleQuestionUpdated) 
				{
					_singleQuestionAnswered = null;
					_singleQuestionAnswers = null;
					CurrentQuestionAnswered = null;
					return;
				}

            }
            else
                OnPropertyChanged("CancelQuestionsPressed");
		}

		public void CancelQuestionsButtonPressed()
		{
			LastButtonPressed = ButtonPressed.Cancel;
			OnPropertyChanged("CancelQuestionsPressed");
		}

		/// <summary>
		/// Leaves wizard mode and clears the current tag before notifying; errors from handlers are
		/// logged, not thrown.
		/// </summary>
		public void SaveButtonPressed()
		{
            try {
                LastButtonPressed = ButtonPressed.Save;
                CurrentQuestionAnswered = null;
                UseWizard = false;
                CheckAnswers = false;
                OnPropertyChanged("SavePressed");
            } catch (Exception ex) {
                _log.Error (ex);
            }
		}

		/// <summary>
		/// Checks the main store only, not a single-question store, and returns the first message,
		/// or null when complete.
		/// </summary>
		public string CheckAllQuestionsAnswered()
		{
			return CheckQuestionsAnswered (_questions, _answers);
		}

		public void BackButtonPressed()
		{
            try {
                LastButtonPressed = ButtonPressed.Back;

                if (CurrentQuestionAnswered != null) {
                    // Leaving the review step ends review mode, and landing on it starts review
                    // mode again.
                    if (CurrentQuestionAnswered.TagType == QuestionTag.TagTypes.Review)
                        InReview = false;

                    CurrentQuestionAnswered = CurrentQuestionAnswered.PreviousQuestion;
                    if (CurrentQuestionAnswered != null && CurrentQuestionAnswered.TagType == QuestionTag.TagTypes.Review)
                        InReview = true;
                }

                SearchString = null;
                OnPropertyChanged("QuestionChanged");

                // invoke the delegate
                if (_singleQuestionBack != null) {
                    _singleQuestionBack ();
                    OnPropertyChanged ("NonWizardQuestionFinished");
                }
            } catch (Exception ex) {
                _log.Error (ex);
            }
		}

		/// <summary>
		/// In wizard mode CurrentQuestionAnswered must be set. NextQuestion follows conditional
		/// chains, and a signature step at the very end switches to saving.
		/// </summary>
		public void NextButtonPressed()
		{
            try {
                LastButtonPressed = ButtonPressed.Next;

                if (UseWizard) {
                    CurrentQuestionAnswered = CurrentQuestionAnswered.NextQuestion;

                    if (_backInReviewQuestion != null && CurrentQuestionAnswered == _backInReviewQuestion) {
                        InReview = true;
                        _backInReviewQuestion = null;
                    } else if (CurrentQuestionAnswered != null && CurrentQuestionAnswered.TagType == QuestionTag.TagTypes.Review)
                        InReview = true;
                    else if (CurrentQuestionAnswered != null && CurrentQuestionAnswered.TagType == QuestionTag.TagTypes.Signature && CurrentQuestionAnswered.NextQuestion == null) {
                        InReview = false;
                        SignatureSavesAnswers = true;
                    }
                } else {
                    // Non-Wizard questions finish straight away
                    _singleQuestionUpdated = false;
                    // Non-wizard: finished is raised before the delegate gets the answer, and the
                    // state is reset afterwards unless the delegate started another single
                    // question.
                    OnPropertyChanged ("NonWizardQuestionFinished");

                    if (_singleQuestionAnswered != null)
                        _singleQuestionAnswered (CurrentQuestionAnswered.Answer);

					if (!_singleQuestionUpdated) 
					{
                        _singleQuestionAnswered = null;
						_singleQuestionAnswers = null;
						CurrentQuestionAnswered = null;
                    }

                }

                SearchString = null;
                OnPropertyChanged ("QuestionChanged");
            } catch (Exception ex) {
                _log.Error (ex);
            }
		}

		/// <summary>
		/// Goes back to the tag saved by ReviewQuestion(tag), otherwise asks the view to show its
		/// review.
		/// </summary>
		public void SummaryButtonPressed()
		{
			LastButtonPressed = ButtonPressed.Summary;
			
			if (_reviewQuestion != null)
			{
				CurrentQuestionAnswered = _reviewQuestion;
				SearchString = null;
				OnPropertyChanged("QuestionChanged");
			}
			else
				OnPropertyChanged("GoToReview");
		}

		public void ExtraCommandButtonPressed()
		{
			// Goes through the Answer setter, so a YES/NO question also builds its conditional
			// chain before moving on.
			CurrentQuestionAnswered.Answer = new Answer(CurrentQuestionAnswered.Question.ItemId, CurrentQuestionAnswered.ExtraCommandValue);
			NextButtonPressed();
		}

		public void AddButtonPressed()
		{
			OnPropertyChanged("AddButtonPressed");
		}

		/// <summary>
		/// Returns a message or null. Mandatory image questions need photo bytes and the others
		/// need non-empty text; any extra validation runs for mandatory and optional questions.
		/// </summary>
		public string IsCurrentQuestionAnswered()
		{
			Answer a = CurrentQuestionAnswered.Answer;
			if (CurrentQuestionAnswered.Question.IsMandatory)
			{
				if (CurrentQuestionAnswered.Question.QuestionType == QuestionTypes.IMAGECAPTURE)
				{
					if (a == null || a.Photo == null || a.Photo.Length == 0)
						return string.Format("You have not taken a photo for question '{0}'", CurrentQuestionAnswered.Question.Name);
				}

				if (CurrentQuestionAnswered.Question.QuestionType != QuestionTypes.IMAGECAPTURE)
				{
					if (a == null || a.QuestionAnswer == null || a.QuestionAnswer.Length == 0)
						return string.Format("You have not answered question '{0}'", CurrentQuestionAnswered.Question.Name);
				}
			}

			if (CurrentQuestionAnswered.AdditionalValidationRequired != null)
				return CurrentQuestionAnswered.AdditionalValidationRequired(a);

			return null;
		}

		public bool IsCurrentQuestionCorrect()
		{
			var q = CurrentQuestionAnswered.Question;
			bool answerOK = true;
			if (q.IsAnswerChecked)
			{
				// For a checked checklist every item must be ticked: the answer count must equal
				// the list's item count, so 3 ticks out of 4 items is wrong.
				if (q.QuestionType == QuestionTypes.LIST && q.MultiSelect && q.IsCheckList)
				{
					var answers = CurrentQuestionAnswered.MultiAnswers;
					if (_listModel.GetList(q.ListId, null).ListItems.Count != answers.Count)
						answerOK = false;
				}
				else
					answerOK = q.CheckAnswerCorrect(CurrentQuestionAnswered.Answer == null ? null : CurrentQuestionAnswered.Answer.QuestionAnswer);
			}

			if (!answerOK)
				OnPropertyChanged("QuestionIncorrect");

			return answerOK;
		}

		public void ReviewQuestion(QuestionTag question)
		{
			_reviewQuestion = CurrentQuestionAnswered;
			CurrentQuestionAnswered = question;
			SearchString = null;
			OnPropertyChanged("QuestionChanged");
		}

		/// <summary>
		/// The notification name is kept as the view expects it.
		/// </summary>
		public void DisableReview(QuestionTag question)
		{
			_backInReviewQuestion = question;
			InReview = false;
			OnPropertyChanged("InReviewDisbaled");
		}

		/// <summary>
		/// Follows NextQuestion, so it includes spliced conditional chains; _firstQuestion must be
		/// set.
		/// </summary>
		public void GotoLastQuestion()
		{
			QuestionTag q = _firstQuestion;
			while (q.NextQuestion != null)
				q = q.NextQuestion;

			CurrentQuestionAnswered = q;
			SearchString = null;
			OnPropertyChanged("QuestionChanged");
		}

		/// <summary>
		/// Searches along NextQuestion for a dotted number such as "2.1"; review mode is set even
		/// when no tag matches, and the current tag then stays the same.
		/// </summary>
		public void ReviewQuestion(string number)
		{
			InReview = true;
			_reviewQuestion = null;

			QuestionTag q = _firstQuestion;
			while (q != null && !q.QuestionNumber.Equals(number))
				q = q.NextQuestion;

			if (q != null)
			{
				CurrentQuestionAnswered = q;
				OnPropertyChanged("QuestionChanged");
			}


		}
        /// <summary>
        /// Called when logistics is null and when it is not
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="args">Arguments.</param>
		void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
            _log.DebugFormat ("prop changed event {0}", args.PropertyName);
            // The list model follows the logistics state, becoming null when logistics is cleared.
            if (args.PropertyName.Equals("CurrentLogisticsState"))
			{
				if (_logisticsViewModel.Logistics != null)
				{
                    _log.Debug ("set list model");
					_listModel = _logisticsViewModel.Logistics.ListModel;
				}
				else
				{
                    _log.Debug ("set list model to null");
					_listModel = null;
				}
			}
		}

		#region Helpers

		/// <summary>
		/// Walks the questions recursively and returns the first message. A "Y" answer checks the
		/// Yes list and any other answer checks the No list, against that answer's conditional
		/// store; this needs _listModel when conditional answers exist.
		/// </summary>
		string CheckQuestionsAnswered(QuestionList questions, AnsweredQuestions answers)
		{
			if (questions != null)
			{
				foreach (QuestionItem question in questions)
				{
					var answer = answers.GetAnswer(question.ItemId);

					if (question.IsMandatory)
					{
						if (question.QuestionType == QuestionTypes.IMAGECAPTURE)
						{
							if (answer == null || answer.Photo == null || answer.Photo.Length == 0)
								return string.Format("You have not taken a photo for question '{0}'", question.Name);
						}

						if (question.QuestionType != QuestionTypes.IMAGECAPTURE)
						{
							if (answer == null || answer.QuestionAnswer == null || answer.QuestionAnswer.Length == 0)
								return string.Format("You have not answered question '{0}'", question.Name);
						}
					}

					if (answer != null && answer.ConditionalAnsweredQuestions != null)
					{
						ListId id = question.NoQuestionList;
						if (answer.QuestionAnswer.Equals("Y"))
							id = question.YesQuestionList;

						var condQuestions = _listModel.GetListNoDownload(id) as QuestionList;
						if (condQuestions != null)
						{
							string msg = CheckQuestionsAnswered(condQuestions, answer.ConditionalAnsweredQuestions);
							if (msg != null)
								return msg;
						}

					}
				}

				// Checked after all questions, so question messages come before the signature
				// message.
				if (questions.SignatureRequired)
				{
					if (answers.Signature == null || answers.Signature.Length == 0)
						return "You have not added your signature";
				}
			}

			return null;
		}

		#endregion
	}
}
