/*
 * Lists the incidents held by the shared incident report view model through the generic list base
 * class, and opens either the incident detail screen or the new-incident question flow. Tapping an
 * item stores that incident and its logs and answers in the view model, then swaps in the detail
 * fragment, which reads them back from there. The New Incident button resets the template id and
 * question type and calls LoadQuestionType. OnResume calls LoadQuestionType as well, so if the
 * view model's QuestionType names a question step, that question screen opens again when the list
 * resumes. The adapter is rebuilt whenever the view model reports a new Incidents list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.IncidentReport;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using log4net;
using Fragment = Android.App.Fragment;
using Debug = System.Diagnostics.Debug;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.IncidentReport
{
    public class IncidentReportListFragment : GenericListFragment<Incident>
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(IncidentReportListFragment));

        private readonly IncidentReportViewModel _incidentReportViewModel = ServiceContainer.Resolve<IncidentReportViewModel>();
        private readonly TripViewModel _tripViewModel = ServiceContainer.Resolve<TripViewModel>();
        /// <summary>
        /// Built once in the constructor, so the same button instance is put into the bar on every
        /// InitialiseButtons call.
        /// </summary>
        private ButtonsViewModel.Button _newIncidentButton;
        private Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

        public IncidentReportListFragment()
        {
            _newIncidentButton = new ButtonsViewModel.Button(
                "New Incident",
                Resource.Drawable.plus,
                (sender,e) => NewIncident());
        }

        protected override int ListViewItemResourceID
        {
            get { return Resource.Layout.GenericTitleDetailItemLayout; }
        }

        protected override IList<Incident> ListViewItems
        {
            // A null list from the view model is shown as an empty list.
            get { return _incidentReportViewModel.Incidents ?? new List<Incident>(); }
        }

        protected override string Title { get { return "INCIDENTS"; } }

        protected override void InitialiseItemView(View view)
        {
             
        }

        protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // A null item at the tapped position leaves the view model and the screen unchanged.
            var item = _adapter.GetItem(e.Position);
            if (item != null)
            {
                _incidentReportViewModel.SelectedIncident = item;
                // A null Logs or Answers collection is stored as an empty list, so the sub-screens
                // read an empty list rather than null.
                _incidentReportViewModel.SelectedIncidentLogs = item.Logs ?? new List<IncidentLog>();
                _incidentReportViewModel.SelectedIncidentAnswers = item.Answers ?? new List<IncidentQuestionAnswer>();
                DisplaySelectedIncident();
            }
        }

        void DisplaySelectedIncident()
        {
            Activity.RunOnUiThread(() =>
            {
                // Checked again on the UI thread before navigating, because the selection is read
                // when the queued action runs, not when it was posted.
                if (_incidentReportViewModel.SelectedIncident != null)
                {
                    BaseActivity.ReplaceContentFragment(new IncidentReportFragment(), "Incident");
                }
            });
        }

        protected override void InitialiseButtons()
        {
            _buttonsViewModel.RefreshUI(() =>
            {
                // Clearing first leaves New Incident as the only button in the bar.
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton(_newIncidentButton, -1);
            });
        }

        protected override void UpdateItemViewValue(Incident item, View view)
        {
            TextView itemTitle = view.FindViewById<TextView>(Resource.Id.listItemTitle);
            TextView itemDetails = view.FindViewById<TextView>(Resource.Id.listItemDetails);

            String headString = item.IncidentType;
            var headString_ = new SpannableString(headString);
            // The bold span covers the whole incident type, from index 0 to its length.
            headString_.SetSpan(new StyleSpan(TypefaceStyle.Bold), 0, headString_.Length(), default(SpanTypes));
            itemTitle.SetText(headString_, TextView.BufferType.Spannable);
            
            // string.Format writes a null argument as empty text, so a missing driver gives
            // "Reported By: " and a null description leaves the last line blank.
            itemDetails.Text = string.Format("Incident Time: {0}\nReported By: {1}\nStatus: {2}\n{3}",
                                             item.IncidentTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute),
                                             item.Driver,
                                             item.Status,
                                             item.Description);

            view.FindViewById<ImageView>(Resource.Id.icon).SetImageResource(Resource.Drawable.incident);
        }


        public override void OnPause()
        {
            _incidentReportViewModel.PropertyChanged -= IncidentReportViewModel_PropertyChanged;
            base.OnPause();
        }

        public override void OnResume()
        {
            base.OnResume();
            // Runs before subscribing, so an open question step is shown again before Incidents
            // changes are watched.
            LoadQuestionType();
            _incidentReportViewModel.PropertyChanged += IncidentReportViewModel_PropertyChanged;
        }

        void IncidentReportViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                switch (e.PropertyName)
                {
                    case "Incidents":
                        // Rebuilding the adapter touches the list view, so it is posted to the UI
                        // thread.
                        Activity.RunOnUiThread(() =>
                        {
                            InitialiseAdapter();
                        });
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown while handling the event are logged and not rethrown.
                _log.Error(ex.Message, ex);
            }
        }

        void NewIncident()
        {
            // Clearing the template id and setting the type to IncidentTemplate starts the flow
            // again at the template question.
            _incidentReportViewModel.IncidentTemplateListId = null;
            _incidentReportViewModel.QuestionType = IncidentReportViewModel.IncidentQuestions.IncidentTemplate;
            LoadQuestionType();
        }

        void LoadQuestionType()
        {
            switch (_incidentReportViewModel.QuestionType)
            {
                // The four setup steps share the single QuestionFragment, after AskQuestion has
                // prepared the current question in the view model.
                case IncidentReportViewModel.IncidentQuestions.IncidentTemplate:
                case IncidentReportViewModel.IncidentQuestions.IncidentDescription:
                case IncidentReportViewModel.IncidentQuestions.IncidentTime:
                case IncidentReportViewModel.IncidentQuestions.IncidentAsset:
                    _incidentReportViewModel.AskQuestion();
                    BaseActivity.ReplaceContentFragment(new QuestionFragment(), "Question");
                    break;
                case IncidentReportViewModel.IncidentQuestions.IncidentQuestion:
                    BaseActivity.ReplaceContentFragment(new QuestionsWithButtonsFragment(), "IncidentQuestions");
                    break;
                // AddIncidentNote, and any value without a case, leaves the list on screen.
                case IncidentReportViewModel.IncidentQuestions.AddIncidentNote:
                    break;
            }
        }
    }
}
