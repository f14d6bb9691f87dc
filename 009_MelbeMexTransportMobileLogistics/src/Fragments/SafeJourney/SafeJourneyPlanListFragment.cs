/*
 * Shows the safe journey plans from SafeJourneyViewModel in a list and opens the plan screen for
 * the one tapped. OnViewCreated binds an adapter to the view model's SafeJourneyPlanList and hands
 * row building to Adapter_GetView. A tap stores the chosen plan as SelectedSJP, resets the declare
 * step and replaces this fragment with SafeJourneyPlanFragment. Between OnResume and OnPause the
 * fragment listens to the view model, refills the adapter on the UI thread when the plan data
 * changes, and keeps the shared buttons hidden.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using System.Text;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.SafeJourney
{
	public class SafeJourneyPlanListFragment : Fragment
	{
		private static readonly ILog _log = LogManager.GetLogger(typeof(SafeJourneyPlanListFragment));
		private ListView _listView;
		private GenericArrayAdapter<SafeJourneyPlan> _adapter;
		
		/// <summary>
		/// Null when the hosting activity is not a BaseActivity; every call made through this
		/// property assumes it is one.
		/// </summary>
		private BaseActivity _activity { get { return Activity as BaseActivity; } }

		private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
		private readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
		private readonly SafeJourneyViewModel _safeJourneyViewModel = ServiceContainer.Resolve<SafeJourneyViewModel>();

		public SafeJourneyPlanListFragment()
		{
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState); // Must be first
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return inflater.Inflate(Resource.Layout.SafeJourneyPlanListFragmentLayout, container, false);
		}

		public override void OnViewCreated(View view, Bundle savedInstanceState)
		{
			base.OnViewCreated(view, savedInstanceState);

			_listView = View.FindViewById<ListView>(Resource.Id.listView);

			TextView tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
			_activity.SetTitleTypeface(tvTitle);

			_listView.ItemClick += ListView_ItemClick;

			// The adapter starts from whatever SafeJourneyPlanList holds at this point; later
			// changes reach it only through UpdateSafeJourneyPlanList.
			_adapter = new GenericArrayAdapter<SafeJourneyPlan>(Activity, Resource.Layout.GenericTitleDetailItemLayout, _safeJourneyViewModel.SafeJourneyPlanList);
			// Each row is styled with the activity's general typeface and filled in by
			// Adapter_GetView.
			_adapter.SetTypefaceHandler = (v) => { _activity.SetGeneralTypeface(v); };
			_adapter.GetViewHandler = Adapter_GetView;
			_listView.Adapter = _adapter;
		}

		void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			// A null item at the tapped position is ignored and the screen stays as it is.
			SafeJourneyPlan sjp = _adapter.GetItem(e.Position);

			if (sjp != null)
			{
				_safeJourneyViewModel.SelectedSJP = sjp;
				DisplaySelectedSJP();
			}
		}

		View Adapter_GetView(int position, View convertView, ViewGroup parent)
		{
			View row = convertView;

			// A recycled row is reused as it is; a new row is inflated only when the list has none
			// to offer.
			if (row == null)
			{
				row = ((LayoutInflater)Activity.GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.GenericTitleDetailItemLayout, parent, false);
			}

			SafeJourneyPlan safeJourneyPlan = _adapter.GetItem(position);

			// With no plan at this position the row comes back unfilled, so a recycled row keeps
			// its earlier text.
			if (safeJourneyPlan == null)
			{
				return row;
			}

			TextView tvTitle = row.FindViewById<TextView>(Resource.Id.listItemTitle);
			TextView tvDetails = row.FindViewById<TextView>(Resource.Id.listItemDetails);

			// The title is the start and end estimates, converted to local time and formatted for
			// the status bar's locality, joined as "<start> - <end>".
			tvTitle.Text = String.Format("{0} - {1}",
				Utility.ToLocalString(safeJourneyPlan.StartEstimate.ToLocalTime(), ServiceContainer.Resolve<StatusBarViewModel>().Locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond),
				Utility.ToLocalString(safeJourneyPlan.EndEstimate.ToLocalTime(), ServiceContainer.Resolve<StatusBarViewModel>().Locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));

			// Builds up to three lines: "Status: ..." always, then "Start: ..." and "End: ..."
			// only for addresses that are present. With only a delivery address, the End line
			// follows the Status line directly.
			StringBuilder detailsStringBuilder = new StringBuilder();
			detailsStringBuilder.AppendFormat("Status: {0}", safeJourneyPlan.StatusDisplayString);
			detailsStringBuilder.AppendLine();

			if (safeJourneyPlan.PickupAddress != null)
			{
				detailsStringBuilder.AppendFormat("Start: {0}", safeJourneyPlan.PickupAddress.DispayName);
				detailsStringBuilder.AppendLine();
			}

			if (safeJourneyPlan.DeliveryAddress != null)
			{
				detailsStringBuilder.AppendFormat("End: {0}", safeJourneyPlan.DeliveryAddress.DispayName);
			}

			tvDetails.Text = detailsStringBuilder.ToString();

			ImageView ivStatus = row.FindViewById<ImageView>(Resource.Id.icon);
			// Every row shows the same sjp icon, whatever the plan's status.
			ivStatus.SetImageResource(Resource.Drawable.sjp);

			return row;
		}

		public override void OnResume()
		{
			base.OnResume();
			// Subscribing here and unsubscribing in OnPause keeps the handler from running while
			// the fragment is not visible. It also stops the handler being attached twice across
			// resumes.
			_safeJourneyViewModel.PropertyChanged += SafeJourneyViewModel_PropertyChanged;
			ServiceContainer.Resolve<ButtonsViewModel>().ButtonsVisible = false;
		}

		public override void OnPause()
		{
			_safeJourneyViewModel.PropertyChanged -= SafeJourneyViewModel_PropertyChanged;
			base.OnPause();
		}

		private void DisplaySelectedSJP()
		{
			Activity.RunOnUiThread(() =>
				{
					if (_safeJourneyViewModel.SelectedSJP != null)
					{
						// Resetting the step to None before the swap means the plan screen opens
						// without a declare step left over from earlier.
						_safeJourneyViewModel.SJPDeclareStep = SafeJourneyViewModel.DeclareStep.None;
						_activity.ReplaceContentFragment(new SafeJourneyPlanFragment(), "SafeJourneyPlan");
					}
				}
			);
		}

		private void UpdateSafeJourneyPlanList(List<SafeJourneyPlan> SafeJourneyPlans)
		{
			// The adapter is changed only on the UI thread, whichever thread raised the property
			// change. Exceptions are logged and swallowed, so a failed refresh leaves the screen
			// running.
			this.Activity.RunOnUiThread(new Action(() =>
				{
					try
					{
						_adapter.Clear();

						// A null list leaves the adapter empty after the Clear.
						if (SafeJourneyPlans != null)
						{
							_adapter.AddAll(SafeJourneyPlans);
						}
					}
					catch (Exception ex)
					{
						_log.Error(ex.Message, ex);
					}
				}
			));
				
		}
		private void SafeJourneyViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				// Only these two property names refresh the list; every other change is ignored.
				case "SafeJourneyModel":
				case "SafeJourneyPlan":
					UpdateSafeJourneyPlanList(_safeJourneyViewModel.SafeJourneyPlanList);
					break;
				default:
					break;
			}
		}
	}
}
