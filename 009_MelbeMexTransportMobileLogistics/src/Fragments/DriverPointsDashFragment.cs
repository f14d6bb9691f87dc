/*
 * Shows the driver's current points score and a table of current deductions, and redraws them when
 * the points view model reports "CurrentScore" or "RuleBroken". The handler is attached in
 * OnResume and removed in OnPause, so updates only reach the screen while it is in the foreground.
 * OnResume also redraws both parts to pick up changes made while paused. The shared button bar is
 * set to Rules and History, and each swaps in another fragment through the host's
 * ReplaceContentFragment.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using System.Linq;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class DriverPointsDashFragment : Fragment
    {
        private ILog _log = LogManager.GetLogger(typeof(DriverPointsDashFragment));

        private BaseActivity _activity;
        private DriverPointsViewModel _viewModel = ServiceContainer.Resolve<DriverPointsViewModel>();
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();

        private TextView _currentScore;
        private LinearLayout _layRuleBreaks;

        /// <summary>
        /// Read once when the fragment is constructed; every date in the table is formatted for
        /// this locality.
        /// </summary>
        Data.Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;
        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            // Null if the host is not a BaseActivity, and every later method dereferences it
            // without a check.
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.DriverPointsDashFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            TextView tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            tvTitle.Text = "Driver Points";
            _currentScore = View.FindViewById<TextView>(Resource.Id.tvDashCurrentScore);
            TextView currentScoreLabel = View.FindViewById<TextView>(Resource.Id.tvDashCurrentScoreLabel);
            _layRuleBreaks = View.FindViewById<LinearLayout>(Resource.Id.layList);
            TextView currentDeductionsLabel = View.FindViewById<TextView>(Resource.Id.tvCurrentDeductions);
            _activity.RunOnUiThread(() =>
            {
                _activity.SetTitleTypeface(tvTitle);
                _activity.SetTitleTypeface(_currentScore);
                _activity.SetTitleTypeface(currentScoreLabel);
                _activity.SetTitleTypeface(currentDeductionsLabel);
            });
        }

        public override void OnResume()
        {
            base.OnResume();

            // Paired with the removal in OnPause so each resume adds exactly one handler and
            // repeated resumes do not stack duplicate redraws.
            _viewModel.PropertyChanged += _viewModel_PropertyChanged;

            // Redrawn here because events raised while paused were not received.
            UpdateCurrentScore();
            LoadRuleBreaks();

            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("Rules", Resource.Drawable.rules, (s, a) => RulesClick(), null);
                _buttonsViewModel.AddButton("History", Resource.Drawable.history, (s, a) => HistoryClick(), null);

            });
        }

        public override void OnPause()
        {
            base.OnPause();

            _viewModel.PropertyChanged -= _viewModel_PropertyChanged;
        }

        void _viewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentScore")
            {
                // Run on the UI thread because views may only be changed there, whatever thread
                // raised the event; the return stops a score change from also reloading the list.
                _activity.RunOnUiThread(() =>
                {
                    UpdateCurrentScore();
                });
                return;
            }
            if (e.PropertyName == "RuleBroken")
            {
                _activity.RunOnUiThread(() =>
                {
                    LoadRuleBreaks();
                });
            }
        }

        private void UpdateCurrentScore()
        {
            _currentScore.Text = _viewModel.CurrentScore.ToString();
        }

        private void LoadRuleBreaks()
        {
            // Clears every row first, so each reload rebuilds the whole table rather than
            // appending to it.
            _layRuleBreaks.RemoveAllViews();

            AddRuleBreak("Time", "Points", "Reason", "Expires", "Location", true);
            // ToList iterates a copy of the deductions, so the loop does not enumerate the view
            // model's collection directly.
            foreach (var rb in _viewModel.CurrentDeductions.ToList())
            {
                var expires = rb.Expires;
                // An expiry at exactly midnight is moved back one second so the date shown is the
                // last day it still applies: a rule expiring at 00:00:00 on day 10 is listed as
                // expiring on day 9.
                if (expires.Hour == 0 && expires.Minute == 0 && expires.Second == 0)
                {
                    expires = expires.AddSeconds(-1);
                }

                // A missing location shows as an empty cell.
                var location = rb.Location ?? "";

                AddRuleBreak(rb.Time.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute),
                             rb.Points.ToString(),
                             rb.Name,
                             expires.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYear),
                             location);
            }
        }

        /// <summary>
        /// Each row is a RelativeLayout of ListItemHeight followed by a Space of ListSpacerHeight,
        /// so a spacer also follows the last row. Inflating into the row with it as root attaches
        /// the item layout and returns the row itself, so the lookups below search its children.
        /// The header row differs only in using the heavy font at medium size.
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

        private void RulesClick()
        {
            _activity.ReplaceContentFragment(new DriverPointsRulesFragment(), "DriverPointsRules");
        }

        private void GraphsClick()
        {
        }

        private void HistoryClick()
        {
            _activity.ReplaceContentFragment(new DriverPointsHistoryFragment(), "DriverPointsHistory");
        }
    }
}
