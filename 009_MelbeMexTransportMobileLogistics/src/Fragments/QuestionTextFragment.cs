/*
 * Edits a free-text answer for the question held in CurrentQuestionAnswered of the resolved
 * QuestionsViewModel. When the view is created, the entry is prepared: an optional length limit,
 * the stored answer filled in, and a change handler that writes every edit back to the model.
 * Pressing the keyboard's Next action stores the text again, hides the keyboard and asks the view
 * model to validate. It then shows the validation message or advances. OnAttach must have stored a
 * BaseActivity before OnViewCreated and OnPause run, because both dereference _activity.
 */
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class QuestionTextFragment : Android.App.Fragment, TextView.IOnEditorActionListener
    {
        private readonly QuestionsViewModel _viewModel = ServiceContainer.Resolve<QuestionsViewModel>();
        private BaseActivity _activity;
        private TextView _tvText;

        public override void OnAttach(Android.App.Activity activity)
        {
            base.OnAttach(activity);
            // The cast yields null when the host is not a BaseActivity, so this fragment needs a
            // BaseActivity host.
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.QuestionTextLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // The search runs through the activity, so it returns the first view with this id
            // anywhere in the activity's layout.
            _tvText = Activity.FindViewById<EditText>(Resource.Id.questionTextEntry);
            // The action key reports ImeAction.Next, which OnEditorAction treats as the submit
            // action.
            _tvText.ImeOptions = ImeAction.Next;
            _tvText.SetOnEditorActionListener(this);

            // Without a current question, no filter, prefill or change handler is attached.
            if (_viewModel.CurrentQuestionAnswered != null)
            {
                if (_viewModel.CurrentQuestionAnswered.MaxTextLength.HasValue)
                {
                    // The filter truncates input to MaxTextLength characters; with a limit of 5,
                    // pasting "abcdefg" keeps "abcde".
                    _tvText.SetFilters(new IInputFilter[]
                    {
                        new InputFilterLengthFilter(_viewModel.CurrentQuestionAnswered.MaxTextLength.Value)
                    });
                }

                var ans = _viewModel.CurrentQuestionAnswered.Answer;
                if (ans != null)
                {
                    // The text is prefilled before the TextChanged handler is subscribed, so
                    // filling it does not replace the stored answer.
                    _tvText.Text = ans.QuestionAnswer;
                }

                _tvText.TextChanged += (sender, e) =>
                {
                    var tv = (EditText) sender;
                    // Blank or whitespace-only text clears the answer. Otherwise every keystroke
                    // replaces it with a new Answer keyed by the question's ItemId.
                    if (string.IsNullOrWhiteSpace(tv.Text))
                    {
                        _viewModel.CurrentQuestionAnswered.ClearAnswer();
                    }
                    else
                    {
                        _viewModel.CurrentQuestionAnswered.Answer =
                            new MelbeMex.Transport.GenericProtocol.Logistics.Lists.Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, tv.Text);
                    }
                };
            }

            _activity.SetTitleTypeface(_tvText);
            _tvText.RequestFocus();
            _activity.ShowKeyboard(_tvText);
        }

        public override void OnPause()
        {
            base.OnPause();
            _activity.HideKeyboard(_tvText);
        }

        public bool OnEditorAction(TextView v, ImeAction actionId, KeyEvent e)
        {
            if (string.IsNullOrWhiteSpace(v.Text))
            {
                _viewModel.CurrentQuestionAnswered.ClearAnswer();
            }
            else
            {
                _viewModel.CurrentQuestionAnswered.Answer = new MelbeMex.Transport.GenericProtocol.Logistics.Lists.Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, v.Text);
            }
            // Actions other than Next only store the text.
            if (actionId == ImeAction.Next)
            {
                _activity.HideKeyboard(v);
                // A non-empty string is a validation message and blocks advancing. An empty result
                // still advances only if IsCurrentQuestionCorrect agrees.
                var validation = _viewModel.IsCurrentQuestionAnswered();
                if (!string.IsNullOrEmpty(validation))
                {
                    _activity.Message("VALIDATION", validation);
                }
                else if (_viewModel.IsCurrentQuestionCorrect())
                {
                    _viewModel.NextButtonPressed();
                }
            }

            // Returning false leaves the action unconsumed, so the editor's default handling for
            // it also runs.
            return false;
        }
    }
}
