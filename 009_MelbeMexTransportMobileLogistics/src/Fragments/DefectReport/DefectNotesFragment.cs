/*
 * Lists the notes recorded against the selected defect and lets the user start adding another. A
 * note is any entry in the view model's selected defect logs whose event type is AddDefectNote.
 * Each row shows the user, the local timestamp and the description. The "Add Notes" button and
 * OnResume both call LoadQuestionType, which replaces the content with a QuestionFragment when the
 * view model's question type is AddDefectNote. While resumed, the fragment rebuilds its adapter on
 * the UI thread after "Defects" or "SelectedDefect" change notifications.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data.DefectReport;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using static MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Button = MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel.Button;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.DefectReport
{
    public class DefectNotesFragment : GenericListFragment<DefectLog>
    {
        /// <summary>
        /// Supplies the selected defect logs, the question type and the change notifications this
        /// fragment reacts to.
        /// </summary>
        private readonly DefectReportViewModel _defectReportViewModel = ServiceContainer.Resolve<DefectReportViewModel>();
        /// <summary>
        /// Stays null until OnViewCreated builds it; InitialiseButtons then adds it to the button
        /// view model.
        /// </summary>
        private Button _addNotesButton;

        public DefectNotesFragment()
        {
        }

        protected override int ListViewItemResourceID => Resource.Layout.GenericTitleDetailItemLayout;

        protected override IList<DefectLog> ListViewItems
        {
            get
            {
                // Re-filtered on every read into a new list, so log entries of any other event
                // type never appear. An empty list is returned when the defect has no notes.
                var defectNotes = _defectReportViewModel.SelectedDefectLogs.Where(n => n.EventType == EventType.AddDefectNote).ToList();
                return defectNotes;
            }
        }

        protected override string Title => "DEFECT NOTES";


        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // The handler ignores sender and arguments and only forwards to AddNoteClick.
            _addNotesButton = new Button("Add Notes", Resource.Drawable.plus, new EventHandler((sender, e) => { AddNoteClick(); }));
        }

        protected override void InitialiseButtons()
        {
            base.InitialiseButtons();
            _buttonsViewModel.AddButton(_addNotesButton);
        }

        protected override void InitialiseItemView(View view)
        {
            var nextButton = view.FindViewById<ImageView>(Resource.Id.nextButton);
            // Rows are not clickable because ListView_ItemClick is empty, so the next arrow is
            // swapped for the nothing drawable.
            nextButton.SetImageResource(Resource.Drawable.nothing);
        }

        protected override void UpdateItemViewValue(DefectLog item, View view)
        {
            var listItemTitle = view.FindViewById<TextView>(Resource.Id.listItemTitle);
            var listItemDetails = view.FindViewById<TextView>(Resource.Id.listItemDetails);


            // Title reads as "user - time", with the UTC-to-local converted timestamp formatted in
            // the status bar locality as short day, month, year, hour and minute.
            listItemTitle.Text = string.Format("{0} - {1}", item.User, item.TimeStamp.ToLocalTime().ToLocalString(ServiceContainer.Resolve<StatusBarViewModel>().Locality, DateTimeFormatType.ShortDayMonthYearHourMinute));
            listItemDetails.Text = item.Description;
        }

        /// <summary>
        /// Tapping a note intentionally does nothing.
        /// </summary>
        protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
        }

        public override void OnPause()
        {
            // Unsubscribing here pairs with the subscription in OnResume, so a pause/resume cycle
            // never leaves two handlers attached.
            _defectReportViewModel.PropertyChanged -= _defectReportViewModel_PropertyChanged;
            base.OnPause();
        }

        public override void OnResume()
        {
            base.OnResume();
            // Runs before subscribing, so a pending AddDefectNote question type sends the user
            // straight to the question screen on resume.
            LoadQuestionType();
            _defectReportViewModel.PropertyChanged += _defectReportViewModel_PropertyChanged;
        }

        private void _defectReportViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Defects":
                case "SelectedDefect":
                    {
                        // The adapter rebuild touches views, so it is posted to the UI thread
                        // whatever thread raised the notification.
                        Activity.RunOnUiThread(() =>
                        {
                            InitialiseAdapter();
                        });
                        break;
                    }
            }
        }

        private void AddNoteClick()
        {
            // Setting the type first is what makes LoadQuestionType take the AddDefectNote branch.
            _defectReportViewModel.QuestionType = DefectReportViewModel.DefectQuestions.AddDefectNote;
            LoadQuestionType();
        }

        private void LoadQuestionType()
        {
            var type = _defectReportViewModel.QuestionType;
            // Only AddDefectNote is handled; any other question type leaves the screen unchanged.
            switch (type)
            {
                case DefectReportViewModel.DefectQuestions.AddDefectNote:
                    {
                        // The view model is asked to prepare the question before the
                        // QuestionFragment that presents it is shown.
                        _defectReportViewModel.AskQuestion();
                        ((BaseActivity)Activity).ReplaceContentFragment(new QuestionFragment(), "Question");
                        break;
                    }
            }
        }
    }
}
