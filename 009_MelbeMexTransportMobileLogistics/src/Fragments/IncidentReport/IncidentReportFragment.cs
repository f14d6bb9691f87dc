/*
 * Shows the incident selected in the shared incident report view model as a table of label and
 * value rows, and offers Logs, Questions and Notes buttons that replace the activity's content
 * with the matching incident screen. The table is filled once in OnViewCreated. It is cleared and
 * refilled whenever the view model reports a change to SelectedIncident, and the fragment listens
 * for that only between OnResume and OnPause. The three buttons are built in OnViewCreated, which
 * runs before OnResume, so they already exist when UpdateButtons hands them to the shared button
 * bar.
 */
using System;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.IncidentReport;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.IncidentReport
{
    public class IncidentReportFragment : Fragment
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(IncidentReportFragment));

        protected TextView _tvTitle;
        protected TableLayout _table;
        /// <summary>
        /// The button bar view model comes from the service container and other screens change it
        /// too, so this fragment puts its own buttons back on every resume.
        /// </summary>
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly IncidentReportViewModel _incidentReportViewModel = ServiceContainer.Resolve<IncidentReportViewModel>();

        private ButtonsViewModel.Button _logsButton;
        private ButtonsViewModel.Button _notesButton;
        private ButtonsViewModel.Button _questionButton;
        /// <summary>
        /// Evaluated on each access, so it follows the current host; it is null while detached or
        /// when the host is not a BaseActivity.
        /// </summary>
        private BaseActivity _activity => Activity as BaseActivity;
        /// <summary>
        /// Read once, when the fragment is constructed; every date row in UpdateGUI is formatted
        /// with this locality.
        /// </summary>
        private Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.GenericTableFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // The table is looked up in this fragment's own view.
            _table = view.FindViewById<TableLayout>(Resource.Id.detailsTable);
            _tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _activity.SetTitleTypeface(_tvTitle);
            _tvTitle.Text = "INCIDENT REPORT";

            // Each handler ignores sender and args and only navigates to the matching incident
            // screen.
            _logsButton = new ButtonsViewModel.Button(
                   "Logs",
                   Resource.Drawable.history,
                   (sender,e) => LogsClick());
            _notesButton = new ButtonsViewModel.Button(
                  "Notes",
                  Resource.Drawable.document,
                  (sender, e) => NotesClick());
            _questionButton = new ButtonsViewModel.Button(
                   "Questions",
                   Resource.Drawable.message,
                   (sender, e) => QuestionClick());



            // First fill of the table; later fills go through the property change handler, which
            // clears the table first.
            UpdateGUI();
        }

       

        public override void OnResume()
        {
            base.OnResume();

            // Subscribing here and unsubscribing in OnPause keeps a hidden fragment from
            // rebuilding its table; the two must stay paired or the handler runs more than once
            // per change.
            _incidentReportViewModel.PropertyChanged += _incidentReportViewModel_PropertyChanged;

            UpdateButtons();
        }

        public override void OnPause()
        {
            _incidentReportViewModel.PropertyChanged -= _incidentReportViewModel_PropertyChanged;
            base.OnPause();
        }

        private void _incidentReportViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "SelectedIncident":
                    // The event may be raised off the UI thread, so views are only touched inside
                    // RunOnUiThread; without RemoveAllViews the new rows would be appended below
                    // the old ones.
                    Activity.RunOnUiThread(() =>
                    {
                        _table.RemoveAllViews();
                        UpdateGUI();
                    });
                    break;

                

                default:
                    break;
            }
        }

        private void UpdateButtons()
        {
            // Clearing before adding leaves exactly these three buttons in the bar, in the order
            // Logs, Questions, Notes.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButtons(_logsButton, _questionButton, _notesButton);
            });
        }

        /// <summary>
        /// Swaps in the logs screen under the tag "IncidentLogs"; the notes and questions handlers
        /// below work the same way with their own fragment and tag.
        /// </summary>
        private void LogsClick()
        {
            Activity.RunOnUiThread(() =>
            {
                (Activity as BaseActivity).ReplaceContentFragment(
                   new IncidentLogsFragment(),
                   "IncidentLogs"
                    );
            });
        }

        private void NotesClick()
        {
            Activity.RunOnUiThread(() =>
            {
                (Activity as BaseActivity).ReplaceContentFragment(
                   new IncidentNotesFragment(),
                   "IncidentNotes"
                    );
            });
        }

        private void QuestionClick()
        {
            Activity.RunOnUiThread(() =>
            {
                (Activity as BaseActivity).ReplaceContentFragment(
                   new IncidentQuestionAnswerFragment(),
                   "IncidentAnswers"
                    );
            });
        }

        void UpdateGUI()
        {
            // With no selected incident no rows are added, and the empty table is still styled at
            // the end.
            Incident selectedIncident = _incidentReportViewModel.SelectedIncident;

            if (selectedIncident != null)
            {
                AddTableRow("Type", selectedIncident.IncidentType);
            
                // A positive AssetUniqueKey decides the asset lookup on its own: with key 42 and
                // no asset whose id is 42, no Asset row is shown and the vehicle fallback is not
                // tried; a null or 0 key falls through to the vehicle branch.
                if (selectedIncident.AssetUniqueKey != null && selectedIncident.AssetUniqueKey.Value > 0)
                {
                    var asset = ServiceContainer.Resolve<TrackableAssetsViewModel>().Assets.FirstOrDefault(a => a.AssetUniqueId == selectedIncident.AssetUniqueKey.Value);
                    if (asset != null)
                        AddTableRow("Asset", asset.Name);
                }
                else if (selectedIncident.VehicleID != null)
                {
                    // For example FleetID 3 and VehicleID 17 match only an asset with SlaveFleetId
                    // 3 and SlaveVehicleId 17; a VehicleID of 0 or less adds no Asset row.
                    if (selectedIncident.VehicleID.Value > 0 && selectedIncident.FleetID != null)
                    {
                        // Matches on both fleet and vehicle id. Skipped when FleetID is null.
                        var asset = ServiceContainer.Resolve<TrackableAssetsViewModel>().Assets.FirstOrDefault(a => a.SlaveFleetId == selectedIncident.FleetID.Value && a.SlaveVehicleId == selectedIncident.VehicleID.Value);
                        if (asset != null) AddTableRow("Asset", asset.Name);
                        
                    }
                }

                // The three dates are converted to local time and formatted with the short day,
                // month, year, hour and minute pattern for the locality.
                AddTableRow("Status", selectedIncident.Status);
                AddTableRow("Incident Time", selectedIncident.IncidentTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute));
                AddTableRow("Reported On", selectedIncident.ReportTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute));
                AddTableRow("Last Updated", selectedIncident.LastUpdated.ToLocalTime().ToLocalString(locality,DateTimeFormatType.ShortDayMonthYearHourMinute));

                // Created By appears only for a non-null driver, and Description only when it has
                // visible text, so an empty or whitespace description adds no row.
                if (selectedIncident.Driver != null)
                {
                    AddTableRow("Created By", selectedIncident.Driver);
                }

                if (!string.IsNullOrWhiteSpace(selectedIncident.Description))
                {
                    AddTableRow("Description", selectedIncident.Description);
                }
            }

            // Runs after all rows are added so the typeface from settings also reaches the new
            // rows.
            _activity.SetTypefaceToSettings(_table);
        }

        /// <summary>
        /// Appends one row holding a label view and a value view, each with a right margin of 10
        /// and a bottom margin of 25; a null value shows as empty text, any other value as its
        /// ToString.
        /// </summary>
        protected void AddTableRow(string label, object value, SafeJourneyViewModel.DeclareStep step = SafeJourneyViewModel.DeclareStep.None)
        {
            // Views are created against the host activity, so the fragment must be attached when
            // rows are added.
            TableRow tableRow = new TableRow(Activity)
            {
                LayoutParameters = new TableRow.LayoutParams()
                {
                    BottomMargin = 25
                }
            };

            TextView tvLabel = new TextView(Activity)
            {
                Text = label
            };
            var tvLabelLP = new TableRow.LayoutParams
            {
                RightMargin = 10,
                BottomMargin = 25
            };
            tvLabel.LayoutParameters = tvLabelLP;
            tableRow.AddView(tvLabel);

            TextView tvValue = new TextView(Activity)
            {
                Text = value == null ? string.Empty : value.ToString()
            };
            var tvValueLP = new TableRow.LayoutParams
            {
                RightMargin = 10,
                BottomMargin = 25
            };
            tvValue.LayoutParameters = tvValueLP;
            tableRow.AddView(tvValue);

            _table.AddView(tableRow);
        }
    }
}
