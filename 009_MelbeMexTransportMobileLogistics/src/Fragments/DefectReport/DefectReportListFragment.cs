/*
 * Lists defect reports from a shared view model, newest first, and drives the defect-creation flow
 * by swapping content fragments. On resume, LoadQuestionType routes on the view model's
 * QuestionType: to a question fragment, to the defect-questions fragment, or to a forced logout.
 * It then subscribes to PropertyChanged so the list rebuilds when Defects or SelectedDefect
 * change, and unsubscribes on pause. The New Defect button sets the asset question and starts the
 * flow. Tapping a row copies that defect, its logs and its answers into the view model, then opens
 * the defect detail fragment.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using System.Collections.Generic;
using System.Linq;
using MelbeMex.Transport.Mobile.Logistics.Data.DefectReport;
using System.ComponentModel;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.DefectReport
{
    public class DefectReportListFragment : GenericListFragment<Data.DefectReport.Defect>
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(DefectReportListFragment));
        /// <summary>
        /// Resolved from the service container when the fragment is built; this one view model
        /// holds the question step, the selected defect and the defect list.
        /// </summary>
        private readonly DefectReportViewModel _defectReportViewModel = ServiceContainer.Resolve<DefectReportViewModel>();
        private ButtonsViewModel.Button _newDefectButton;
        /// <summary>
        /// The locality is read once, at construction, and is used to format each row's creation
        /// time.
        /// </summary>
        private Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

        public DefectReportListFragment()
            : base()
        {
            // The button is created once here and re-added on every InitialiseButtons call, so the
            // same instance is reused.
            _newDefectButton = new ButtonsViewModel.Button("New Defect", Resource.Drawable.plus, (sender, e) => NewDefect());
        }

        private void NewDefect()
        {
            // Setting the asset question before LoadQuestionType makes the switch take its first
            // group, so a new defect always starts by asking for the asset.
            _defectReportViewModel.QuestionType = DefectReportViewModel.DefectQuestions.DefectAsset;
            LoadQuestionType();
        }

        public override void OnPause()
        {
            // Pairs with the subscription in OnResume, so the handler is attached only while the
            // fragment is resumed and is not added twice.
            _defectReportViewModel.PropertyChanged -= DefectReportViewModel_PropertyChanged;
            base.OnPause();
        }

        public override void OnResume()
        {
            base.OnResume();
            // Runs before subscribing, so whatever step the view model holds continues each time
            // the fragment resumes; a type that matches no case leaves the list in place.
            LoadQuestionType();

            _defectReportViewModel.PropertyChanged += DefectReportViewModel_PropertyChanged;
        }

        private void DefectReportViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these two property names rebuild the adapter. RunOnUiThread lets the event be
            // raised from any thread.
            if (e.PropertyName == "SelectedDefect" || e.PropertyName == "Defects")
            {
                Activity.RunOnUiThread(() =>
                {
                    InitialiseAdapter();
                });
            }
        }

        protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            Defect defect = _adapter.GetItem(e.Position);

            if (defect != null)
            {
                _defectReportViewModel.SelectedDefect = defect;
                // Null logs or answers are replaced by empty lists, so the detail screen always
                // gets collections.
                _defectReportViewModel.SelectedDefectLogs = defect.Logs ?? new List<DefectLog>();
                _defectReportViewModel.SelectedDefectAnswers = defect.Answers ?? new List<DefectQuestionAnswer>();

                DisplaySelectedDefect();
            }
        }

        private void DisplaySelectedDefect()
        {
            Activity.RunOnUiThread(() =>
            {
                if (_defectReportViewModel.SelectedDefect != null)
                {
                    // The selection is checked again inside the UI-thread callback; with no
                    // selected defect, nothing is replaced.
                    BaseActivity.ReplaceContentFragment(new DefectReportFragment(), "Defect");
                }
            });
        }

        protected override int ListViewItemResourceID
        {
            get { return Resource.Layout.GenericTitleDetailItemLayout; }
        }

        protected override IList<Data.DefectReport.Defect> ListViewItems
        {
            get
            {
                // A null list yields an empty list, so the base list always has something to bind.
                if (_defectReportViewModel.Defects == null)
                {
                    return new List<Defect>();
                }

                // Builds a new sorted list on each read. Defects without a CreateTime sort last,
                // because a null compares lower than any value.
                return _defectReportViewModel.Defects.OrderByDescending(n => n.CreateTime).ToList();
            }
        }

        protected override string Title
        {
            get { return "DEFECTS"; }
        }

        protected override void InitialiseButtons()
        {
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();

                _buttonsViewModel.AddButton(_newDefectButton);
            });
        }

        protected override void InitialiseItemView(View view)
        {
            // Twice the standard row height, to fit the title line and the two-line detail text of
            // asset and description.
            view.LayoutParameters = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, (Activity as BaseActivity).ViewModelMain.ListItemHeight * 2);
        }

        protected override void UpdateItemViewValue(Data.DefectReport.Defect item, View view)
        {
            TextView tvTitle = view.FindViewById<TextView>(Resource.Id.listItemTitle);
            TextView tvDetails = view.FindViewById<TextView>(Resource.Id.listItemDetails);

            Android.Text.SpannableString tvTitleText;

            // CreateTime, when set, is converted to device local time before formatting.
            // A missing CreateTime shows as an empty time.
            tvTitleText = new Android.Text.SpannableString(string.Format("{0} - {1}", item.CreateTime.HasValue ? Utility.ToLocalString(item.CreateTime.Value.ToLocalTime(), locality, DateTimeFormatType.ShortDayMonthYearHourMinute) : string.Empty, item.DefectType));
            // The bold span covers the whole title, from index 0 to its length.
            tvTitleText.SetSpan(new Android.Text.Style.StyleSpan(Android.Graphics.TypefaceStyle.Bold), 0, tvTitleText.Length(), Android.Text.SpanTypes.ExclusiveExclusive);

            tvTitle.SetText(tvTitleText, TextView.BufferType.Spannable);

            var assetName = "Unknown";

            // Explicit Asset text wins. Otherwise the row's fleet and vehicle IDs decide: a match
            // with the current profile means the driver's own vehicle, and anything else is looked
            // up among the trackable assets.
            if (string.IsNullOrWhiteSpace(item.Asset))
            {
                var currentProfileService = (CurrentProfileService)MelbeMex.Sys.Services.ServicesList.Instance["CurrentProfile"];

                if (item.FleetID == currentProfileService.CurrentFleetId && item.VehicleID == currentProfileService.CurrentUnitId)
                {
                    var logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
                    // Falls back to the literal name when either Logistics or its CurrentProfile
                    // is null.
                    assetName = logisticsViewModel.Logistics != null && logisticsViewModel.Logistics.CurrentProfile != null ? logisticsViewModel.Logistics.CurrentProfile.VehicleDisplayName : "Prime Mover"; 
                }
                else
                {
                    // Takes the first asset whose slave fleet and slave vehicle IDs both match the
                    // defect. With no match, the row shows "Unknown Asset".
                    AssetOnBoard assetOnBoard = ServiceContainer.Resolve<TrackableAssetsViewModel>().Assets.FirstOrDefault(a => a.SlaveFleetId == item.FleetID && a.SlaveVehicleId == item.VehicleID);
                    assetName = assetOnBoard != null ? assetOnBoard.Name : "Unknown Asset";
                }
            }
            else
            {
                assetName = item.Asset;
            }

            tvDetails.Text = string.Format("Asset: {0}\n{1}", assetName, item.Description);
            view.FindViewById<ImageView>(Resource.Id.icon).SetImageResource(Resource.Drawable.defect);
        }

        private void LoadQuestionType()
        {
            switch (_defectReportViewModel.QuestionType)
            {
                case DefectReportViewModel.DefectQuestions.DefectAsset:
                case DefectReportViewModel.DefectQuestions.DefectType:
                case DefectReportViewModel.DefectQuestions.DefectSubType:
                case DefectReportViewModel.DefectQuestions.DefectComment:
                    // AskQuestion is called on the view model before the generic QuestionFragment
                    // replaces this list.
                    _defectReportViewModel.AskQuestion();
                    BaseActivity.ReplaceContentFragment(new QuestionFragment(), "Question");
                    break;

                case DefectReportViewModel.DefectQuestions.DefectQuestion:
                    // With no questions to show the defect is sent at once: the list shows it and
                    // its next step is loaded.
                    if (_defectReportViewModel.SetupQuestion())
                        BaseActivity.ReplaceContentFragment(new QuestionsWithButtonsFragment(), "DefectQuestions");
                    else
                    {
                        InitialiseAdapter();
                        LoadQuestionType();
                    }
                    break;

                case DefectReportViewModel.DefectQuestions.StopWork:
                    // The stop-work notification is set before the logout and restart, so it is
                    // already in place when the main activity starts again.
                    ServiceContainer.Resolve<SummaryViewModel>().ShowNotification = SummaryViewModel.ShowNotifications.ShowStopWork;
                    ServiceContainer.Resolve<LoginViewModel>().ForceLogout();
                    (Activity as BaseActivity).RestartMainActivity();
                    break;
                default:
                    break;
            }
        }
    }
}
