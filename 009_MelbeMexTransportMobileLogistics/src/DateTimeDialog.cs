/*
 * Shows a combined date and time picker in an alert dialog, seeded from fragment arguments that
 * hold a binary-encoded DateTime and optional min and max bounds. OnCreateDialog reads those
 * arguments, builds both pickers and registers this fragment as their change listener.
 * OnDateChanged and OnTimeChanged then rebuild Value after each picker change and push both
 * pickers back to the bound when the result falls outside it. The OK and Cancel callbacks are not
 * kept in the dialog but on a DialogViewModel resolved from the service container, so
 * SetOKButtonClick and SetCancelButtonClick write that shared state, and each of the three close
 * handlers clears it after invoking.
 */
namespace MelbeMex.Transport.Mobile.Logistics
{
    using System;

    using Android.App;
    using Android.Content;
    using Android.OS;
    using Android.Runtime;
    using Android.Views;
    using Android.Widget;

    using Java.Lang;

    using Utilities;

    using ViewModels;

    using Boolean = Java.Lang.Boolean;
    using DialogFragment = Android.App.DialogFragment;

    /// <summary>
    /// One instance listens to both pickers, so date and time edits share the same Value and the
    /// same re-entry guard; Arguments must be set before the dialog is created, because
    /// OnCreateDialog reads "title" and "value" from it without a check.
    /// </summary>
    public class DateTimeDialog : DialogFragment, DatePicker.IOnDateChangedListener, TimePicker.IOnTimeChangedListener
    {
        #region Private fields

        /// <summary>
        /// View Model.
        /// </summary>
        private readonly DialogViewModel _viewModel = ServiceContainer.Resolve<DialogViewModel>();

        /// <summary>
        /// A boolean to determine if the Date/Time is already being updated.
        /// </summary>
        private bool _updating;

        /// <summary>
        /// Android Dialog instance.
        /// </summary>
        private Dialog _dialog;

        /// <summary>
        /// A reference to the activity in use.
        /// </summary>
        private Activities.BaseActivity _activity;

        /// <summary>
        /// Android DatePicker instance.
        /// </summary>
        private DatePicker _datePicker;

        /// <summary>
        /// Android TimePicker instance
        /// </summary>
        private TimePicker _timePicker;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets the Value to set the Date and Time to.
        /// </summary>
        public DateTime Value { get; private set; }

        /// <summary>
        /// Gets the Minimum Date and time that can be set.
        /// </summary>
        public DateTime? Min { get; private set; }

        /// <summary>
        /// Gets the Maximuim Date and time that can be set.
        /// </summary>
        public DateTime? Max { get; private set; }

        #endregion
        
        #region Override Methods

        /// <summary>
        /// Value, Min and Max are decoded with DateTime.FromBinary from longs in Arguments; a
        /// missing "value" reads as 0 and becomes 0001-01-01 00:00, and Min or Max stay null when
        /// their keys are absent, which switches off that side of the clamping in the change
        /// handlers.
        /// </summary>
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var title = Arguments.GetString("title");
            // This is null when the host is not a BaseActivity; it is only handed on to the OK and
            // Cancel callbacks.
            _activity = Activity as Activities.BaseActivity;
            Value = DateTime.FromBinary(Arguments.GetLong("value"));

            var builder = new AlertDialog.Builder(Activity);
            builder.SetTitle(title);
            var view = Activity.LayoutInflater.Inflate(Resource.Layout.DateTimeDialogLayout, null);
            builder.SetView(view);
            _datePicker = view.FindViewById<DatePicker>(Resource.Id.DatePicker);
            // Android months are zero-based, so May (Value.Month 5) is passed as 4; passing this
            // makes OnDateChanged the date listener.
            _datePicker.Init(Value.Year, Value.Month - 1, Value.Day, this);
            _datePicker.CalendarViewShown = false;
            _timePicker = view.FindViewById<TimePicker>(Resource.Id.TimePicker);
            // 24-hour mode lets Value.Hour, in the range 0 to 23, go straight into CurrentHour.
            _timePicker.SetIs24HourView(new Boolean(true));
            _timePicker.CurrentHour = new Integer(Value.Hour);
            _timePicker.CurrentMinute = new Integer(Value.Minute);
            // The listener is attached only after the initial hour and minute are set, so those
            // two assignments do not run OnTimeChanged.
            _timePicker.SetOnTimeChangedListener(this);
            if (Arguments.ContainsKey("min"))
            {
                var minTicks = Arguments.GetLong("min");
                Min = DateTime.FromBinary(minTicks);
                // The java.util.Date constructor takes years since 1900 and zero-based months in
                // the device's local zone, so 2024-05-10 14:30:00 becomes Date(124, 4, 10, 14, 30,
                // 0).
                var minDate = new Java.Util.Date(Min.Value.Year - 1900, Min.Value.Month - 1, Min.Value.Day, Min.Value.Hour, Min.Value.Minute, Min.Value.Second);
                // MinDate takes milliseconds since the epoch, which Date.Time supplies; it limits
                // only which days can be picked, and the time of day of the bound is enforced by
                // the change handlers.
                _datePicker.MinDate = minDate.Time;
            }

            if (Arguments.ContainsKey("max"))
            {
                var maxTicks = Arguments.GetLong("max");
                Max = DateTime.FromBinary(maxTicks);
                var maxDate = new Java.Util.Date(Max.Value.Year - 1900, Max.Value.Month - 1, Max.Value.Day, Max.Value.Hour, Max.Value.Minute, Max.Value.Second);
                // Same conversion as for Min; the picker then refuses days after Max's day.
                _datePicker.MaxDate = maxDate.Time;
            }

            builder.SetPositiveButton("Ok", OnOkClicked);
            builder.SetNegativeButton("Cancel", OnCancelClicked);

            _dialog = builder.Create();
            return _dialog;
        }
        
        #endregion

        /// <summary>
        /// Raised when the OK button is clicked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DialogClickEventArgs" /> instance containing the event data.</param>
        private void OnOkClicked(object sender, DialogClickEventArgs e)
        {
            // The handler receives this fragment, from which it can read Value, plus the activity
            // captured in OnCreateDialog.
            if (_viewModel.ButtonClick != null)
            {
                _viewModel.ButtonClick(this, e, _activity);
            }

            // Both callbacks are cleared whichever button closes the dialog, so a handler set for
            // this dialog is not invoked again through the view model.
            _viewModel.ButtonClick = null;
            _viewModel.Cancel = null;

            Dismiss();
        }

        /// <summary>
        /// Raised when the Cancel button is clicked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DialogClickEventArgs" /> instance containing the event data.</param>
        private void OnCancelClicked(object sender, DialogClickEventArgs e)
        {
            // The Cancel button runs the stored Cancel callback with the button's click arguments.
            if (_viewModel.Cancel != null)
            {
                _viewModel.Cancel(this, e, _activity);
            }

            _viewModel.ButtonClick = null;
            _viewModel.Cancel = null;

            Dismiss();
        }

        /// <summary>
        /// Called when the Date is changed.
        /// </summary>
        /// <param name="view">The view.</param>
        /// <param name="year">The year selected.</param>
        /// <param name="monthOfYear">The month of year selected.</param>
        /// <param name="dayOfMonth">The day of month selected.</param>
        public void OnDateChanged(DatePicker view, int year, int monthOfYear, int dayOfMonth)
        {
            // UpdateDate and the CurrentHour and CurrentMinute setters below can call back into
            // OnDateChanged or OnTimeChanged; the flag makes those nested calls return at once
            // instead of clamping again.
            if (_updating)
            {
                return;
            }

            try
            {
                // The finally block resets the flag even if building the DateTime throws, so later
                // picker changes are not ignored.
                _updating = true;

                // The picker month is zero-based and the seconds are kept from the previous Value;
                // for example picking 2024, 4, 12 at 09:00 gives 12 May 09:00.
                Value = new DateTime(year, monthOfYear + 1, dayOfMonth, Value.Hour, Value.Minute, Value.Second);

                // Past Max, the day moves back only when the chosen day itself is later, and the
                // time is always set to Max's hour and minute: with Max 10 May 14:30, picking 12
                // May 09:00 gives 10 May 14:30, and picking 10 May 16:00 keeps the day and sets
                // 14:30.
                if (Max.HasValue && (Value > Max))
                {
                    if (Value.Date > Max.Value.Date)
                    {
                        _datePicker.UpdateDate(Max.Value.Year, Max.Value.Month - 1, Max.Value.Day);
                    }

                    _timePicker.CurrentHour = new Integer(Max.Value.TimeOfDay.Hours);
                    _timePicker.CurrentMinute = new Integer(Max.Value.TimeOfDay.Minutes);

                    // Value is rebuilt from what the pickers now show rather than copied from Max,
                    // so the seconds become 0 and Value matches the widgets; DatePicker.Month is
                    // zero-based, hence the +1.
                    Value = new DateTime(
                        _datePicker.Year,
                        _datePicker.Month + 1,
                        _datePicker.DayOfMonth,
                        _timePicker.CurrentHour.IntValue(),
                        _timePicker.CurrentMinute.IntValue(),
                        0);
                }
                else
                {
                    // Min is only checked when Max was not exceeded; with Min 10 May 08:00,
                    // picking 9 May 12:00 moves the pickers to 10 May 08:00.
                    if (Min.HasValue && (Value < Min))
                    {
                        if (Value.Date < Min.Value.Date)
                        {
                            _datePicker.UpdateDate(Min.Value.Year, Min.Value.Month - 1, Min.Value.Day);
                        }

                        _timePicker.CurrentHour = new Integer(Min.Value.TimeOfDay.Hours);
                        _timePicker.CurrentMinute = new Integer(Min.Value.TimeOfDay.Minutes);

                        // As in the Max branch, the seconds end up 0 and Value mirrors the
                        // pickers.
                        Value = new DateTime(
                            _datePicker.Year,
                            _datePicker.Month + 1,
                            _datePicker.DayOfMonth,
                            _timePicker.CurrentHour.IntValue(),
                            _timePicker.CurrentMinute.IntValue(),
                            0);
                    }
                }
            }
            finally
            {
                _updating = false;
            }
        }

        /// <summary>
        /// Called when the Time is changed.
        /// </summary>
        /// <param name="view">The view.</param>
        /// <param name="hourOfDay">The hour of day selected.</param>
        /// <param name="minute">The minute selected.</param>
        public void OnTimeChanged(TimePicker view, int hourOfDay, int minute)
        {
            // Same re-entry guard as OnDateChanged, shared through the one _updating flag.
            if (_updating)
            {
                return;
            }

            try
            {
                _updating = true;

                // Only the hour and minute change here; the date and seconds come from the current
                // Value.
                Value = new DateTime(Value.Year, Value.Month, Value.Day, hourOfDay, minute, Value.Second);

                // Clamped exactly as in OnDateChanged: with Max 10 May 14:30 and the date on 10
                // May, choosing 15:00 puts the time picker back to 14:30.
                if (Max.HasValue && (Value > Max))
                {
                    if (Value.Date > Max.Value.Date)
                    {
                        _datePicker.UpdateDate(Max.Value.Year, Max.Value.Month - 1, Max.Value.Day);
                    }

                    _timePicker.CurrentHour = new Integer(Max.Value.TimeOfDay.Hours);
                    _timePicker.CurrentMinute = new Integer(Max.Value.TimeOfDay.Minutes);

                    Value = new DateTime(
                        _datePicker.Year,
                        _datePicker.Month + 1,
                        _datePicker.DayOfMonth,
                        _timePicker.CurrentHour.IntValue(),
                        _timePicker.CurrentMinute.IntValue(),
                        0);
                }
                else
                {
                    // With Min 10 May 08:00 and the date on 10 May, choosing 07:15 resets the time
                    // to 08:00.
                    if (Min.HasValue && (Value < Min))
                    {
                        if (Value.Date < Min.Value.Date)
                        {
                            _datePicker.UpdateDate(Min.Value.Year, Min.Value.Month - 1, Min.Value.Day);
                        }

                        _timePicker.CurrentHour = new Integer(Min.Value.TimeOfDay.Hours);
                        _timePicker.CurrentMinute = new Integer(Min.Value.TimeOfDay.Minutes);

                        Value = new DateTime(
                            _datePicker.Year,
                            _datePicker.Month + 1,
                            _datePicker.DayOfMonth,
                            _timePicker.CurrentHour.IntValue(),
                            _timePicker.CurrentMinute.IntValue(),
                            0);
                    }
                }
            }
            finally
            {
                _updating = false;
            }
        }

        /// <summary>
        /// Callled when the Dialog is being canceled.
        /// </summary>
        /// <param name="dialog">The dialog.</param>
        public override void OnCancel(IDialogInterface dialog)
        {
            // Runs when the dialog is cancelled rather than closed by a button, so the Cancel
            // callback gets EventArgs.Empty instead of click arguments.
            if (_viewModel.Cancel != null)
            {
                _viewModel.Cancel(this, EventArgs.Empty, _activity);
            }

            _viewModel.ButtonClick = null;
            _viewModel.Cancel = null;

            Dismiss();

            base.OnCancel(dialog);
        }

        /// <summary>
        /// Sets the OK button click.
        /// </summary>
        /// <param name="clickHandler">The click handler.</param>
        public void SetOKButtonClick(DialogButtonClick clickHandler)
        {
            // The handler is stored on the view model, not in this fragment; OnOkClicked reads it
            // back from there and then clears it.
            _viewModel.ButtonClick = clickHandler;
        }

        /// <summary>
        /// Sets the Cancel button click.
        /// </summary>
        /// <param name="clickHandler">The click handler.</param>
        public void SetCancelButtonClick(DialogButtonClick clickHandler)
        {
            // Read and cleared by OnCancelClicked and OnCancel.
            _viewModel.Cancel = clickHandler;
        }
    }
}
