/*
 * Lists the log entries of the currently selected defect report, with the entry's local time and
 * event type as the title and its user as the detail line. The rows come straight from the shared
 * DefectReportViewModel's SelectedDefectLogs. The fragment listens to that view model only between
 * OnResume and OnPause, and it rebuilds the list when the defect list or the selected defect
 * changes.
 */
using System.Collections.Generic;
using Android.Widget;
using Android.Views;
using Android.Graphics.Drawables;
using System.ComponentModel;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.DefectReport
{
    public class DefectLogsFragment : GenericListFragment<Data.DefectReport.DefectLog>
    {
        readonly DefectReportViewModel _defectReportViewModel = ServiceContainer.Resolve<DefectReportViewModel>();
        /// <summary>
        /// The locality is read once, when the fragment instance is created, and every row's
        /// timestamp is formatted with it.
        /// </summary>
        Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;


        protected override int ListViewItemResourceID
        {
            get { return Resource.Layout.GenericTitleDetailItemLayout; }
        }

        protected override IList<Data.DefectReport.DefectLog> ListViewItems
        {
            get { return _defectReportViewModel.SelectedDefectLogs; }
        }

        protected override string Title
        {
            get { return "DEFECT LOGS"; }
        }

        protected override void InitialiseItemView(View view)
        {
            // Each row's trailing image is set to the "nothing" drawable, so rows show no forward
            // arrow, and tapping one leads nowhere.
            var nextButton = view.FindViewById<ImageView>(Resource.Id.nextButton);
            nextButton.SetImageResource(Resource.Drawable.nothing);
        }

        protected override void UpdateItemViewValue(Data.DefectReport.DefectLog item, View view)
        {
            var listItemTitle = view.FindViewById<TextView>(Resource.Id.listItemTitle);
            var listItemDetails = view.FindViewById<TextView>(Resource.Id.listItemDetails);
            // The stored timestamp goes through ToLocalTime before formatting, so the title shows
            // device-local time as short day, month, year, hour and minute, followed by the event
            // type's description.
            listItemTitle.Text = $"{item.TimeStamp.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute)} - {item.EventType.GetDescription()}";
            listItemDetails.Text = $"{item.User}";
        }

        protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
           
        }

        public override void OnPause()
        {
            // Unsubscribing here pairs with the subscription in OnResume, so a paused fragment
            // gets no property-change callbacks and one handler is never added twice.
            _defectReportViewModel.PropertyChanged -= _defectReportViewModel_PropertyChanged;

            base.OnPause();
        }

        public override void OnResume()
        {
            base.OnResume();

            // Subscribing after base.OnResume means the list the base class built is already in
            // place before any change notification can rebuild it.
            _defectReportViewModel.PropertyChanged += _defectReportViewModel_PropertyChanged;
        }

        void _defectReportViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(DefectReportViewModel.Defects):
                case nameof(DefectReportViewModel.SelectedDefect):
                    // PropertyChanged may be raised off the UI thread, so the adapter is rebuilt
                    // through RunOnUiThread.
                    Activity.RunOnUiThread(() => InitialiseAdapter());
                    break;
            }
        }
    }
}
