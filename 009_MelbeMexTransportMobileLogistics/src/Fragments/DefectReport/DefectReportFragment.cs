/*
 * Shows a label/value table describing the view model's selected defect, with buttons opening the
 * logs, notes and question-answer screens. The table is built in OnViewCreated. While resumed, it
 * is cleared and rebuilt on the UI thread whenever "Defects" or "SelectedDefect" change. The three
 * buttons are created in OnViewCreated and placed in the button view model by OnResume. Android
 * runs OnViewCreated before OnResume, so the buttons exist when added. The asset row falls back
 * through the defect's own asset text, then the current profile's vehicle, then a matching
 * trackable asset.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using System;
using System.ComponentModel;
using System.Linq;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.DefectReport
{
    using global::MelbeMex.Transport.GenericProtocol.Logistics;
    using global::MelbeMex.Transport.Mobile.Logistics.Activities;
    using global::MelbeMex.Transport.Mobile.Logistics.Data;
    using global::MelbeMex.Transport.Mobile.Logistics.Services;
    using global::MelbeMex.Transport.Mobile.Logistics.Utilities;
    using global::MelbeMex.Transport.Mobile.Logistics.ViewModels;
    using static global::MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel;
    using global::MelbeMex.Sys.Services;

    public class DefectReportFragment : Fragment
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(DefectReportFragment));
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly DefectReportViewModel _defectReportViewModel = ServiceContainer.Resolve<Transport.Mobile.Logistics.ViewModels.DefectReportViewModel>();
        /// <summary>
        /// Read once when the fragment is constructed and used to format the creation time.
        /// </summary>
        private Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;
        protected TextView _tvTitle;
        protected TableLayout _table;
        /// <summary>
        /// Evaluated on each access; the `as` cast yields null when the host activity is not a
        /// BaseActivity.
        /// </summary>
        private BaseActivity _activity => Activity as BaseActivity;
        private Transport.Mobile.Logistics.ViewModels.ButtonsViewModel.Button _logsButton;
        private Transport.Mobile.Logistics.ViewModels.ButtonsViewModel.Button _notesButton;
        private Transport.Mobile.Logistics.ViewModels.ButtonsViewModel.Button _questionButton;

        public DefectReportFragment()
        {
        }


        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Passing false leaves attaching the inflated view to the fragment machinery.
            return inflater.Inflate(Resource.Layout.GenericTableFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // The table is looked up in this fragment's own view.
            _table = view.FindViewById<TableLayout>(Resource.Id.detailsTable);

            // Reads through the fragment's View property, which at this point is the view just
            // inflated.
            _tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _activity.SetTitleTypeface(_tvTitle);
            _tvTitle.Text = "DEFECT REPORT";


            // Each handler only forwards to a click method that swaps the content fragment.
            _logsButton = new Button("Logs", Resource.Drawable.history, new EventHandler((sender, e) => { LogsClick(); }));
            _notesButton = new Button("Notes", Resource.Drawable.document, new EventHandler((sender, e) => { NotesClick(); }));
            _questionButton = new Button("Questions", Resource.Drawable.message, new EventHandler((sender, e) => { QuestionClick(); }));

            // Fills the table once for the defect selected when the view is created.
            UpdateGUI();
        }

        public override void OnResume()
        {
            base.OnResume();
            // Subscribed only while resumed; OnPause removes the same handler.
            _defectReportViewModel.PropertyChanged += _defectReportViewModel_PropertyChanged;
            // Re-adds this screen's buttons on every resume, replacing those left by whichever
            // screen was shown before.
            UpdateButtons();
        }
        public override void OnPause()
        {
            _defectReportViewModel.PropertyChanged -= _defectReportViewModel_PropertyChanged;
            base.OnPause();
        }

        private void _defectReportViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Defects":
                case "SelectedDefect":
                    {
                        Activity.RunOnUiThread(() =>
                        {
                            // AddTableRow only appends, so without this clear a change
                            // notification would duplicate every row.
                            _table.RemoveAllViews();
                            UpdateGUI();
                        });

                        break;
                    }
            }
        }

        private void UpdateButtons()
        {
            _buttonsViewModel.RefreshUI(new Action(() =>
            {
                // Clearing first ensures the bar ends with exactly Logs, Questions and Notes, in
                // that order.
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButtons(_logsButton, _questionButton, _notesButton);
            }));
        }

        private void LogsClick()
        {
            // Each click replaces the content on the UI thread with a new screen, tagged
            // "DefectLogs", "DefectNotes" or "DefectAnswers".
            Activity.RunOnUiThread(() =>
            {
                var fragment = new DefectLogsFragment();
                (Activity as BaseActivity).ReplaceContentFragment(fragment, "DefectLogs");
            });
        }

        private void NotesClick()
        {
            Activity.RunOnUiThread(() =>
            {
                var fragment = new DefectNotesFragment();
                (Activity as BaseActivity).ReplaceContentFragment(fragment, "DefectNotes");
            });
        }

        private void QuestionClick()
        {
            Activity.RunOnUiThread(() =>
            {
                var fragment = new DefectQuestionAnswerFragment();
                (Activity as BaseActivity).ReplaceContentFragment(fragment, "DefectAnswers");
            });
        }

        private void UpdateGUI()
        {
            var defect = _defectReportViewModel.SelectedDefect;
            // With no selected defect no rows are added, though the typeface step below still
            // runs.
            if (defect != null)
            {
                AddTableRow("Type", defect.DefectType);


                // Asset choice example: with an empty Asset, a defect whose fleet and vehicle ids
                // equal the current profile's shows the profile's display name, or "Unknown Asset"
                // if that is empty. Any other defect is matched against trackable assets by slave
                // fleet and vehicle ids.
                if (!string.IsNullOrEmpty(defect.Asset))
                {
                    AddTableRow("Asset", defect.Asset);
                }
                else if (defect.FleetID == ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentFleetId && defect.VehicleID == ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentUnitId)
                {
                    var profile = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
                    AddTableRow("Asset", !string.IsNullOrEmpty(profile.VehicleDisplayName) ? profile.VehicleDisplayName : "Unknown Asset");
                }
                else
                {
                    var trackableAssets = ServiceContainer.Resolve<TrackableAssetsViewModel>().Assets;
                    // The first matching asset wins; with no match the row reads "Unknown Asset".
                    var trackableAsset = trackableAssets.FirstOrDefault(a => a.SlaveFleetId == defect.FleetID && a.SlaveVehicleId == defect.VehicleID);
                    AddTableRow("Asset", trackableAsset != null ? trackableAsset.Name : "Unknown Asset");
                }

                AddTableRow("Status", defect.Status.GetDescription());
                // An empty or null severity is shown as "Not Specified".
                AddTableRow("Severity", string.IsNullOrEmpty(defect.Severity) ? "Not Specified" : defect.Severity);
                // Every flag set in the assessment result is described, joined by ", ".
                AddTableRow("Assessment Result", defect.AssesmentResult.GetFlagDescription(", "));


                // The creation time is optional; when present it is converted to local time and
                // formatted with the captured locality.
                if (defect.CreateTime != null)
                {
                    AddTableRow("Created On", defect.CreateTime.Value.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute));
                }

                // Rows for driver and comment are omitted entirely when their values are missing,
                // so the table length varies by defect.
                if (defect.Driver != null)
                {
                    AddTableRow("Created By", defect.Driver);
                }

                if (!string.IsNullOrWhiteSpace(defect.Description))
                {
                    AddTableRow("Comment", defect.Description);
                }
            }

            // Applied after all rows are added, so the typeface setting reaches every label and
            // value just created.
            _activity.SetTypefaceToSettings(_table);
        }

        /// <summary>
        /// Appends one row of two text views, label then value, each with a right margin of 10 and
        /// a bottom margin of 25. A null value shows as an empty string; any other value shows
        /// through ToString. For example, ("Severity", "High") appends a row reading Severity |
        /// High.
        /// </summary>
        protected void AddTableRow(string label, object value, SafeJourneyViewModel.DeclareStep step = SafeJourneyViewModel.DeclareStep.None)
        {
            TableRow tableRow = new TableRow(Activity);
            tableRow.LayoutParameters = new TableRow.LayoutParams() { BottomMargin = 25 };

            TextView labelTextView = new TextView(Activity) { Text = label };
            labelTextView.LayoutParameters = new TableRow.LayoutParams() { RightMargin = 10, BottomMargin = 25 };

            tableRow.AddView(labelTextView);

            TextView valueTextView = new TextView(Activity) { Text = value == null ? string.Empty : value.ToString() };
            valueTextView.LayoutParameters = new TableRow.LayoutParams() { RightMargin = 10, BottomMargin = 25 };

            tableRow.AddView(valueTextView);

            _table.AddView(tableRow);
        }
    }
}
