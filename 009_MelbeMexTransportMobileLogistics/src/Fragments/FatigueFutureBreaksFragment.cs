/*
 * Lists the driver's next suggested breaks, one row each with due time, length and break type,
 * under a header row built by the same row method. OnViewCreated draws the view model's current
 * FutureBreaks and subscribes LoadFutureBreaks to the update event, so the list is redrawn on the
 * UI thread whenever the view model reports new breaks; OnDestroy unsubscribes. Both a null and an
 * empty list show a single loading row.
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
	/// Lists out the next breaks that need to be taken
	/// </summary>
	public class FatigueFutureBreaksFragment : Fragment
	{
		private readonly ILog _log = LogManager.GetLogger(typeof(FatigueFutureBreaksFragment));
		private readonly FatigueFutureBreaksViewModel _viewModel = ServiceContainer.Resolve<FatigueFutureBreaksViewModel>();
		/// <summary>
		/// Read once when the fragment is built; it controls how due times are formatted.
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
			_log.Debug("FatigueFutureBreaksFragment On Create View");
			return inflater.Inflate(Resource.Layout.ListFragmentLayout, container, false);
		}

		public override void OnViewCreated(View view, Bundle savedInstanceState)
		{
			base.OnViewCreated(view, savedInstanceState);
			
			TextView tvTitle = view.FindViewById<TextView>(Resource.Id.tvTitle);
			tvTitle.Text = "Your suggested breaks (* denotes continuous break)";

			LinearLayout layHeader = view.FindViewById<LinearLayout>(Resource.Id.layHeader);
			// Header labels go through the row builder so they line up with the data columns.
			AddFutureBreakItem(layHeader, "Time Due", "Length", "Type");

			LoadFutureBreaks(_viewModel.FutureBreaks);

			// Removing before adding keeps one subscription if the view is created again;
			// OnDestroy removes it.
			_viewModel.OnFatigueFutureBreaksUpdated -= LoadFutureBreaks;
			_viewModel.OnFatigueFutureBreaksUpdated += LoadFutureBreaks;
		}

		public override void OnDestroy()
		{
			base.OnDestroy();

			_viewModel.OnFatigueFutureBreaksUpdated -= LoadFutureBreaks;
		}

		public override void OnResume()
		{
			base.OnResume();

			// This screen has no buttons of its own, so the shared button bar is hidden.
			ServiceContainer.Resolve<ButtonsViewModel>().ButtonsVisible = false;
		}

		private void LoadFutureBreaks(List<DriverBreak> breaks)
		{
			// Runs on the UI thread so it works both from OnViewCreated and from the update event.
			_activity.RunOnUiThread(() =>
			{
				try
				{
					LinearLayout layList = View.FindViewById<LinearLayout>(Resource.Id.layList);
					layList.RemoveAllViews();
					
					// A null or empty list both show the loading row, so a driver with no
					// suggested breaks also sees "Loading please wait...".
					if (breaks != null && breaks.Count > 0)
					{
						foreach (DriverBreak driverBreak in breaks)
						{
							// The length text gets a trailing "*" for a continuous break, matching
							// the legend in the title.
							AddFutureBreakItem(
								layList
								,driverBreak.StartBreak.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute)
								,driverBreak.IsContinuousBreak? FatigueModel.GetBreakTextShort(driverBreak.BreakLength)+"*" : FatigueModel.GetBreakTextShort(driverBreak.BreakLength)
								,FatigueModel.GetBreakTypeText(driverBreak.BreakType));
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
		/// Builds one three-column row plus a spacer of ListSpacerHeight below it, and applies the
		/// general typeface to each column.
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
