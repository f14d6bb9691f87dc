/*
 * Hosts one question of a sequence driven by QuestionsViewModel. It sets the title and question
 * text, chooses a child fragment from the question's type, places that fragment in the
 * questionAnchor container and fills the shared button bar. Button clicks are passed on to the
 * view model, with Next and Summary gated by validation, and Back and Next also slide the
 * ViewSwitcher. Drop-down questions also get a search box whose text is pushed into the view
 * model's SearchString. While resumed, the fragment listens for view model property changes that
 * remove the Summary button or pop the fragment off the back stack.
 */
using System;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class QuestionFragment : Fragment
    {
        protected BaseActivity _activity;
        private readonly QuestionsViewModel _viewModel = ServiceContainer.Resolve<QuestionsViewModel>();
        private readonly TripViewModel _tripViewModel = ServiceContainer.Resolve<TripViewModel>();
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private ViewSwitcher _viewSwitcher;
        private TextView _title;
        private TextView _questionText;
        private ButtonsViewModel.Button _nextButton;
        private ButtonsViewModel.Button _backButton;
        private ButtonsViewModel.Button _cancelButton;
        private ButtonsViewModel.Button _summaryButton;
        /// <summary>
        /// Stays null unless the question has an extra command when the view is created.
        /// </summary>
        private ButtonsViewModel.Button _extraCommandButton;
        private ButtonsViewModel.Button _addButton;
        private TextView _etSearch;
        private TextView _tvClearSearch;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.QuestionFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // The title and question text are looked up in the activity's layout rather than this
            // fragment's view, so they are the activity's header views.
            _title = Activity.FindViewById<TextView>(Resource.Id.tvTitle);
            _questionText = Activity.FindViewById<TextView>(Resource.Id.tvquestion);
            _viewSwitcher = View.FindViewById<ViewSwitcher>(Resource.Id.viewSwitcher);
            _etSearch = View.FindViewById<TextView>(Resource.Id.etSearch);
            _tvClearSearch = View.FindViewById<TextView>(Resource.Id.tvClearSearch);

            _backButton = new ButtonsViewModel.Button("Back", Resource.Drawable.prev, Back_Click);
            _nextButton = new ButtonsViewModel.Button("Next", Resource.Drawable.nextarrow, Next_Click);
            _cancelButton = new ButtonsViewModel.Button("Cancel", Resource.Drawable.cancel, delegate
            {
                _viewModel.CancelQuestionButtonPressed();
            });
            _summaryButton = new ButtonsViewModel.Button("Summary", Resource.Drawable.document, Summary_Click);
            _addButton = new ButtonsViewModel.Button("Add", Resource.Drawable.add, Add_Click);

            // LoadButtons checks the same condition before adding this button.
            if (_viewModel.CurrentQuestionAnswered != null && _viewModel.CurrentQuestionAnswered.HasExtraCommand)
            {
                _extraCommandButton = new ButtonsViewModel.Button(_viewModel.CurrentQuestionAnswered.ExtraCommandText, Resource.Drawable.document, ExtraCommand_Click);
            }

            // CreateQuestionControl returns true only for drop-down questions, and only those show
            // the search box.
            if (CreateQuestionControl())
            {
                _etSearch.Visibility = ViewStates.Visible;
                _tvClearSearch.Visibility = ViewStates.Visible;

                _etSearch.TextChanged += Search_TextChanged;
                // The handler is attached first, so assigning the saved search text also sets the
                // visibility of the clear button.
                _etSearch.Text = _viewModel.SearchString;

                _tvClearSearch.Click += ClearSearch_Click;

                // Weights 40, 50 and 7 share the header row between title, search box and clear
                // button. Without search, the title takes the whole weight.
                _title.LayoutParameters = new LinearLayout.LayoutParams(0, LinearLayout.LayoutParams.MatchParent, 40);
                _etSearch.LayoutParameters = new LinearLayout.LayoutParams(0, LinearLayout.LayoutParams.MatchParent, 50);
                _tvClearSearch.LayoutParameters = new LinearLayout.LayoutParams(0, LinearLayout.LayoutParams.MatchParent, 7);
            }
            else
            {
                _etSearch.Visibility = ViewStates.Gone;
                _tvClearSearch.Visibility = ViewStates.Gone;
                _title.LayoutParameters = new LinearLayout.LayoutParams(0, LinearLayout.LayoutParams.MatchParent, 100);
            }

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
                // Title priority: QuestionTitle when set, then "Question N" when there is no
                // action title, otherwise for example "Delivery - Question 3" when
                // ActionTitleBarName is "Delivery" and QuestionNumber is 3. This overwrites the
                // title set by CreateQuestionControl.
                QuestionTag q = _viewModel.CurrentQuestionAnswered;
                if (q != null && q.Question != null)
                {
                    if (!string.IsNullOrEmpty(q.QuestionTitle))
                    {
                        _title.Text = q.QuestionTitle;
                    }
                    else if (string.IsNullOrEmpty(_viewModel.ActionTitleBarName))
                    {
                        _title.Text = string.Format("Question {0}", q.QuestionNumber);
                    }
                    else
                    {
                        _title.Text = string.Format("{0} - Question {1}", _viewModel.ActionTitleBarName, q.QuestionNumber);
                    }

                    _questionText.Text = q.Question.Name;
                }
            }

            LoadButtons();
            // Paired with the unsubscribe in OnPause.
            _viewModel.PropertyChanged += QuestionViewModelPropertyChanged;
        }

        public override void OnPause()
        {
            base.OnPause();
            _viewModel.PropertyChanged -= QuestionViewModelPropertyChanged;
        }

        void Back_Click(object sender, EventArgs e)
        {
            _viewSwitcher.SetInAnimation(_activity, Resource.Animation.slide_in_left);
            _viewSwitcher.SetOutAnimation(_activity, Resource.Animation.slide_out_right);
            _viewSwitcher.ShowPrevious();
            _viewModel.BackButtonPressed();
        }

        void Next_Click(object sender, EventArgs e)
        {
            if (ValidateQuestion())
            {
                // The slide animation only plays in wizard mode, but the view model is told about
                // Next either way.
                if (_viewModel.UseWizard)
                {
                    _viewSwitcher.SetInAnimation(_activity, Resource.Animation.slide_in_right);
                    _viewSwitcher.SetOutAnimation(_activity, Resource.Animation.slide_out_left);
                    _viewSwitcher.ShowNext();
                }

                _viewModel.NextButtonPressed();
            }
        }

        void Summary_Click(object sender, EventArgs e)
        {
            if (ValidateQuestion())
            {
                _viewModel.SummaryButtonPressed();
            }
        }

        void ExtraCommand_Click(object sender, EventArgs e)
        {
            _viewModel.ExtraCommandButtonPressed();
        }

        void Add_Click(object sender, EventArgs e)
        {
            _viewModel.AddButtonPressed();
        }

        /// <summary>
        /// Returns true only when IsCurrentQuestionAnswered gives null or empty and
        /// IsCurrentQuestionCorrect is true. A non-empty message is shown to the user. An incorrect
        /// answer returns false without a message from this method.
        /// </summary>
        private bool ValidateQuestion()
        {
            var validation = _viewModel.IsCurrentQuestionAnswered();
            if (!string.IsNullOrEmpty(validation))
            {
                _activity.Message("VALIDATION", validation);
            }
            else if (_viewModel.IsCurrentQuestionCorrect())
            {
                return true;
            }

            return false;
        }

        private bool CreateQuestionControl()
        {
            QuestionTag question = _viewModel.CurrentQuestionAnswered;

            // Without a header or a question, no child control is created and the search box stays
            // hidden.
            if (_title == null || question == null || question.Question == null)
            {
                return false;
            }

            _title.Text = string.Format("{0} - Question {1}", _viewModel.ActionTitleBarName, question.QuestionNumber);
            _questionText.Text = question.Question.Name;

            Fragment fragment = null;
            bool useList = false;

            // Any question type not listed leaves fragment null, so nothing is placed in the
            // anchor.
            switch (question.Question.QuestionType)
            {
                case GenericProtocol.Logistics.Lists.QuestionTypes.BarCode:
                    fragment = new QuestionBarCodeFragment();
                    break;
                case GenericProtocol.Logistics.Lists.QuestionTypes.DropDown:
                    fragment = new QuestionListFragment();
                    useList = true;
                    break;
                case GenericProtocol.Logistics.Lists.QuestionTypes.Number:
                    fragment = new QuestionNumericFragment();
                    break;
                case GenericProtocol.Logistics.Lists.QuestionTypes.Photo:
                    fragment = new QuestionPhotoFragment();
                    break;
                case GenericProtocol.Logistics.Lists.QuestionTypes.Quantity:
                    fragment = new QuestionQuantityFragment();
                    break;
                case GenericProtocol.Logistics.Lists.QuestionTypes.Text:
                    fragment = new QuestionTextFragment();
                    break;
                case GenericProtocol.Logistics.Lists.QuestionTypes.Time:
                    fragment = new QuestionTimeFragment();
                    break;
                case GenericProtocol.Logistics.Lists.QuestionTypes.TimeLength:
                    fragment = new QuestionTimeLengthFragment();
                    break;
                case GenericProtocol.Logistics.Lists.QuestionTypes.YesNo:
                    fragment = new QuestionYesNoFragment();
                    break;
            }

            if (fragment != null)
            {
                // The child fragment manager keeps the question control inside this fragment.
                // Replace swaps out any control already in the anchor.
                ChildFragmentManager.BeginTransaction().Replace(Resource.Id.questionAnchor, fragment).Commit();
            }
            return useList;
        }

        private void LoadButtons()
        {            
            // When there is no current question, Next stays enabled.
            var disableNextButton = (_viewModel?.CurrentQuestionAnswered?.DisableNextButton) ?? false;
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();

                // Landscape and portrait add the same buttons in roughly opposite order. Landscape
                // also shows Back when a trip is in progress and the trip view model asks for it,
                // while portrait only follows the question view model's ShowBackButton.
                if (_activity.IsLandscape)
                {                                        
                    if (_viewModel.InReview)
                    {
                        _buttonsViewModel.AddButton(_summaryButton);
                    }

                    if (!disableNextButton)
                    {
                        _buttonsViewModel.AddButton(_nextButton);
                    }

                    if (_viewModel.ShowBackButton || (_tripViewModel.CurrentTripState != TripViewModel.TripState.None && _tripViewModel.ShowBackButton))
                    {
                        _buttonsViewModel.AddButton(_backButton);
                    }

                    // Add only appears for barcode and photo questions, and only when the question
                    // does not hide it.
                    if (_viewModel.CurrentQuestionAnswered != null && !_viewModel.CurrentQuestionAnswered.HideAddButton)
                    {
                        if (_viewModel.CurrentQuestionAnswered?.Question?.QuestionType == GenericProtocol.Logistics.Lists.QuestionTypes.BarCode
                            || _viewModel.CurrentQuestionAnswered?.Question?.QuestionType == GenericProtocol.Logistics.Lists.QuestionTypes.Photo)
                        {
                            _buttonsViewModel.AddButton(_addButton);
                        }
                    }

                    if (_viewModel.CurrentQuestionAnswered != null && _viewModel.CurrentQuestionAnswered.HasExtraCommand)
                    {
                        _buttonsViewModel.AddButton(_extraCommandButton);
                    }

                    if (_viewModel.ShowCancelButton)
                    {
                        _buttonsViewModel.AddButton(_cancelButton);
                    }
                }
                else
                {
                    if (_viewModel.ShowBackButton)
                    {
                        _buttonsViewModel.AddButton(_backButton);
                    }

                    if (_viewModel.ShowCancelButton)
                    {
                        _buttonsViewModel.AddButton(_cancelButton);
                    }

                    if (_viewModel.CurrentQuestionAnswered != null && !_viewModel.CurrentQuestionAnswered.HideAddButton)
                    {
                        if (_viewModel.CurrentQuestionAnswered?.Question?.QuestionType == GenericProtocol.Logistics.Lists.QuestionTypes.BarCode
                            || _viewModel.CurrentQuestionAnswered?.Question?.QuestionType == GenericProtocol.Logistics.Lists.QuestionTypes.Photo)
                        {
                            _buttonsViewModel.AddButton(_addButton);
                        }
                    }

                    if (_viewModel.CurrentQuestionAnswered != null && _viewModel.CurrentQuestionAnswered.HasExtraCommand)
                    {
                        _buttonsViewModel.AddButton(_extraCommandButton);
                    }

                    if (!disableNextButton)
                    {
                        _buttonsViewModel.AddButton(_nextButton);
                    }

                    if (_viewModel.InReview)
                    {
                        _buttonsViewModel.AddButton(_summaryButton);
                    }                    
                }
            });
        }

        private void QuestionViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The property names must match the strings the view model raises exactly. The button
            // removal runs on the UI thread.
            if (e.PropertyName.Equals("InReviewDisbaled"))
            {
                _activity.RunOnUiThread(() =>
                {
                    _buttonsViewModel.RemoveButton(_summaryButton);
                });
            }
            else if (e.PropertyName.Equals("NonWizardQuestionFinished"))
            {
                // Finishing a non-wizard question pops the top back-stack entry, which takes this
                // question screen away.
                FragmentManager.PopBackStack();
            }
        }

        void ClearSearch_Click(object sender, EventArgs e)
        {
            _etSearch.Text = string.Empty;
        }

        void Search_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            // Invisible hides the clear button while keeping its share of the header row when the
            // search is empty.
            if (_etSearch.Text == string.Empty)
                _tvClearSearch.Visibility = ViewStates.Invisible;
            else
                _tvClearSearch.Visibility = ViewStates.Visible;

            _viewModel.SearchString = _etSearch.Text;
        }
    }
}
