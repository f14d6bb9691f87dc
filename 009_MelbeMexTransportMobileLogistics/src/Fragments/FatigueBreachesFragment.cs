/*
 * Shows the driver's fatigue rule breaches, one row each with local start time, end time and
 * description, under a header row built by the same row method. OnViewCreated draws the view
 * model's current DriverBreaches and subscribes LoadBreaches to the update event, so the list is
 * redrawn whenever new breaches arrive; OnDestroy unsubscribes. A null list is shown as a single
 * loading row, while an empty list leaves the list blank.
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
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using exception = System.Exception;
using Resource = MelbeMex.Transport.Mobile.Logistics.Resource;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
	/// <summary>
	/// Lists the driver's breaches of the fatigue rules
	/// </summary>
	public class FatigueBreachesFragment : Fragment
	{
		private readonly ILog _log = LogManager.GetLogger(typeof(FatigueBreachesFragment));
		private readonly FatigueBreachesViewModel _viewModel = ServiceContainer.Resolve<FatigueBreachesViewModel>();
		/// <summary>
		/// Read once when the fragment is built; it controls how breach times are formatted.
		/// </summary>
		private readonly Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;
		private BaseActivity _activity;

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
			_log.Debug("FatigueBreachesFragment On Create View");
			return inflater.Inflate(Resource.Layout.ListFragmentLayout, container, false);
		}

		public override void OnViewCreated(View view, Bundle savedInstanceState)
		{
			// Initialize the View
			base.OnViewCreated(view, savedInstanceState);

			TextView tvTitle = view.FindViewById<TextView>(Resource.Id.tvTitle);
			tvTitle.Text = "Your breaches of the fatigue rules over the last 2 weeks";

			LinearLayout layHeader = view.FindViewById<LinearLayout>(Resource.Id.layHeader);
			// The header uses the same row builder as the data rows, so headings line up with the
			// columns.
			AddBreachItem(layHeader, "Start Time", "End Time", "Breach");

			LoadBreaches(_viewModel.DriverBreaches);

			// Removing before adding keeps one subscription if the view is created again;
			// OnDestroy removes it.
			_viewModel.OnFatigueBreachesUpdated -= LoadBreaches;
			_viewModel.OnFatigueBreachesUpdated += LoadBreaches;
		}

		public override void OnResume()
		{
			base.OnResume();

			ServiceContainer.Resolve<ButtonsViewModel>().ButtonsVisible = false;
		}

		public override void OnDestroy()
		{
			base.OnDestroy();

			_viewModel.OnFatigueBreachesUpdated -= LoadBreaches;
		}


		private void LoadBreaches(List<DriverBreach> breaks)
		{
			// The work runs on the UI thread, so the same method serves both the direct call in
			// OnViewCreated and the update event.
			_activity.RunOnUiThread(() =>
			{
				try
				{
					LinearLayout layList = View.FindViewById<LinearLayout>(Resource.Id.layList);
					layList.RemoveAllViews();
					
					// Null stands for not loaded yet and shows the loading row; an empty list adds
					// no rows at all.
					if (breaks != null)
					{
						foreach (DriverBreach driverBreak in breaks)
						{
							// Each time is converted to local time and then formatted for the
							// locality as short day, month, year, hour and minute.
							AddBreachItem(
								layList
								,driverBreak.StartBreach.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute)
								,driverBreak.EndBreach.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute)
								,driverBreak.Description);
						}
					}
					else
					{
						AddBreachItem(layList, "Loading please wait...", string.Empty, string.Empty);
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
		/// Builds one list row with a trailing spacer. The row layout's view ids are named for
		/// breaks, so here the start time goes in tvTimeDue, the end time in tvLength and the
		/// description in tvBreakType.
		/// </summary>
		private void AddBreachItem(LinearLayout layDriverBreaches, string startTime, string endTime, string description)
		{
			RelativeLayout layParent = new RelativeLayout(_activity);
			layDriverBreaches.AddView(layParent, LinearLayout.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight);

			layDriverBreaches.AddView(new Space(_activity), LinearLayout.LayoutParams.MatchParent, _activity.ViewModelMain.ListSpacerHeight);

			View viewItem = LayoutInflater.From(_activity).Inflate(Resource.Layout.FatigueListItemLayout, layParent);

			TextView tvTimeDue = viewItem.FindViewById<TextView>(Resource.Id.tvTimeDue);
			TextView tvLength = viewItem.FindViewById<TextView>(Resource.Id.tvLength);
			TextView tvBreakType = viewItem.FindViewById<TextView>(Resource.Id.tvBreakType);

			tvTimeDue.Text = startTime;
			tvLength.Text = endTime;
			tvBreakType.Text = description;

			_activity.SetGeneralTypeface(tvTimeDue);
			_activity.SetGeneralTypeface(tvLength);
			_activity.SetGeneralTypeface(tvBreakType);
		}
	}
}
