/*
 * Shows one day of the driver's points history: the day's deductions, the score from the loaded
 * history and a label with that day's deduction total. The day is held by the view model.
 * Previous, Next and Today on the shared button bar only ask it to move, and the list is rebuilt
 * when it answers with a "HistoryChanged" notification. The handler lives from OnResume to
 * OnPause, and OnResume also rebuilds once so the screen matches the view model on return.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using System;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class DriverPointsHistoryFragment : Fragment
    {
        private ILog _log = LogManager.GetLogger(typeof(DriverPointsHistoryFragment));
        private BaseActivity _activity;
        private DriverPointsViewModel _viewModel = ServiceContainer.Resolve<DriverPointsViewModel>();
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();

        private TextView _historyScore;
        private TextView _deductionsLabel;
        private LinearLayout _layRuleBreaks;

        /// <summary>
        /// Read once at construction and used for every date shown, including the deductions label.
        /// </summary>
        Data.Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;
        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.DriverPointsHistoryFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            TextView tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            tvTitle.Text = "Driver Points History";
            _historyScore = View.FindViewById<TextView>(Resource.Id.tvHistoryScore);
            TextView historyScoreLabel = View.FindViewById<TextView>(Resource.Id.tvHistoryScoreLabel);
            _layRuleBreaks = View.FindViewById<LinearLayout>(Resource.Id.layList);
            _deductionsLabel = View.FindViewById<TextView>(Resource.Id.tvHistoryDeductions);
            _activity.RunOnUiThread(() =>
            {
                _activity.SetTitleTypeface(tvTitle);
                _activity.SetTitleTypeface(_historyScore);
                _activity.SetTitleTypeface(historyScoreLabel);
                _activity.SetTitleTypeface(_deductionsLabel);
            });
        }

        public override void OnResume()
        {
            base.OnResume();

            // Added here and removed in OnPause, so one handler is attached per resume and none
            // while the screen is hidden.
            _viewModel.PropertyChanged += _viewModel_PropertyChanged;

            LoadRuleBreaks();

            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("Previous", Resource.Drawable.left_arrow, (s, a) => PreviousClick(), null);
                _buttonsViewModel.AddButton("Next", Resource.Drawable.right_arrow, (s, a) => NextClick(), null);
                _buttonsViewModel.AddButton("Today", Resource.Drawable.refresh, (s, e) => TodayClick(), null);
            });
        }

        public override void OnPause()
        {
            base.OnPause();

            _viewModel.PropertyChanged -= _viewModel_PropertyChanged;
        }

        void _viewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "HistoryChanged")
            {
                // View updates are run on the UI thread, whatever thread raised the event.
                _activity.RunOnUiThread(() =>
                {
                    LoadRuleBreaks();
                });
            }
        }

        private void LoadRuleBreaks()
        {
            // Sums only the rows actually listed, so the label total covers the selected day and
            // not the whole history.
            var totalPoints = 0;
            _layRuleBreaks.RemoveAllViews();

            AddRuleBreak("Time", "Points", "Reason", "Expires", "Location", true);
            // A null history is treated as still loading: the score is blanked, a placeholder row
            // is shown, and the label still reads 0 Pts.
            if (_viewModel.CurrentHistory != null)
            {
                foreach (var rb in _viewModel.CurrentHistory.Deductions)
                {
                    // The history can hold deductions from other days. Only those whose date part
                    // equals CurrentHistoryDate are listed and counted, so deductions of 3 and 2
                    // points on that day give a total of 5.
                    if (rb.Time.Date == _viewModel.CurrentHistoryDate)
                    {
                        totalPoints += rb.Points;
                        var expires = rb.Expires;
                        // Midnight expiries are shown as the previous day, the last day they
                        // apply: 00:00:00 on day 10 becomes 23:59:59 on day 9 before formatting.
                        if (expires.Hour == 0 && expires.Minute == 0 && expires.Second == 0)
                        {
                            expires = expires.AddSeconds(-1);
                        }

                        var location = rb.Location ?? "";


                        AddRuleBreak(rb.Time.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute),
                                     rb.Points.ToString(),
                                     rb.Name,
                                     expires.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYear),
                                     location);
                    }
                }

                // The score comes from the history object as a whole and does not depend on the
                // per-day total computed above.
                _historyScore.Text = _viewModel.CurrentHistory.Score.ToString();
            }
            else
            {
                _historyScore.Text = "";

                AddRuleBreak("Loading please wait...", string.Empty, string.Empty, string.Empty, string.Empty);
            }
            // Compared with the device's local date; any other day is named in its long
            // weekday-month form.
            if (_viewModel.CurrentHistoryDate == System.DateTime.Today)
            {
                _deductionsLabel.Text = string.Format("Deductions for Today - {0} Pts", totalPoints);
            }
            else
            {
                _deductionsLabel.Text = string.Format("Deductions for {0} - {1} Pts", _viewModel.CurrentHistoryDate.ToLocalString(locality, DateTimeFormatType.LongWeekDayMonth), totalPoints);
            }
        }

        /// <summary>
        /// Builds one row: a RelativeLayout of ListItemHeight, then a Space of ListSpacerHeight.
        /// The item layout is inflated into the row, which is returned as the root, so the five
        /// text views are found within it. Only the header gets the heavy font.
        /// </summary>
        private void AddRuleBreak(string time, string points, string reason, string expires, string location, bool isHeader = false)
        {
            var relativeLayout = new RelativeLayout(_activity);
            _layRuleBreaks.AddView(relativeLayout, ViewGroup.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight);
            _layRuleBreaks.AddView(new Space(_activity), ViewGroup.LayoutParams.MatchParent, _activity.ViewModelMain.ListSpacerHeight);

            var view = LayoutInflater.From(_activity).Inflate(Resource.Layout.DriverPointsListItemLayout, relativeLayout);
            var tvTime = view.FindViewById<TextView>(Resource.Id.tvTime);
            var tvPoints = view.FindViewById<TextView>(Resource.Id.tvPoints);
            var tvReason = view.FindViewById<TextView>(Resource.Id.tvReason);
            var tvExpires = view.FindViewById<TextView>(Resource.Id.tvExpires);
            var tvLocation = view.FindViewById<TextView>(Resource.Id.tvLocation);

            tvTime.Text = time;
            tvPoints.Text = points;
            tvReason.Text = reason;
            tvExpires.Text = expires;
            tvLocation.Text = location;

            if (isHeader)
            {
                _activity.SetTypeface(view, "fonts/effra_heavy.ttf", _activity.ViewModelMain.TextSizeMedium);
            }
        }

        /// <summary>
        /// Navigation only changes the view model; the redraw follows from its "HistoryChanged"
        /// notification rather than from here.
        /// </summary>
        private void PreviousClick()
        {
            _viewModel.PreviousDaysHistory();
        }

        private void NextClick()
        {
            _viewModel.NextDaysHistory();
        }

        private void TodayClick()
        {
            _viewModel.TodaysHistory();
        }
    }
}
