/*
 * Screen for choosing a vehicle usage type and then timing it. It switches between a start panel
 * that lists the usages and a started panel that shows a timer, a warning and a Finish button.
 * While resumed it listens to VehicleUsageViewModel.PropertyChanged and moves each view update
 * onto the UI thread. Picking a row calls StartUsage, unless a break is in progress. Finish calls
 * EndUsage(false), and the list comes back once the view model reports UsageStarted as false. The
 * shared button bar is hidden on each resume.
 */
using System;
using System.ComponentModel;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Android.App;
using Android.Content;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class VehicleUsageFragment : Fragment
    {
        /// <summary>
        /// Container that LoadUsageList fills with one row per usage.
        /// </summary>
        private LinearLayout _usageLayout;
        /// <summary>
        /// The start panel and the started panel are shown one at a time, toggled between Visible
        /// and Gone.
        /// </summary>
        private LinearLayout _usageLayoutStart;
        private LinearLayout _usageStartedLayout;
        private TextView _txtTimer;
        private TextView _txtWarning;
        private Button _btnFinish;
        private ILog _log = LogManager.GetLogger(typeof(VehicleUsageFragment));
        private BaseActivity _activity;

        protected readonly VehicleUsageViewModel _viewModel = ServiceContainer.Resolve<VehicleUsageViewModel>();

        public VehicleUsageFragment()
            : base()
        {
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.VehicleUsageLayout, container, false);
        }


        public override void OnAttach(Android.App.Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _activity.SetTitleTypeface(tvTitle);
            // These views are looked up through the activity's view hierarchy, not through the
            // fragment's own view.
            _usageLayout = Activity.FindViewById<LinearLayout>(Resource.Id.layVehicleUsage);
            _usageLayoutStart = Activity.FindViewById<LinearLayout>(Resource.Id.layVehicleUsageStart);
            _usageStartedLayout = Activity.FindViewById<LinearLayout>(Resource.Id.layVehicleUsageStarted);
            _txtTimer = Activity.FindViewById<TextView>(Resource.Id.txtTimer);
            _btnFinish = Activity.FindViewById<Button>(Resource.Id.btnFinish);
            _txtWarning = Activity.FindViewById<TextView>(Resource.Id.txtWarningText);

            _activity.SetTypefaceToSettings(_usageStartedLayout);
            _activity.SetTypefaceToSettings(Activity.FindViewById<TextView>(Resource.Id.txtVehicleUsageStart));
            // The Finish handler is attached each time the view is created.
            _btnFinish.Click += FinishClick;
        }

        public override void OnResume()
        {
            base.OnResume();

            // This screen uses its own Finish button, so the shared button bar is hidden.
            ServiceContainer.Resolve<ButtonsViewModel>().ButtonsVisible = false;

            // The handler is added here and removed in OnPause, so property changes update the
            // views only while the screen is in the foreground.
            _viewModel.PropertyChanged += ViewModelOnPropertyChanged;

            // The shown panel is rebuilt from the view model's state, which carries over while the
            // screen is away.
            if (_viewModel.UsageStarted)
            {
                SetupUsageGui();
            }
            else
            {
                _usageLayoutStart.Visibility = ViewStates.Visible;
                _usageStartedLayout.Visibility = ViewStates.Gone;
                LoadUsageList();
            }
        }

        public override void OnPause()
        {
            base.OnPause();
            _viewModel.PropertyChanged -= ViewModelOnPropertyChanged;
        }

        /// <summary>
        /// Only five property names are handled. IsOnBreak refreshes the timer panel only while a
        /// usage is running. UsageStarted is acted on only when it turns false, because
        /// UsageSelected already shows the timer panel when a usage starts.
        /// </summary>
        private void ViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            switch (propertyChangedEventArgs.PropertyName)
            {
                case "CurrentUsageText":
                    _activity.RunOnUiThread(delegate
                    {
                        _txtTimer.Text = _viewModel.CurrentUsageText;
                    });
                    break;
                case "WarningTextVisible":
                    _activity.RunOnUiThread(delegate
                    {
                        // Invisible rather than Gone keeps the warning's space, so the layout does
                        // not shift when it toggles.
                        _txtWarning.Visibility = _viewModel.WarningTextVisible ? ViewStates.Visible : ViewStates.Invisible;
                    });
                    break;
                case "VehicleUsages":
                    _activity.RunOnUiThread(LoadUsageList);
                    break;
                case "IsOnBreak":
                    if (_viewModel.UsageStarted)
                    {
                        _activity.RunOnUiThread(SetupUsageGui);
                    }
                    break;
                case "UsageStarted":
                    if (!_viewModel.UsageStarted)
                    {
                        _activity.RunOnUiThread(delegate
                        {
                            _usageLayoutStart.Visibility = ViewStates.Visible;
                            _usageStartedLayout.Visibility = ViewStates.Gone;
                            LoadUsageList();
                        });
                    }
                    break;
            }
        }

        private void LoadUsageList()
        {
            // Returns early before OnViewCreated has found the container.
            if (_viewModel == null || _usageLayout == null)
                return;

            // Rows are rebuilt from scratch, and the old row views and their click handlers go
            // with RemoveAllViews.
            _usageLayout.RemoveAllViews();
            foreach (ListItem usage in _viewModel.Usages)
            {
                // The result of this cast is used without a null check, so every item in Usages
                // must be a VehicleUsageItem.
                var vehicleUsageItem = usage as VehicleUsageItem;
                RelativeLayout itemLayout = new RelativeLayout(_activity);
                // Each row is twice the standard list item height and is followed by a spacer of
                // ListSpacerHeight.
                _usageLayout.AddView(itemLayout, -1, _activity.ViewModelMain.ListItemHeight * 2);
                _usageLayout.AddView(new Space(_activity), -1, _activity.ViewModelMain.ListSpacerHeight);


                View itemView = LayoutInflater.From(_activity).Inflate(Resource.Layout.GenericTitleDetailItemLayout, itemLayout);
                TextView tvTitle = itemView.FindViewById<TextView>(Resource.Id.listItemTitle);
                TextView tvDetails = itemView.FindViewById<TextView>(Resource.Id.listItemDetails);
                string usageName = string.Empty;

                // Turns the work type into a display label; any other type leaves the details line
                // empty.
                switch (vehicleUsageItem.FatigueWorkType)
                {
                    case Transport.GenericProtocol.FatigueWorkType.Driving:
                        usageName = "Driving";
                        break;
                    case Transport.GenericProtocol.FatigueWorkType.TwoUp:
                        usageName = "Two Up";
                        break;
                    case Transport.GenericProtocol.FatigueWorkType.ShortRest:
                        usageName = "Short Rest";
                        break;
                    case Transport.GenericProtocol.FatigueWorkType.Rest:
                        usageName = "Rest";
                        break;
                    case Transport.GenericProtocol.FatigueWorkType.NonDrivingWork:
                        usageName = "Non Driving Work";
                        break;
                    default:
                        break;
                }

                tvTitle.Text = usage.Name;
                tvDetails.Text = usageName;
                _activity.SetGeneralTypeface(tvTitle);

                // Each row's handler captures that row's usage, so a tap starts the matching
                // usage.
                itemLayout.Click += (sender, e) => UsageSelected(usage);
            }
            _activity.SetTypefaceToSettings(_usageLayout);
        }

        private void UsageSelected(ListItem usage)
        {
            // Starting a usage during a break is refused with a message, and the view model is not
            // called.
            if (_viewModel.IsOnBreak)
            {
                _activity.Message("Stop Break", "You can not start vehicle usage while you are on break.  Please stop break first.");
                return;
            }
            _viewModel.StartUsage(usage);
            // UsageStarted is checked after StartUsage because the call does not guarantee that a
            // usage has started; if it has not, the list is shown again.
            if (_viewModel.UsageStarted)
            {
                SetupUsageGui();
            }
            else
            {
                _usageLayoutStart.Visibility = ViewStates.Visible;
                _usageStartedLayout.Visibility = ViewStates.Gone;
                LoadUsageList();
            }
        }

        private void SetupUsageGui()
        {
            // Copies the current timer, warning text and warning visibility from the view model,
            // then swaps to the started panel.
            _txtTimer.Text = _viewModel.CurrentUsageText;
            _txtWarning.Text = _viewModel.WarningText;
            _txtWarning.Visibility = _viewModel.WarningTextVisible ? ViewStates.Visible : ViewStates.Invisible;
            _usageLayoutStart.Visibility = ViewStates.Gone;
            _usageStartedLayout.Visibility = ViewStates.Visible;
            // During a break the three panels are set disabled, and they are enabled again once
            // the break ends.
            if (_viewModel.IsOnBreak)
            {
                _usageLayoutStart.Enabled = false;
                _usageStartedLayout.Enabled = false;
                _usageLayout.Enabled = false;
            }
            else
            {
                _usageLayoutStart.Enabled = true;
                _usageStartedLayout.Enabled = true;
                _usageLayout.Enabled = true;
            }
        }

        private void FinishClick(object sender, EventArgs e)
        {
            // Only asks the view model to end the usage; the panel switches back when the view
            // model raises UsageStarted.
            _viewModel.EndUsage(false);
        }
    }
}
