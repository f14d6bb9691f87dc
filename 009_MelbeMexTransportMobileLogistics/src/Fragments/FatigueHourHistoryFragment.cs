/*
 * Shows the driver's fatigue history, one row each with local start time, work type and location,
 * under a header row built by the same row method. OnViewCreated draws the view model's current
 * FatigueHours, subscribes LoadFatigueHours to the update event and creates a Refresh button,
 * which OnResume puts alone on the shared button bar. A refresh tap is honoured only when at least
 * five minutes have passed since the view model's LastRefreshTime. It then shows the loading row
 * and asks the view model to refresh, and the new hours arrive through the update event. OnDestroy
 * unsubscribes.
 */
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.GenericProtocol.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using exception = System.Exception;
using Resource = MelbeMex.Transport.Mobile.Logistics.Resource;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    /// <summary>
    /// Lists out the driver Fatigue Hours
    /// </summary>
    public class FatigueHourHistoryFragment : Fragment
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(FatigueHourHistoryFragment));
        private readonly FatigueHourHistoryViewModel _viewModel = ServiceContainer.Resolve<FatigueHourHistoryViewModel>();
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        /// <summary>
        /// Read once when the fragment is built; it controls how start times are formatted.
        /// </summary>
        private readonly Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

        private BaseActivity _activity;
        /// <summary>
        /// Created in OnViewCreated and added to the bar in OnResume, which relies on the view
        /// being created before the fragment resumes.
        /// </summary>
        private ButtonsViewModel.Button _refreshButton;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }
        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            _log.Debug("FatigueHourHistoryFragment On Create View");
            return inflater.Inflate(Resource.Layout.ListFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            TextView tvTitle = view.FindViewById<TextView>(Resource.Id.tvTitle);
            tvTitle.Text = "Your fatigue history over the last 2 weeks";

            LinearLayout layHeader = view.FindViewById<LinearLayout>(Resource.Id.layHeader);
            // Header labels go through the row builder so they line up with the start time, work
            // type and location columns.
            AddFutureBreakItem(layHeader, "Start Time", "Type", "Location");

            LoadFatigueHours(_viewModel.FatigueHours);

            // Removing before adding keeps one subscription if the view is created again;
            // OnDestroy removes it.
            _viewModel.OnFatigueHoursUpdated -= LoadFatigueHours;
            _viewModel.OnFatigueHoursUpdated += LoadFatigueHours;

            _refreshButton = new ButtonsViewModel.Button("Refresh", Resource.Drawable.refresh, (sender, e) =>
            {
                RefreshClick();
            }, null);
        }

        public override void OnResume()
        {
            base.OnResume();

            // The bar is cleared first, so on every resume Refresh is the only button shown.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton(_refreshButton, -1);
            });
        }

        private void RefreshClick()
        {
            // Example: with the last refresh at 10:00, a tap at 10:04 is 4 minutes and is silently
            // ignored, while a tap at 10:05 refreshes.
            if ((System.DateTime.Now - _viewModel.LastRefreshTime).TotalMinutes >= 5.0)
            {
                // Passing null replaces the list with the loading row until the update event
                // delivers new hours.
                LoadFatigueHours(null);
                _viewModel.RefreshFatigueHour();
            }
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            _viewModel.OnFatigueHoursUpdated -= LoadFatigueHours;
        }

        private void LoadFatigueHours(List<FatigueHour> fatigueHours)
        {
            // Runs on the UI thread so it works from OnViewCreated, from RefreshClick and from the
            // update event.
            _activity.RunOnUiThread(() =>
            {
                try
                {
                    LinearLayout layList = View.FindViewById<LinearLayout>(Resource.Id.layList);
                    layList.RemoveAllViews();

                    // A null or empty list both show the loading row, so an empty history also
                    // reads "Loading please wait...".
                    if (fatigueHours != null && fatigueHours.Count > 0)
                    {
                        foreach (FatigueHour driverBreak in fatigueHours)
                        {
                            AddFutureBreakItem(
                                layList
                                , driverBreak.StartTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute)
                                , WorkTypeDisplay(driverBreak.Type)
                                , driverBreak.Location);
                        }
                    }
                    else
                    {
                        AddFutureBreakItem(layList, "Loading please wait...", string.Empty, string.Empty);
                    }
                }
                catch (exception e)
                {
                    // Errors are logged and not rethrown, so a failure partway leaves only the
                    // rows added so far.
                    _log.Error(e.Message, e);
                }
            });
        }

        /// <summary>
        /// Maps a work type to its column label, e.g. DualDrivers becomes "2 Up"; any value not
        /// listed falls back to the enum member's name.
        /// </summary>
        private string WorkTypeDisplay(WorkType type)
        {
            switch (type)
            {
                case WorkType.Driving:
                    {
                        return "Driving";
                    }
                case WorkType.DualDrivers:
                    {
                        return "2 Up";
                    }
                case WorkType.NonDrivingWork:
                    {
                        return "Non Driving Work";
                    }
                case WorkType.ShortRest:
                    {
                        return "Short Rest";
                    }
                case WorkType.StationaryRest:
                    {
                        return "Stationary Rest";
                    }
                case WorkType.NonStationaryRest:
                    {
                        return "Non Stationary Rest";
                    }
                default:
                    {
                        return type.ToString();
                    }
            }
        }

        /// <summary>
        /// Despite its name this builds a general three-column row plus a spacer; here the columns
        /// hold start time, work type and location.
        /// </summary>
        private void AddFutureBreakItem(LinearLayout layFutureBreaks, string timeDue, string length, string breakType)
        {
            RelativeLayout layParent = new RelativeLayout(_activity);
            layFutureBreaks.AddView(layParent, LinearLayout.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight);

            layFutureBreaks.AddView(new Space(_activity), LinearLayout.LayoutParams.MatchParent, _activity.ViewModelMain.ListSpacerHeight);

            View viewItem = LayoutInflater.From(_activity).Inflate(Resource.Layout.FatigueListItemLayout, layParent);

            TextView tvTimeDue = viewItem.FindViewById<TextView>(Resource.Id.tvTimeDue);
            TextView tvLength = viewItem.FindViewById<TextView>(Resource.Id.tvLength);
            TextView tvBreakType = viewItem.FindViewById<TextView>(Resource.Id.tvBreakType);

            tvTimeDue.Text = timeDue;
            tvLength.Text = length;
            tvBreakType.Text = breakType;

            _activity.SetGeneralTypeface(tvTimeDue);
            _activity.SetGeneralTypeface(tvLength);
            _activity.SetGeneralTypeface(tvBreakType);
        }
    }
}
