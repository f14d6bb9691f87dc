/*
 * Hosts one step of a question sequence driven by the shared QuestionsViewModel. It shows the
 * current question's title and text, places a child fragment matching the question type in the
 * questionAnchor slot, and fills the shared ButtonsViewModel with navigation buttons. Button
 * clicks are forwarded to the view model, with Next and Summary gated by ValidateQuestion and the
 * ViewSwitcher animating between pages. The search box in the title bar is shown only for list
 * questions. While resumed, the fragment listens to the view model so it can drop the Summary
 * button or pop the back stack.
 */
using System;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using Android.Provider;
using Android.Graphics.Pdf;
using System.ComponentModel;
using Android.Text;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.NDW
{
	public class NDWQuestionFragment : Fragment
	{
		protected BaseActivity _activity;
		private readonly QuestionsViewModel _viewModel = ServiceContainer.Resolve<QuestionsViewModel>();
		private readonly TripViewModel _tripViewModel = ServiceContainer.Resolve<TripViewModel>();
		private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();

		private ViewSwitcher _viewSwitcher = null;
		private TextView _title = null;
		private TextView _questionText = null;
		private ButtonsViewModel.Button _nextButton;
		private ButtonsViewModel.Button _backButton;
		private ButtonsViewModel.Button _cancelButton;
		private ButtonsViewModel.Button _summaryButton;
		private ButtonsViewModel.Button _extraCommandButton;
		private ButtonsViewModel.Button _addButton;

		private TextView _etSearch;
		private TextView _tvClearSearch;

		public override void OnAttach(Activity activity)
		{
			base.OnAttach(activity);
			// Kept as a BaseActivity because the typeface, message and orientation helpers used
			// below live there. A host of any other type leaves this field null.
			_activity = activity as BaseActivity;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return inflater.Inflate(Resource.Layout.QuestionFragmentLayout, container, false);
		}

		public override void OnViewCreated(View view, Bundle savedInstanceState)
		{
			// Title and question text are looked up in the activity's layout rather than this
			// fragment's view, unlike the switcher and search controls below.
			_title = Activity.FindViewById<TextView>(Resource.Id.tvTitle);
			_questionText = Activity.FindViewById<TextView>(Resource.Id.tvquestion);
			_viewSwitcher = View.FindViewById<ViewSwitcher>(Resource.Id.viewSwitcher);
			_etSearch = View.FindViewById<TextView>(Resource.Id.etSearch);
			_tvClearSearch = View.FindViewById<TextView>(Resource.Id.tvClearSearch);

			_backButton = new ButtonsViewModel.Button("Back", Resource.Drawable.prev, Back_Click, null);
			_nextButton = new ButtonsViewModel.Button("Next", Resource.Drawable.nextarrow, Next_Click, null);
			_cancelButton = new ButtonsViewModel.Button("Cancel", Resource.Drawable.cancel, (o, ea) => _viewModel.CancelQuestionButtonPressed(), null);
			_summaryButton = new ButtonsViewModel.Button("Summary", Resource.Drawable.document, Summary_Click, null);
			_addButton = new ButtonsViewModel.Button("Add", Resource.Drawable.add, Add_Click, null);

			// The extra command button exists only if the question that is current at view
			// creation has an extra command.
			if (_viewModel.CurrentQuestionAnswered != null && _viewModel.CurrentQuestionAnswered.HasExtraCommand)
				_extraCommandButton = new ButtonsViewModel.Button(_viewModel.CurrentQuestionAnswered.ExtraCommandText, Resource.Drawable.document, ExtraCommand_Click, null);

			// the question control doesn't inflate till this call!
			if (CreateQuestionControl())
			{
				_etSearch.Visibility = ViewStates.Visible;
				_tvClearSearch.Visibility = ViewStates.Visible;
				_etSearch.TextChanged += Search_TextChanged;
				_tvClearSearch.Click += ClearSearch_Click;
				// Weights of 40, 50 and 7 share the bar width between the title, the search box
				// and the clear control. With no search, the title takes weight 100 alone.
				_title.LayoutParameters = new LinearLayout.LayoutParams(0, ActionBar.LayoutParams.MatchParent, 40);
				_etSearch.LayoutParameters = new LinearLayout.LayoutParams(0, ActionBar.LayoutParams.MatchParent, 50);
				_tvClearSearch.LayoutParameters = new LinearLayout.LayoutParams(0, ActionBar.LayoutParams.MatchParent, 7);
			}
			else
			{
				_etSearch.Visibility = ViewStates.Gone;
				_tvClearSearch.Visibility = ViewStates.Gone;
				_title.LayoutParameters = new LinearLayout.LayoutParams(0, ActionBar.LayoutParams.MatchParent, 100);
			}

			// The typeface calls are posted through RunOnUiThread, and the search controls get the
			// general typeface only when they were made visible above.
			_activity.RunOnUiThread(() =>
			{
				_activity.SetTitleTypeface(_title);
				_activity.SetTitleTypeface(_questionText);
				if (_etSearch.Visibility == ViewStates.Visible)
				{
					_activity.SetGeneralTypeface(_etSearch);
					_activity.SetGeneralTypeface(_tvClearSearch);
				}
			});
		}

		public override void OnResume()
		{
			base.OnResume();

			if (_title != null)
			{
				var questionTag = _viewModel.CurrentQuestionAnswered;

				if (questionTag != null && questionTag.Question != null)
				{
					// The question's own QuestionTitle comes first. Otherwise the title is
					// 'Question N' when ActionTitleBarName is empty, or else prefixed with that
					// name; for example, Delivery with QuestionNumber 3 gives 'Delivery - Question
					// 3'. This replaces the text set in CreateQuestionControl.
					if (!string.IsNullOrEmpty(questionTag.QuestionTitle))
					{
						_title.Text = questionTag.QuestionTitle;
					}
					else if (string.IsNullOrEmpty(_viewModel.ActionTitleBarName))
					{
						_title.Text = string.Format("Question {0}", questionTag.QuestionNumber);
					}
					else
					{
						_title.Text = string.Format("{0} - Question {1}", _viewModel.ActionTitleBarName, questionTag.QuestionNumber);
					}

					_questionText.Text = questionTag.Question.Name;
				}
			}

			// Buttons are rebuilt on every resume so they match the current question and
			// orientation.
			LoadButtons();

			_viewModel.PropertyChanged += QuestionViewModelPropertyChanged;
		}

		public override void OnPause()
		{
			base.OnPause();

			_viewModel.PropertyChanged -= QuestionViewModelPropertyChanged;
		}

		private void Back_Click(object sender, EventArgs e)
		{
			// Animations are set before ShowPrevious so the page slides right, the opposite
			// direction to Next.
			_viewSwitcher.SetInAnimation(_activity, Resource.Animation.slide_in_left);
			_viewSwitcher.SetOutAnimation(_activity, Resource.Animation.slide_out_right);
			_viewSwitcher.ShowPrevious();
			_viewModel.BackButtonPressed();
		}

		private void Next_Click(object sender, EventArgs e)
		{
			if (ValidateQuestion())
			{
				// Only wizard mode animates the switcher, but NextButtonPressed is called in
				// either mode once validation passes.
				if (_viewModel.UseWizard)
				{
					_viewSwitcher.SetInAnimation(_activity, Resource.Animation.slide_in_right);
					_viewSwitcher.SetOutAnimation(_activity, Resource.Animation.slide_out_left);
					_viewSwitcher.ShowNext();
				}

				_viewModel.NextButtonPressed();
			}
		}

		private void Summary_Click(object sender, EventArgs e)
		{
			if (ValidateQuestion())
				_viewModel.SummaryButtonPressed();
		}

		private void ExtraCommand_Click(object sender, EventArgs e)
		{
			_viewModel.ExtraCommandButtonPressed();
		}

		private void Add_Click(object sender, EventArgs e)
		{
			_viewModel.AddButtonPressed();
		}

		private bool ValidateQuestion()
		{
			// A non-empty message means the answer is incomplete, so it is shown and the step
			// fails without consulting IsCurrentQuestionCorrect.
			var message = _viewModel.IsCurrentQuestionAnswered();

			if (!string.IsNullOrEmpty(message))
			{
				_activity.Message("VALIDATION", message, null);
			}
			else if (_viewModel.IsCurrentQuestionCorrect())
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Derives the appropriate question fragment (and instantiates it) based on the question type, adds it to the fragment manager and goes.
		/// </summary>
		private bool CreateQuestionControl()
		{
			var currentQuestion = _viewModel.CurrentQuestionAnswered;

			// Returning false here also keeps the search box hidden.
			if (_title == null || currentQuestion == null || currentQuestion.Question == null)
				return false;

			_title.Text = string.Format("{0} - Question {1}", _viewModel.ActionTitleBarName, currentQuestion.QuestionNumber);
			_questionText.Text = currentQuestion.Question.Name;

			Fragment questionControl = null;
			bool isTimePointerVisible = false;
			// Question types outside these cases leave questionControl null, so the anchor keeps
			// whatever it held.
			switch (currentQuestion.Question.QuestionType)
			{
				case QuestionTypes.Barcode:
					questionControl = new QuestionBarCodeFragment();
					break;
				case QuestionTypes.List:
					questionControl = new QuestionListFragment();
					// Only list questions turn on the search box, through the return value.
					isTimePointerVisible = true;
					break;
				case QuestionTypes.Numeric:
					questionControl = new QuestionNumericFragment();
					break;
				case QuestionTypes.Photo:
					questionControl = new QuestionPhotoFragment();
					break;
				case QuestionTypes.Quantity:
					questionControl = new QuestionQuantityFragment();
					break;
				case QuestionTypes.Text:
					questionControl = new QuestionTextFragment();
					break;
				case QuestionTypes.Time:
					questionControl = new QuestionTimeFragment();
					break;
				case QuestionTypes.TimeLength:
					questionControl = new NDWQuestionTimeLengthFragment();
					break;
				case QuestionTypes.YesNo:
					questionControl = new QuestionYesNoFragment();
					break;
			}

			if (questionControl != null)
				ChildFragmentManager.BeginTransaction().Replace(Resource.Id.questionAnchor, questionControl).Commit();

			return isTimePointerVisible;
		}

		private void LoadButtons()
		{
			// Read before RefreshUI so the closure uses a single value. A missing current question
			// counts as Next being enabled.
			var disableNextButton = _viewModel?.CurrentQuestionAnswered?.DisableNextButton ?? false;

			_buttonsViewModel.RefreshUI(() =>
			{
				_buttonsViewModel.ClearButtons();

				// Landscape and portrait add the same buttons in roughly reverse order. For
				// example, landscape puts Summary then Next first, while portrait puts Next then
				// Summary last.
				if (_activity.IsLandscape)
				{
					if (_viewModel.InReview)
						_buttonsViewModel.AddButton(_summaryButton, -1);

					if (!disableNextButton)
						_buttonsViewModel.AddButton(_nextButton, -1);

					// In landscape, Back also appears when a trip is in progress and the trip view
					// model asks for it, whereas portrait checks only the question view model.
					if (_viewModel.ShowBackButton || (_tripViewModel.CurrentTripState != TripViewModel.TripState.None
						&& _tripViewModel.ShowBackButton))
					{
						_buttonsViewModel.AddButton(_backButton, -1);
					}

					if (_viewModel.CurrentQuestionAnswered != null && !_viewModel.CurrentQuestionAnswered.HideAddButton)
					{
						// Add is offered only for barcode and photo questions whose HideAddButton
						// is false.
						if (_viewModel.CurrentQuestionAnswered.Question.QuestionType == QuestionTypes.Barcode
						|| _viewModel.CurrentQuestionAnswered.Question.QuestionType == QuestionTypes.Photo)
						{
							_buttonsViewModel.AddButton(_addButton, -1);
						}
					}

					if (_viewModel.CurrentQuestionAnswered != null && _viewModel.CurrentQuestionAnswered.HasExtraCommand)
						_buttonsViewModel.AddButton(_extraCommandButton, -1);

					if (_viewModel.ShowCancelButton)
					{
						_buttonsViewModel.AddButton(_cancelButton, -1);
					}
				}
				else
				{
					if (_viewModel.ShowBackButton)
					{
						_buttonsViewModel.AddButton(_backButton, -1);
					}

					if (_viewModel.ShowCancelButton)
					{
						_buttonsViewModel.AddButton(_cancelButton, -1);
					}

					if (_viewModel.CurrentQuestionAnswered != null && !_viewModel.CurrentQuestionAnswered.HideAddButton)
					{
						if (_viewModel.CurrentQuestionAnswered.Question.QuestionType == QuestionTypes.Barcode
						|| _viewModel.CurrentQuestionAnswered.Question.QuestionType == QuestionTypes.Photo)
						{
							_buttonsViewModel.AddButton(_addButton, -1);
						}
					}

					if (_viewModel.CurrentQuestionAnswered != null && _viewModel.CurrentQuestionAnswered.HasExtraCommand)
						_buttonsViewModel.AddButton(_extraCommandButton, -1);

					if (!disableNextButton)
						_buttonsViewModel.AddButton(_nextButton, -1);

					if (_viewModel.InReview)
						_buttonsViewModel.AddButton(_summaryButton, -1);

				}
			});
		}

		private void QuestionViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Removal is posted to the UI thread so the button bar changes there, whichever thread
			// raised the event.
			if (e.PropertyName.Equals("InReviewDisbaled"))
			{
				_activity.RunOnUiThread(() =>
				{
					_buttonsViewModel.RemoveButton(_summaryButton);
				});
			}
			else if (e.PropertyName.Equals("NonWizardQuestionFinished"))
			{
				// A non-wizard question has finished, so the back stack is popped to leave the
				// question screen.
				FragmentManager.PopBackStack();
			}
		}

		private void ClearSearch_Click(object sender, EventArgs e)
		{
			// Setting the text fires Search_TextChanged, which hides the clear control and resets
			// SearchString to empty.
			_etSearch.Text = string.Empty;
		}

		private void Search_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
		{
			if (_etSearch.Text == string.Empty)
				_tvClearSearch.Visibility = ViewStates.Invisible;
			else
				_tvClearSearch.Visibility = ViewStates.Visible;

			// Every change pushes the full text into the view model's SearchString.
			_viewModel.SearchString = _etSearch.Text;
		}
	}
}
