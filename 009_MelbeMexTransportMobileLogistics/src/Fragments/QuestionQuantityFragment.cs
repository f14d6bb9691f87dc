/*
 * Shows an integer quantity answer with two large buttons that step it up or down. On first show
 * with no stored answer, the question's DefaultValue is displayed and saved as the answer. Each
 * step parses the stored answer, changes it by one within 0 and int.MaxValue, and replaces both
 * the answer and the displayed text.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class QuestionQuantityFragment : Fragment
    {
        readonly QuestionsViewModel _viewModel = ServiceContainer.Resolve<QuestionsViewModel>();
        BaseActivity _activity;
        TextView _tvQuantity;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.QuestionQuantityLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            var textSize = Utility.GetPercent(_activity.DeviceHeight, 3);
            int top = Utility.GetPercent(_activity.DeviceWidth, 25);
            int tvQ = Utility.GetPercent(_activity.DeviceWidth, 25);
            var layTop = View.FindViewById<LinearLayout>(Resource.Id.layTop);
            var layPlus = View.FindViewById<LinearLayout>(Resource.Id.layPlus);
            var layMinus = View.FindViewById<LinearLayout>(Resource.Id.layMinus);
            _tvQuantity = View.FindViewById<TextView>(Resource.Id.tvQuantity);

            // Both buttons get the same value for width and height, so each is square. The
            // quantity view is sized the same way.
            layPlus.LayoutParameters = new LinearLayout.LayoutParams(top, top);
            layMinus.LayoutParameters = new LinearLayout.LayoutParams(top, top);
            _tvQuantity.LayoutParameters = new LinearLayout.LayoutParams(tvQ, tvQ);

            if (_viewModel.CurrentQuestionAnswered != null)
            {
                var answer = _viewModel.CurrentQuestionAnswered.Answer;
                if (answer != null)
                {
                    _tvQuantity.Text = answer.QuestionAnswer;
                }
                else
                {
                    // The default is stored as an answer as well as shown, because the step
                    // handlers parse Answer.QuestionAnswer and need a value there.
                    _tvQuantity.Text = _viewModel.CurrentQuestionAnswered.Question.DefaultValue;
                    _viewModel.CurrentQuestionAnswered.Answer = new Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, _viewModel.CurrentQuestionAnswered.Question.DefaultValue);
                }
            }

            _activity.SetTypeface(layTop, "fonts/effra_regular.ttf", textSize);

            // The plus layout is wired to Minus_Click, which increments, and the minus layout to
            // Plus_Click, which decrements.
            layPlus.Click += Minus_Click;
            layMinus.Click += Plus_Click;
        }

        private void Plus_Click(object sender, System.EventArgs e)
        {
            // The stored answer must parse as an int.
            var quantity = System.Int32.Parse(_viewModel.CurrentQuestionAnswered.Answer.QuestionAnswer);
            // Decrements but stops at zero: an answer of "3" becomes 2, and "0" stays 0.
            if (quantity > 0) quantity--;
            _viewModel.CurrentQuestionAnswered.Answer = new Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, quantity.ToString());
            _tvQuantity.Text = quantity.ToString();
        }

        private void Minus_Click(object sender, System.EventArgs e)
        {
            var quantity = System.Int32.Parse(_viewModel.CurrentQuestionAnswered.Answer.QuestionAnswer);
            // Increments but stops at int.MaxValue, so the value never wraps to a negative number.
            if (quantity < int.MaxValue) quantity++;
            _viewModel.CurrentQuestionAnswered.Answer = new Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, quantity.ToString());
            _tvQuantity.Text = quantity.ToString();
        }
    }
}
