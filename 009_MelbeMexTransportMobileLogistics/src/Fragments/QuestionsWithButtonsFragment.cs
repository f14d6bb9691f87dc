/*
 * Shows a questions form with a title and a bar of Continue, Back and Cancel buttons, all wired to
 * the inherited questions view model. OnViewCreated looks up the field anchor, scroller and title,
 * then builds the three buttons. OnResume and each "QuestionsChanged" notification push those
 * buttons into the shared ButtonsViewModel. When the wizard is off, property-change notifications
 * from the questions view model drive navigation: a question fragment, the signature activity, or
 * popping the back stack. LoadButtons needs the buttons built, so OnViewCreated must run before
 * OnResume, as the fragment lifecycle orders them.
 */
using System;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Button = MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel.Button;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class QuestionsWithButtonsFragment : QuestionsFragment
    {
        private ILog _log = LogManager.GetLogger(typeof(QuestionsWithButtonsFragment));

        /// <summary>
        /// Comes from the service container, and LoadButtons replaces its whole button list each
        /// time it runs.
        /// </summary>
        private readonly ButtonsViewModel _buttonsViewModel =
            ServiceContainer.Resolve<ButtonsViewModel>();

        private Button _nextButton;
        private Button _backButton;
        private Button _cancelButton;
        private TextView _tvTitle;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            _log.Debug("QuestionsWithButtonsFragment OnCreateView");

            return inflater.Inflate(Resource.Layout.QuestionsWithButtonsFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _log.Debug("QuestionsWithButtonsFragment OnViewCreated");

            // These lookups go through the Activity, not the inflated view, so the ids must
            // already be in the activity's view hierarchy at this point.
            FieldsAnchor = Activity.FindViewById<LinearLayout>(Resource.Id.questionsWithButtonsFieldsAnchor);
            _scroller = Activity.FindViewById<ScrollView>(Resource.Id.scrollView);
            _tvTitle = Activity.FindViewById<TextView>(Resource.Id.tvTitle);

            // Continue saves when the wizard is off or the current answered question has no next
            // question; otherwise it advances. For example, with the wizard on and the last
            // question showing, the save path is taken.
            _nextButton = new Button("Continue", Resource.Drawable.nextarrow, (sender, e) =>
            {
                if (!_viewModel.UseWizard || _viewModel.CurrentQuestionAnswered.NextQuestion == null)
                {
                    var save = true;
                    // A non-null result from CheckAllQuestionsAnswered is the text shown to the
                    // user, and it blocks the save; null lets the save go ahead.
                    if (_viewModel.CheckAnswers)
                    {
                        string unAnsweredQuestions = _viewModel.CheckAllQuestionsAnswered();

                        if (unAnsweredQuestions != null)
                        {
                            _activity.Message("", unAnsweredQuestions);
                            save = false;
                        }
                    }

                    if (save)
                    {
                        _viewModel.SaveButtonPressed();
                    }
                }
                else
                {
                    _viewModel.NextButtonPressed();
                }
            });

            _backButton = new Button("Back", Resource.Drawable.prev, (sender, e) =>
            {
                _viewModel.BackButtonPressed();
            });

            _cancelButton = new Button("Cancel", Resource.Drawable.cancel, (sender, e) =>
            {
                _viewModel.CancelQuestionsButtonPressed();
            });

            _activity.RunOnUiThread(() =>
            {
                _activity.SetTitleTypeface(_tvTitle);
            });
        }

        public override void OnResume()
        {
            base.OnResume();

            LoadButtons();

            // A blank view-model title leaves whatever text the title view already has.
            if (!string.IsNullOrWhiteSpace(_viewModel.QuestionTitle))
            {
                _tvTitle.Text = _viewModel.QuestionTitle;
            }
        }

        protected override void QuestionsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // A question-set change only rebuilds the button bar, and it does so through
            // RunOnUiThread.
            if (propertyChangedEventArgs.PropertyName.Equals("QuestionsChanged"))
            {
                _activity.RunOnUiThread(() =>
                    LoadButtons());
            }
            else
            {
                // With the wizard on, this method adds no navigation and only the base handler
                // below reacts.
                if (!_viewModel.UseWizard)
                {
                    if (propertyChangedEventArgs.PropertyName.Equals("QuestionChanged"))
                    {
                        // A null current question pops this fragment; a Question tag opens a
                        // QuestionFragment and a Signature tag starts SignatureActivity for a
                        // result.
                        if (_viewModel.CurrentQuestionAnswered == null)
                            FragmentManager.PopBackStack();
                        else if (_viewModel.CurrentQuestionAnswered.TagType == QuestionTag.TagTypes.Question)
                            _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
						else if(_viewModel.CurrentQuestionAnswered.TagType == QuestionTag.TagTypes.Signature)
                        {
                            var intent = new Intent(Activity, typeof(SignatureActivity));
                            Activity.StartActivityForResult(intent, 0);
                        }
                    }
                    else if(propertyChangedEventArgs.PropertyName.Equals("CancelQuestionsPressed")
                        || propertyChangedEventArgs.PropertyName.Equals("SavePressed"))
                    {
                        // Both Cancel and Save leave the form by popping this fragment off the
                        // back stack.
                        FragmentManager.PopBackStack();
                    }
                }
            }

            // The base handler runs after the branches above for every property name, including
            // "QuestionsChanged".
            base.QuestionsViewModelOnPropertyChanged(sender, propertyChangedEventArgs);
        }

        private void LoadButtons()
        {
            // A null or empty save-button name falls back to "Continue", so a name from an earlier
            // load does not stay on the button.
            if (!String.IsNullOrEmpty(_viewModel.SaveButtonName))
                _nextButton.Text = _viewModel.SaveButtonName;
            else
            {
                _nextButton.Text = "Continue";
            }

            _buttonsViewModel.RefreshUI(() =>
            {
                // Clearing first stops repeated loads, on resume and on each question change, from
                // stacking duplicate buttons.
                _buttonsViewModel.ClearButtons();

                // The order is reversed between orientations: landscape adds Next, Back, then
                // Cancel, and portrait adds Cancel, Back, then Next. Cancel appears only when
                // ShowCancelButton is true.
                if (_activity.IsLandscape)
                {
                    _buttonsViewModel.AddButton(_nextButton);
                    _buttonsViewModel.AddButton(_backButton);
                    if (_viewModel.ShowCancelButton)
                        _buttonsViewModel.AddButton(_cancelButton);
                }
                else
                {
                    if (_viewModel.ShowCancelButton)
                        _buttonsViewModel.AddButton(_cancelButton);
                    _buttonsViewModel.AddButton(_backButton);
                    _buttonsViewModel.AddButton(_nextButton);
                }
            });
        }
    }
}
