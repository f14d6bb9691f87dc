/*
 * Lists the driver point rules from the view model as rows of reason, points and expiry period,
 * and reloads when the view model reports "RulesChanged". The shared button bar is hidden while
 * this screen is resumed, and the change handler is held only between OnResume and OnPause.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class DriverPointsRulesFragment : Fragment
    {
        private ILog _log = LogManager.GetLogger(typeof(DriverPointsRulesFragment));

        private BaseActivity _activity;
        private DriverPointsViewModel _viewModel = ServiceContainer.Resolve<DriverPointsViewModel>();
        private LinearLayout _layRules;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            // Null under a host that is not a BaseActivity, which every method below relies on.
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.ListFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            TextView tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            tvTitle.Text = "Driver Points Rules";
            _layRules = View.FindViewById<LinearLayout>(Resource.Id.layList);
            _activity.RunOnUiThread(() =>
            {
                _activity.SetTitleTypeface(tvTitle);
            });
        }

        public override void OnResume()
        {
            base.OnResume();

            // Removed again in OnPause so repeated resumes never stack handlers.
            _viewModel.PropertyChanged += _viewModel_PropertyChanged;

            // This screen offers no buttons, so the bar is hidden instead of cleared.
            ServiceContainer.Resolve<ButtonsViewModel>().ButtonsVisible = false;

            // Loaded on every resume so rules changed while paused are shown.
            LoadRules();
        }

        public override void OnPause()
        {
            base.OnPause();

            _viewModel.PropertyChanged -= _viewModel_PropertyChanged;
        }

        void _viewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "RulesChanged")
            {
                // Rebuilt on the UI thread, since view changes must happen there.
                _activity.RunOnUiThread(() =>
                {
                    LoadRules();
                });
            }
        }

        private void LoadRules()
        {
            // Clearing first makes each load a full rebuild, with the header row added back as the
            // first row.
            _layRules.RemoveAllViews();

            AddRule("Reason", "Points", "Expires");
            foreach (var rule in _viewModel.CurrentRules.DriverRules)
            {
                // ExpiresIn is shown as a day count, so a value of 30 reads "30 days".
                AddRule(rule.Name, rule.Points.ToString(), string.Format("{0} days", rule.ExpiresIn));
            }
            // Applied after all rows exist so the configured typeface reaches every row, header
            // included; the header gets no separate font here.
            _activity.SetTypefaceToSettings(_layRules);
        }

        /// <summary>
        /// Each rule row is a RelativeLayout of ListItemHeight followed by a ListSpacerHeight
        /// Space; the item layout is inflated into the row, and its three text views are found
        /// within it.
        /// </summary>
        private void AddRule(string reason, string points, string expires)
        {
            var relativeLayout = new RelativeLayout(_activity);
            _layRules.AddView(relativeLayout, ViewGroup.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight);
            _layRules.AddView(new Space(_activity), ViewGroup.LayoutParams.MatchParent, _activity.ViewModelMain.ListSpacerHeight);

            var view = LayoutInflater.From(_activity).Inflate(Resource.Layout.DriverPointsRuleItemLayout, relativeLayout);
            var tvReason = view.FindViewById<TextView>(Resource.Id.tvReason);
            var tvPoints = view.FindViewById<TextView>(Resource.Id.tvPoints);
            var tvExpires = view.FindViewById<TextView>(Resource.Id.tvExpires);

            tvReason.Text = reason;
            tvPoints.Text = points;
            tvExpires.Text = expires;
        }
    }
}
