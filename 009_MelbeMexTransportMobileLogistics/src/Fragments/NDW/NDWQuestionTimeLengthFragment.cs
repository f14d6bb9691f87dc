/*
 * Lets the user set a duration in minutes as the answer to the current question of a shared
 * questions view model. The answer string on CurrentQuestionAnswered is the only state. Each
 * button handler parses it, changes it, clamps decrements at zero, stores a new Answer and redraws
 * through DisplayValue. OnViewCreated must run first: it seeds a non-numeric answer with "0" and
 * wires the buttons. DisplayValue shows the value either as plain minutes or as hours and minutes,
 * together with an anticipated finish time of now plus that many minutes.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using log4net;
using System;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.NDW
{
    public class NDWQuestionTimeLengthFragment : Android.App.Fragment
    {
        private readonly QuestionsViewModel _viewModel = ServiceContainer.Resolve<QuestionsViewModel>();

        private BaseActivity _activity;

        private TextView _tvQuantity;
        private TextView _tvNDW;

        private Data.Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

        /// <summary>
        /// The step is the question's DefaultValue converted to an int. Any conversion failure is
        /// swallowed and keeps 30, and a result of zero or below also becomes 30. For example, "15"
        /// gives 15, "abc" gives 30, and "0" or "-5" gives 30.
        /// </summary>
        int Increment { get
            {
                var increment = 30;
                try
                {
                    increment = Convert.ToInt32(_viewModel.CurrentQuestionAnswered.Question.DefaultValue);
                }
                catch (Exception)
                {

                }
                if (increment <= 0)
                {
                    increment = 30;
                }
                return increment;
            }
        }
            

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);

            // Kept for the device-size and typeface calls in OnViewCreated.
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.QuestionNDWDurationLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // Sizes scale with the device: GetPercent is applied to the height with 3 for the
            // font, and to the width with 15 for the square counter buttons and 25 for the square
            // quantity box.
            float floatMainSize = Utility.GetPercent(_activity.DeviceHeight, 3);
            int counterButtonSize = Utility.GetPercent(_activity.DeviceWidth, 15);
            int quantitySize = Utility.GetPercent(_activity.DeviceWidth, 25);

            LinearLayout layTop = View.FindViewById<LinearLayout>(Resource.Id.layTop);
            LinearLayout layPlus = View.FindViewById<LinearLayout>(Resource.Id.layPlus);
            LinearLayout layMinus = View.FindViewById<LinearLayout>(Resource.Id.layMinus);
            LinearLayout layPlusHour = View.FindViewById<LinearLayout>(Resource.Id.layPlusHour);
            LinearLayout layMinusHour = View.FindViewById<LinearLayout>(Resource.Id.layMinusHour);

            _tvQuantity = View.FindViewById<TextView>(Resource.Id.tvQuantity);
            _tvNDW = View.FindViewById<TextView>(Resource.Id.tvNDW);

            layPlus.LayoutParameters = new LinearLayout.LayoutParams(counterButtonSize, counterButtonSize);
            layMinus.LayoutParameters = new LinearLayout.LayoutParams(counterButtonSize, counterButtonSize);
            layPlusHour.LayoutParameters = new LinearLayout.LayoutParams(counterButtonSize, counterButtonSize);
            layMinusHour.LayoutParameters = new LinearLayout.LayoutParams(counterButtonSize, counterButtonSize);
            _tvQuantity.LayoutParameters = new LinearLayout.LayoutParams(quantitySize, quantitySize);

            // With a current question, a numeric answer is shown as it is. Otherwise 0 is shown
            // and the answer is set to "0", so the handlers' int.Parse starts from a number.
            if (_viewModel.CurrentQuestionAnswered != null)
            {
                var answer = _viewModel.CurrentQuestionAnswered.Answer;

                int intAnswer;
                if (answer != null &&
                    int.TryParse(answer.QuestionAnswer, out intAnswer))
                {
                    DisplayValue(intAnswer);
                }
                else
                {
                    DisplayValue(0);
                    _viewModel.CurrentQuestionAnswered.Answer = new GenericProtocol.Logistics.Lists.Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, "0");
                }
            }

            _activity.SetTypeface(layTop, "fonts/effra_regular.ttf", floatMainSize);

            // A short press moves by Increment and a long press by ten times Increment. The hour
            // buttons always move by 60, whatever Increment is.
            layPlus.Click += Plus_Click;
            layPlus.LongClick += Plus_LongClick;

            layMinus.Click += Minus_Click;
            layMinus.LongClick += Minus_LongClick;

            layPlusHour.Click += PlusHour_Click;
            layMinusHour.Click += MinusHour_Click;
        }

        private void MinusHour_Click(object sender, EventArgs e)
        {
            // Example: an answer of "90" becomes 30, while "40" gives -20, which is clamped to 0.
            int currentVal = int.Parse(_viewModel.CurrentQuestionAnswered.Answer.QuestionAnswer);
            currentVal -= 60;

            if (currentVal < 0)
            {
                currentVal = 0;
            }

            _viewModel.CurrentQuestionAnswered.Answer = new GenericProtocol.Logistics.Lists.Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, currentVal.ToString());

            DisplayValue(currentVal);
        }

        private void PlusHour_Click(object sender, EventArgs e)
        {
            int currentVal = int.Parse(_viewModel.CurrentQuestionAnswered.Answer.QuestionAnswer);
            // Increases have no upper clamp: "90" becomes 150.
            currentVal += 60;

            _viewModel.CurrentQuestionAnswered.Answer = new GenericProtocol.Logistics.Lists.Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, currentVal.ToString());

            DisplayValue(currentVal);
        }

        private void Minus_LongClick(object sender, View.LongClickEventArgs e)
        {
            int currentVal = int.Parse(_viewModel.CurrentQuestionAnswered.Answer.QuestionAnswer);
            // With an Increment of 30, a long press on 200 gives 200 - 300 = -100, which is
            // clamped to 0.
            currentVal -= (Increment * 10);

            if (currentVal < 0)
            {
                currentVal = 0;
            }

            _viewModel.CurrentQuestionAnswered.Answer = new GenericProtocol.Logistics.Lists.Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, currentVal.ToString());

            DisplayValue(currentVal);
        }

        private void Plus_LongClick(object sender, View.LongClickEventArgs e)
        {
            int currentVal = int.Parse(_viewModel.CurrentQuestionAnswered.Answer.QuestionAnswer);
            // With an Increment of 30, a long press on 30 gives 330.
            currentVal += (Increment * 10);
            _viewModel.CurrentQuestionAnswered.Answer = new GenericProtocol.Logistics.Lists.Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, currentVal.ToString());

            DisplayValue(currentVal);
        }

        void Minus_Click(object sender, EventArgs e)
        {
            int currentVal = int.Parse(_viewModel.CurrentQuestionAnswered.Answer.QuestionAnswer);
            // With an Increment of 15, a value of 10 goes to -5 and is clamped to 0.
            currentVal -= Increment;

            if (currentVal < 0)
            {
                currentVal = 0;
            }

            _viewModel.CurrentQuestionAnswered.Answer = new GenericProtocol.Logistics.Lists.Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, currentVal.ToString());

            DisplayValue(currentVal);
        }

        void Plus_Click(object sender, EventArgs e)
        {
            int currentVal = int.Parse(_viewModel.CurrentQuestionAnswered.Answer.QuestionAnswer);
            currentVal += Increment;
            // Every change replaces the Answer object with a new one for the same question item
            // ID, rather than editing the existing answer.
            _viewModel.CurrentQuestionAnswered.Answer = new GenericProtocol.Logistics.Lists.Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, currentVal.ToString());

            DisplayValue(currentVal);
        }
        private void DisplayValue(int value)
        {
            // In hours-and-minutes mode, 135 gives 2 hours and 15 minutes, shown as "2 Hr 15 Min".
            // A value of 45 gives 0 hours and is shown as "45 Min". Otherwise the raw number of
            // minutes is shown.
            if(_viewModel.ShowHHMM)
            {
                var time = value;
                int hours = time / 60;
                int minutes = time % 60;

                if(hours == 0)
                {
                    _tvQuantity.Text = string.Format("{0} Min", minutes);
                }
                else
                {
                    _tvQuantity.Text = string.Format("{0} Hr {1} Min", hours, minutes);
                }
            }
            else
            {
                _tvQuantity.Text = value.ToString();
            }

            // The finish time is computed from DateTime.Now only when the value is redrawn, so it
            // stays fixed until the next change. For example, 90 set at 14:00 shows 15:30 with the
            // long date.
            var returnTime = DateTime.Now.AddMinutes(value);
            _tvNDW.Text = $"Anticipated Finish Time {Utility.ToLocalString(returnTime, locality, DateTimeFormatType.HourMinute)} on {Utility.ToLocalString(returnTime, locality, DateTimeFormatType.LongDayMonthYear)}";
        }
    }
}
