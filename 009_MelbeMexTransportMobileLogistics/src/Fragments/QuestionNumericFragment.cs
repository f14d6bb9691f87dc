/*
 * Edits a numeric answer through an on-screen keypad and saves every text change as the current
 * question's answer. The keypad fragment is set up from the question: an integer or double number
 * type, a maximum value and a number of decimal places. It is then placed into frmKeys and pointed
 * at the entry field.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class QuestionNumericFragment : Fragment
    {
        readonly QuestionsViewModel _viewModel = Utilities.ServiceContainer.Resolve<QuestionsViewModel>();
        BaseActivity _activity;
        EditText _numberText;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.QuestionNumericLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _numberText = Activity.FindViewById<EditText>(Resource.Id.questionTextEntry);
            var unitText = Activity.FindViewById<TextView>(Resource.Id.questionUnit);

            // Double is the default number type. It becomes Int32 only when the question hides the
            // decimal point.
            TypeCode numberType = TypeCode.Double;
            var frag = new NumericKeysFragment();
            
            if (_viewModel.CurrentQuestionAnswered != null)
            {
                unitText.Text = _viewModel.CurrentQuestionAnswered.Unit;
                if (_viewModel.CurrentQuestionAnswered.Answer != null)
                {
                    _numberText.Text = _viewModel.CurrentQuestionAnswered.Answer.QuestionAnswer;
                }
                if (_viewModel.CurrentQuestionAnswered.HideDecimalPoint)
                {
                    numberType = TypeCode.Int32;
                }
                frag.MaxValue = _viewModel.CurrentQuestionAnswered.MaxNumericValue;
                short answerAsShort;
                // A question DefaultValue that parses as a short overrides DecimalPlaces. A
                // DefaultValue of "2" gives two places, while an empty or non-numeric value falls
                // back to the question's DecimalPlaces.
                frag.DecimalPlaces = short.TryParse(_viewModel.CurrentQuestionAnswered.Question.DefaultValue, out answerAsShort) ?
                    answerAsShort : _viewModel.CurrentQuestionAnswered.DecimalPlaces;
            }

            frag.SetNumberType(numberType);
            frag.SetTargetView(_numberText);

            FragmentManager.BeginTransaction().Replace(Resource.Id.frmKeys, frag).Commit();

            _activity.SetNumericKeysTypeface(_numberText);
            _activity.SetTypeface(unitText, "fonts/effra_regular.ttf", _activity.ViewModelMain.TextSizeLarge);

            // The handler is attached after the field is prefilled, so showing a stored answer
            // does not create a new one. Every later edit does.
            _numberText.TextChanged += Input_TextChanged;
        }

        private void Input_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_viewModel.CurrentQuestionAnswered != null)
            {
                // A new Answer with the current text replaces the previous one on each keystroke,
                // even when the text is empty.
                _viewModel.CurrentQuestionAnswered.Answer = new Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, _numberText.Text);
            }
        }
    }
}
