/*
 * Lets the user choose a date and time answer for the current question, using a DatePicker and a
 * 24-hour TimePicker. GetDateTime supplies the value the pickers start from and the half a change
 * does not touch. That value is the stored answer converted to local time, or the current local
 * time cut to whole minutes, which is also stored when no answer exists. Each picker callback
 * merges its new fields with the other half from GetDateTime. It then stores the result as UTC
 * text in a fixed format. The _updating flag makes a callback that arrives while another is
 * storing return without acting.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using Java.Lang;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class QuestionTimeFragment : Android.App.Fragment, DatePicker.IOnDateChangedListener,
        TimePicker.IOnTimeChangedListener
    {
        private readonly QuestionsViewModel _viewModel = ServiceContainer.Resolve<QuestionsViewModel>();
        private BaseActivity _activity;
        private bool _updating;
        /// <summary>
        /// Seconds are always written as a literal 00. A local 14:35 at UTC+2 is stored as "...
        /// 12:35:00".
        /// </summary>
        private const string _dateTimeFormat = "yyyy-MM-dd HH:mm:00";

        public override void OnAttach(Android.App.Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.QuestionDateTimeLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            var percent = Utility.GetPercent(_activity.DeviceHeight, 2);

            System.DateTime dateTime = GetDateTime();
            var datePicker = view.FindViewById<DatePicker>(Resource.Id.DatePicker);
            // DatePicker months are zero-based, so January is passed as 0.
            datePicker.Init(dateTime.Year, dateTime.Month - 1, dateTime.Day, this);
            datePicker.CalendarViewShown = false;
            // Blocking descendant focus keeps the pickers' inner fields from taking focus.
            datePicker.DescendantFocusability = DescendantFocusability.BlockDescendants;

            var timePicker = view.FindViewById<TimePicker>(Resource.Id.TimePicker);
            // The 24-hour view gives hours 0-23, matching the HH in the stored format.
            timePicker.SetIs24HourView(new Java.Lang.Boolean(true));
            timePicker.CurrentHour = new Integer(dateTime.Hour);
            timePicker.CurrentMinute = new Integer(dateTime.Minute);
            // The listener is attached after the initial hour and minute are set, so those
            // assignments do not reach OnTimeChanged.
            timePicker.SetOnTimeChangedListener(this);
            timePicker.DescendantFocusability = DescendantFocusability.BlockDescendants;
        }

        private System.DateTime GetDateTime()
        {
            var dateTime = System.DateTime.Now;
            var date = dateTime.Date;
            // Seconds and fractions are dropped by adding whole minutes to midnight; 14:35:47.2
            // becomes 14:35:00.
            dateTime = date.AddMinutes((int)dateTime.TimeOfDay.TotalMinutes);

            if (_viewModel.CurrentQuestionAnswered != null)
            {
                var answer = _viewModel.CurrentQuestionAnswered.Answer;
                if (answer != null)
                {
                    // The stored text has no zone marker, so it parses as Unspecified kind, and
                    // ToLocalTime treats Unspecified as UTC, turning the stored UTC back into
                    // local time.
                    date = System.DateTime.Parse(answer.QuestionAnswer);
                    dateTime = date.ToLocalTime();
                }
                else
                {
                    // With no stored answer, the current minute is saved as the answer, so leaving
                    // the pickers untouched still yields one.
                    _viewModel.CurrentQuestionAnswered.Answer = new Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, dateTime.ToUniversalTime().ToString(_dateTimeFormat));
                }
            }

            return dateTime;
        }

        public void OnDateChanged(DatePicker view, int year, int monthOfYear, int dayOfMonth)
        {
            if (_updating) return;

            try
            {
                _updating = true;
                var dateTime = GetDateTime();
                // The picker's month is zero-based, hence +1. The stored hour and minute are kept,
                // so choosing a new day with 09:15 stored gives the new day at 09:15.
                var newDateTime = new System.DateTime(year, monthOfYear + 1, dayOfMonth, dateTime.Hour, dateTime.Minute, 0);
                _viewModel.CurrentQuestionAnswered.Answer = new Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, newDateTime.ToUniversalTime().ToString(_dateTimeFormat));
            }
            finally
            {
                // The flag is cleared in finally, so a parse or construction failure does not
                // leave later callbacks ignored.
                _updating = false;
            }
        }

        public void OnTimeChanged(TimePicker view, int hourOfDay, int minute)
        {
            if (_updating) return;

            try
            {
                _updating = true;
                var dateTime = GetDateTime();
                // The stored date is kept and only the hour and minute are replaced.
                var newDateTime = new System.DateTime(dateTime.Year, dateTime.Month, dateTime.Day, hourOfDay, minute, 0);
                _viewModel.CurrentQuestionAnswered.Answer = new Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, newDateTime.ToUniversalTime().ToString(_dateTimeFormat));
            }
            finally
            {
                _updating = false;
            }
        }
    }
}
