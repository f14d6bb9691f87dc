/*
 * Shows the details of the selected leg of a simple job as table rows, and moves the leg through
 * arrive, start and complete with one action button. UpdateGui rebuilds the whole table from the
 * job and leg in the shared JobsViewModel: the docket row, location and times, information fields,
 * question blocks and the photo panel. ActionClick acts on the button's current caption.
 * OnEditorAction writes an edited docket number back to the job. Completing is allowed only when
 * CheckQuestionsAnswered passes, and then the back stack returns to the "Jobs" entry.
 */
using System;

using Android.App;
using Android.Content;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

using log4net;

using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using static Android.Widget.TextView;

using static MelbeMex.Transport.Mobile.Logistics.Utilities.Utility;


namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class SimpleLegDetailsFragment : LegDetailsFragment, IOnEditorActionListener
    {
        private static ILog _log = LogManager.GetLogger(typeof(SimpleLegDetailsFragment));

        public override void OnResume()
        {
            base.OnResume();
        }

        protected override void UpdateGui()
        {
            base.UpdateGui();

            Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;
            UpdateActionText();

            // Every call rebuilds all rows, so the table is cleared first; otherwise rows would
            // repeat after each rebuild, such as the one after Start.
            _table.RemoveAllViews();

            // The selected job must be a ShellSimpleJob. The as-cast yields null for any other job
            // class, and shellJob is dereferenced just below.
            ShellSimpleJob shellJob = _jobsViewModel.SelectedJob as ShellSimpleJob;
            ILeg leg = _jobsViewModel.SelectedLeg;

            #region Job Info
            // The docket row is editable when the job lets the driver change the number. Otherwise
            // it is read-only when a number exists, and it is left out when there is none.
            if (shellJob.Job.CanDriverEditDocketNumber)
                AddEditableTableRow("Docket", shellJob.DocketNumber, "Docket");
            else if (!String.IsNullOrEmpty(shellJob.DocketNumber))
                AddTableRow("Docket", shellJob.DocketNumber);

            if (!String.IsNullOrEmpty(shellJob.Job.JobNotes))
                AddTableRow("Job Notes", shellJob.Job.JobNotes);
            #endregion

            #region Leg Info
            AddTableRow("Description:", leg.Title);
            AddTableRow("Location:", leg.Location.Name);
            AddTableRow("Address:", leg.Location.Address);

            if (!String.IsNullOrEmpty(leg.Location.ContactName))
                AddTableRow("Contact:", leg.Location.ContactName);

            // DateTime.MinValue marks a time that was not recorded, so that row is left out.
            // Recorded times are converted to local time and formatted for the status bar's
            // locality.
            if (!leg.Time.ArriveTime.Equals(DateTime.MinValue))
                AddTableRow("Arrive Time:", leg.Time.ArriveTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));

            if (!leg.Time.DepartTime.Equals(DateTime.MinValue))
                AddTableRow("Depart Time:", leg.Time.DepartTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));

            if (!String.IsNullOrEmpty(leg.Notes))
                AddTableRow("Notes:", leg.Notes);

            // Only Information actions produce rows. Each CustomData entry becomes a "key:" row.
            // The action is then cast to QuestionAction, and its questions are added with any
            // saved answers from the matching QuestionCompletedAction. AddQuestions gets false
            // while the leg is Started and true once it is complete; in any other leg state no
            // questions are shown.
            foreach (ILegAction action in leg)
            {
                if (action.LegActionType == LegActionTypes.Information)
                {
                    foreach (var key in action.CustomData.Keys)
                    {
                        AddTableRow(String.Format("{0}:", key), action.CustomData[key]);
                    }

                    QuestionCompletedAction completedAction = leg.GetCompletedLegActionWithId(action.LegActionId) as QuestionCompletedAction;

                    if ((leg.Status == LegStatus.Started) && action != null)
                    {
                        AddQuestions((QuestionAction)action, completedAction, false);
                    }
                    else if (leg.IsLegComplete && action != null)
                    {
                        AddQuestions((QuestionAction)action, completedAction, true);
                    }
                }
            }
            #endregion

            #region Photos
            // Photos are offered only while the leg is Started. In every other state the panel is
            // hidden.
            if (leg.Status == LegStatus.Started)
            {
                AddPhotos(true);
            }
            else
                HidePhotoPanel();
            #endregion

            _activity.SetTypefaceToSettings(_table);
        }

        /// <summary>
        /// The button caption decides the step, so these literals must match the captions exactly.
        /// Any exception is logged and shown to the driver instead of propagating.
        /// </summary>
        protected override void ActionClick()
        {
            try
            {
                ShellSimpleJob shellJob = _jobsViewModel.SelectedJob as ShellSimpleJob;

                #region Arrive
                if (_actionButton.Text.Equals("Arrive"))
                {
                    shellJob.ArrivedAtLeg(_jobsViewModel.SelectedLeg, ArriveTypes.OnSite);
                    // Only the caption is refreshed after arriving, so the next tap reads the new
                    // step; the table is not rebuilt.
                    UpdateActionText();                    
                    _activity.Message("ARRIVED", "You have arrived at the job");
                }
                #endregion

                #region Start
                else if (_actionButton.Text.Equals("Start"))
                {
                    _jobsViewModel.SelectedLeg.Status = LegStatus.Started;
                    // A full rebuild is needed here because the Started status switches on the
                    // editable questions and the photo panel.
                    UpdateGui();
                    _activity.Message("JOB STARTED", "The job has been started");
                }
                #endregion                

                #region Complete
                else if (_actionButton.Text.Equals("Complete"))
                {
                    if (CheckQuestionsAnswered(shellJob) == true)
                    {
                        _jobsViewModel.CompleteSelectedLeg();
                        // Pops every entry above the "Jobs" back-stack entry, returning to the job
                        // list.
                        this.FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                _log.Error(e);
                _activity.Message("ERROR", e.Message);
            }
        }

        protected override void InitialiseFragment()
        {
        }

        /// <summary>
        /// Adds a label and an editable field whose hint is its starting value. The Done action and
        /// the tag route the edit to OnEditorAction, which picks the row by that tag.
        /// </summary>
        private void AddEditableTableRow(string label, string value, string tag)
        {
            TableRow tableRow = new TableRow(_activity);

            TextView textView = new TextView(_activity);
            textView.Text = label;
            tableRow.AddView(textView);

            EditText editText = new EditText(_activity);
            editText.Text = value;
            editText.Hint = value;
            editText.ImeOptions = ImeAction.Done;
            editText.SetOnEditorActionListener(this);
            editText.Tag = tag;
            tableRow.AddView(editText);

            _table.AddView(tableRow);
        }

        private bool CheckQuestionsAnswered(ShellSimpleJob job)
        {
            ILeg leg = _jobsViewModel.SelectedLeg;

            // Only the first action is checked. The check runs when the job has a questions set
            // with a positive id and that action has a QuestionCompletedAction.
            // CheckAllQuestionsAnswered returns a message, or null when nothing is missing. A leg
            // with no actions, no questions set or no completed action passes.
            if (leg.ActionsCount > 0)
            {
                QuestionCompletedAction completedAction = leg.GetCompletedLegActionWithId(leg[0].LegActionId) as QuestionCompletedAction;
                if (job.Questions != null && completedAction != null && job.Questions.Id.Id > 0)
                {
                    //check if all required questions are answered before completing the leg
                    QuestionsViewModel _questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();
                    string mustAnswer = _questionsViewModel.CheckAllQuestionsAnswered();
                    if (mustAnswer != null)
                    {
                        // The message is shown with an empty title, and completion is refused.
                        _activity.Message("", mustAnswer);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs when the driver presses Done on an editable row. Only the "Docket" tag is stored,
        /// so typed text is kept only after Done is pressed. True is returned for every tag, which
        /// marks the editor action as handled.
        /// </summary>
        public bool OnEditorAction(TextView v, Android.Views.InputMethods.ImeAction actionId, KeyEvent e)
        {
            if (v.Tag.ToString().Equals("Docket"))
            {
                _jobsViewModel.SelectedJob.DocketNumber = v.Text;
                InputMethodManager imm = ((Context)_activity).GetSystemService(Context.InputMethodService) as InputMethodManager;
                imm.HideSoftInputFromWindow(v.WindowToken, 0);
                return true;
            }
            return true;
        }
    }
}
