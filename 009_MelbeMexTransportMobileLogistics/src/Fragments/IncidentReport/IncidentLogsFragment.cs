/*
 * Shows the selected incident's log entries as a read-only list, one row per IncidentLog taken
 * from the shared IncidentReportViewModel. Each row's title combines the local-time timestamp with
 * the event type description, and its detail line shows the user. While the fragment is resumed it
 * listens for a SelectedIncident change and rebuilds the adapter on the UI thread, so the list
 * follows whichever incident the view model selects.
 */
using Android.Graphics;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Data.IncidentReport;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using System.Collections.Generic;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.IncidentReport
{
	public class IncidentLogsFragment : GenericListFragment<IncidentLog>
	{
		private readonly IncidentReportViewModel _incidentReportViewModel = Utilities.ServiceContainer.Resolve<IncidentReportViewModel>();
		
		protected override int ListViewItemResourceID => Resource.Layout.GenericTitleDetailItemLayout;

		protected override IList<IncidentLog> ListViewItems => _incidentReportViewModel.SelectedIncidentLogs;

		protected override string Title => "INCIDENT LOGS";

		/// <summary>
		/// Locality is read once when the fragment is constructed and sets the date format of every
		/// row.
		/// </summary>
		Data.Locality locality = Utilities.ServiceContainer.Resolve<StatusBarViewModel>().Locality;

		protected override void InitialiseItemView(View view)
		{
			var nextButton = view.FindViewById<ImageView>(Resource.Id.nextButton);
			// Replaces the row's arrow image with the nothing drawable, since tapping a log entry
			// has no action.
			nextButton.SetImageResource(Resource.Drawable.nothing);
		}

		protected override void UpdateItemViewValue(IncidentLog item, View view)
		{
			var time = view.FindViewById<TextView>(Resource.Id.listItemTitle);
			var eventType = view.FindViewById<TextView>(Resource.Id.listItemDetails);
			time.Text = string.Format("{0} - {1}", item.TimeStamp.ToLocalTime().ToLocalString(locality, Utilities.DateTimeFormatType.ShortDayMonthYearHourMinute), 
			             item.EventType.GetDescription());
			eventType.Text = item.User;
		}

		protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
		}

		public override void OnPause()
		{
			_incidentReportViewModel.PropertyChanged -= _incidentReportViewModel_PropertyChanged;
			base.OnPause();
		}

		public override void OnResume()
		{
			base.OnResume();
			_incidentReportViewModel.PropertyChanged += _incidentReportViewModel_PropertyChanged;
		}

		private void _incidentReportViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			string propertyName = e.PropertyName;
			if (propertyName == "SelectedIncident")
			{
				Activity.RunOnUiThread(() => InitialiseAdapter());
			}

		}
	}
}
