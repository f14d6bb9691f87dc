/*
 * Shows the selected job's legs as a list under a header that carries the job title, a details
 * table and dispatch answers, and builds the job's action buttons. Job and new-leg state lives in
 * shared view models, which this fragment watches from OnResume to OnPause. Their property-change
 * events refresh the list, header or buttons, or pop back to the "Jobs" entry. Button presses and
 * leg taps start question flows or detail screens by swapping the activity's content fragment. The
 * activity reference comes from OnAttach, so OnViewCreated and every handler need the fragment to
 * be attached.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Views.InputMethods;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class LegsFragment : Fragment, TextView.IOnEditorActionListener
    {
        /// <summary>
        /// Set in OnAttach and used by nearly every method, so nothing here works before the
        /// fragment is attached.
        /// </summary>
        private BaseActivity _activity;
        private ListView _legsListView;
        /// <summary>
        /// The button fields are built once in OnViewCreated and reused by UpdateMenu each time the
        /// menu is rebuilt. Only the set of buttons shown changes, not the button objects.
        /// </summary>
        private ButtonsViewModel.Button _detailButton;
        private ButtonsViewModel.Button _delayButton;
        private ButtonsViewModel.Button _rejectButton;
        private ButtonsViewModel.Button _acceptButton;
        private ButtonsViewModel.Button _addLegButton;
        private ButtonsViewModel.Button _completeButton;
        private ButtonsViewModel.Button _startButton;
        private ButtonsViewModel.Button _finishButton;
        private View _header;
        private TextView _legsJobTitle;
        private TableLayout _legsDetailsTable;
        private ILog _log = LogManager.GetLogger(typeof(LegsFragment));

        /// <summary>
        /// The view models are resolved when the fragment is constructed. Their state, such as the
        /// selected job and leg, is read and written here and by the fragments this one opens.
        /// </summary>
        private readonly ButtonsViewModel _buttonsViewModel =
            ServiceContainer.Resolve<ButtonsViewModel>();

        protected readonly JobsViewModel _jobsViewModel =
            ServiceContainer.Resolve<JobsViewModel>();

        private readonly CreateNewJobViewModel _createNewJobViewModel =
            ServiceContainer.Resolve<CreateNewJobViewModel>();

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.LegsFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // The list view is looked up on the activity rather than on the inflated view. Any
            // other view with the same id in the activity would be found instead.
            _legsListView = Activity.FindViewById<ListView>(Resource.Id.legsListView);
            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);

            // The header scrolls with the list and holds the title and details table. It is added
            // as not selectable, and it takes list position 0, which LegSelected adjusts for.
            _header =
                Activity.LayoutInflater.Inflate(Resource.Layout.LegsListHeaderLayout, null);
            _legsListView.AddHeaderView(_header, null, false);

            _legsJobTitle = _header.FindViewById<TextView>(Resource.Id.legsJobTitle);
            _legsDetailsTable = _header.FindViewById<TableLayout>(Resource.Id.legDetailsTable);

            _detailButton = new ButtonsViewModel.Button("Detail", Resource.Drawable.detail, (sender, e) => DetailButtonClick(), null);
            _delayButton = new ButtonsViewModel.Button("Delay", Resource.Drawable.delay, (sender, e) => DelayButtonClick(), null);
            _rejectButton = new ButtonsViewModel.Button("Reject", Resource.Drawable.cancel, (sender, e) => RejectButtonClick(), null);
            _acceptButton = new ButtonsViewModel.Button("Accept", Resource.Drawable.ok, (sender, e) => AcceptButtonClick(), null);
            _addLegButton = new ButtonsViewModel.Button("Add Leg", Resource.Drawable.new_job, (sender, e) => AddLegButtonClick(), null);
            _completeButton = new ButtonsViewModel.Button("Complete", Resource.Drawable.completed_job, (sender, e) => CompleteJobButtonClick(), null);
            _startButton = new ButtonsViewModel.Button("Start", Resource.Drawable.job_en_route, (sender, e) => StartButtonClick(), null);
            _finishButton = new ButtonsViewModel.Button("Finish", Resource.Drawable.completed_job, (sender, e) => FinishButtonClick(), null);

            _activity.RunOnUiThread(() =>
                                        {
                                            _activity.SetTitleTypeface(tvTitle);
                                        });
            // Positions include the header row, so LegSelected receives 1 for the first leg.
            _legsListView.ItemClick += (sender, e) => LegSelected(e.Position);
        }

        public override void OnResume()
        {
            base.OnResume();

            // Subscriptions made here are removed in OnPause. A hidden or replaced fragment
            // therefore stops reacting to view model changes, and repeated resumes do not stack
            // duplicate handlers.
            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;
            _createNewJobViewModel.PropertyChanged += _createNewJobViewModel_PropertyChanged;

            // With no selected job there is nothing to show, so the back stack is unwound to the
            // "Jobs" entry.
            if (_jobsViewModel.SelectedJob == null)
            {
                    FragmentManager.PopBackStack("Jobs", PopBackStackFlags.NoFlags);
            }
            else
            {
                // A create-new-job question is still pending, for example while a leg is being
                // added. The question is asked again and the question screen replaces this
                // fragment before any GUI update.
                if (_createNewJobViewModel.QuestionToAsk != CreateNewJobViewModel.CreateNewJobQuestions.None)
                {
                    _createNewJobViewModel.AskSingleQuestion(_createNewJobViewModel.QuestionToAsk);
                    _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                }
                else
                {
                    UpdateGui();
                    _activity.RunOnUiThread(() =>
                                                {
                                                    _activity.SetTypefaceToSettings(_legsJobTitle);
                                                    _activity.SetTypefaceToSettings(_legsDetailsTable);
                                                });
                }
            }

        }

        public override void OnPause()
        {
            base.OnPause();
            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
            _createNewJobViewModel.PropertyChanged -= _createNewJobViewModel_PropertyChanged;
        }

        /// <summary>
        /// Sets the activity reference before the view is created. The question-answered handler is
        /// tied to attach and detach rather than to resume and pause, so an answer given on the
        /// question screen still reaches this fragment.
        /// </summary>
        public override void OnAttach(Activity activity)
        {
            _log.Debug("LegsFragment OnAttach");
            base.OnAttach(activity);
            _activity = activity as BaseActivity;

            _jobsViewModel.OnQuestionAnswered += ViewModel_OnQuestionAnswered;
        }

        public override void OnDetach()
        {
            base.OnDetach();

            _jobsViewModel.OnQuestionAnswered -= ViewModel_OnQuestionAnswered;
        }

        /// <summary>
        /// Only a "Y" answer to the reject confirmation asked by RejectButtonClick is handled here;
        /// every other question and answer is ignored. The stack is popped back to "Jobs" first,
        /// then the container request screen is shown.
        /// </summary>
        void ViewModel_OnQuestionAnswered(JobsViewModel.JobQuestions jobQuestion, string answer)
        {
            if (jobQuestion == JobsViewModel.JobQuestions.ConfirmRejects)
                if (answer == "Y")
                {
                    _activity.PopBackStack("Jobs");
                    _activity.ReplaceContentFragment(new ContainerRequestJobFragment(), "ContainerRequestJob");
                }
        }

        /// <summary>
        /// The checks are independent ifs matched by property-name string, so the name in the event
        /// must match exactly. UI refreshes are posted with RunOnUiThread. The pops for a deleted,
        /// completed or reloaded job return to the list of jobs.
        /// </summary>
        void JobsViewModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "SelectedJob")
            {
                if (_jobsViewModel.SelectedJob != null)
                    Activity.RunOnUiThread(UpdateGui);
                else
                    FragmentManager.PopBackStack("Jobs", PopBackStackFlags.NoFlags);
            }

            if (propertyChangedEventArgs.PropertyName == "JobDeleted")
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.NoFlags);

            if (propertyChangedEventArgs.PropertyName == "JobCompleted")
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.NoFlags);

            // A leg status change only rebuilds the leg list; the header and buttons stay as they
            // are.
            if (propertyChangedEventArgs.PropertyName == "LegStatusChanged")
                _activity.RunOnUiThread(UpdateLegsView);

            if (propertyChangedEventArgs.PropertyName == "JobReloaded")
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.NoFlags);

            if (propertyChangedEventArgs.PropertyName == "ContainerJobAccepted")
                _activity.RunOnUiThread(UpdateGui);

            // Starting a job or completing all its legs changes which buttons apply, so only the
            // menu is rebuilt.
            if (propertyChangedEventArgs.PropertyName == "JobStarted" ||
                propertyChangedEventArgs.PropertyName == "AllLegsCompleted")
                _activity.RunOnUiThread(UpdateMenu);
        }

        /// <summary>
        /// Raised when a leg created through the add-leg question flow has been added, so the list
        /// is rebuilt to include it.
        /// </summary>
        void _createNewJobViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "NewLegAdded")
            {
                _activity.RunOnUiThread(UpdateLegsView);
            }
        }

        /// <summary>
        /// The position is reduced by one to skip the header row. Tapping the first leg gives
        /// position 1, which selects SummaryLegs[0]. The selected leg is stored before the detail
        /// fragment is chosen by job type, and that fragment reads it from the view model. Job
        /// types with no case still set the selected leg but open nothing.
        /// </summary>
        private void LegSelected(int index)
        {
            _jobsViewModel.SelectedLeg = _jobsViewModel.SelectedJob.SummaryLegs[index - 1];

            switch (_jobsViewModel.SelectedJob.Job.JobType)
            {
                case JobTypes.ContractorDelivery:
                case JobTypes.Container:
                    {
                        _activity.ReplaceContentFragment(new ContainerLegDetailsFragment(), "LegDetails");
                        break;
                    }
                case JobTypes.PointToPoint:
                    {
                        _activity.ReplaceContentFragment(new DeliveryLegDetailsFragment(), "LegDetails");
                        break;
                    }
                case JobTypes.Products:
                    {
                        _activity.ReplaceContentFragment(new ProductsLegDetailsFragment(), "LegDetails");
                        break;
                    }
                case JobTypes.Pallet:
                    {
                        _activity.ReplaceContentFragment(new PalletLegDetailsFragment(), "LegDetails");
                        break;
                    }
            }
        }

        /// <summary>
        /// Rebuilds the whole header: leg list, title, details rows, dispatch answers and buttons.
        /// It reads SelectedJob without a null check, so callers only call it when a job is
        /// selected.
        /// </summary>
        private void UpdateGui()
        {
            var job = _jobsViewModel.SelectedJob;

            UpdateLegsView();

            _legsJobTitle.Text = job.Description;

            // For container-style jobs the description title is replaced with the job title and
            // release. This relies on the selected job being a ShellContainerJob for these types.
            if (job.Job.JobType == JobTypes.ContractorDelivery || job.Job.JobType == JobTypes.Container)
            {
                var cJob = job as ShellContainerJob;
                _legsJobTitle.Text = string.Format("{0}: Release:{1}", job.Job.Title, cJob.Release);
            }

            // Clearing first lets UpdateGui run repeatedly without duplicating rows.
            _legsDetailsTable.RemoveAllViews();

            // The docket row is editable when the driver may change it. Otherwise it is read-only
            // and shown only when there is a docket number.
            if (job.Job.CanDriverEditDocketNumber)
                AddEditableTableRow("Docket", job.DocketNumber, "Docket");
            else if (!string.IsNullOrEmpty(job.DocketNumber))
                AddTableRow("Docket", job.DocketNumber);

            if (!string.IsNullOrEmpty(job.Job.JobNotes))
                AddTableRow("Job Notes", job.Job.JobNotes);

            foreach (var key in job.JobSummaryAdditionalInfo.Keys)
                AddTableRow(key, job.JobSummaryAdditionalInfo[key]);

            AddDispatchQuestions(job);

            UpdateMenu();
        }

        /// <summary>
        /// Rebuilds the button bar from the job's current state inside RefreshUI. Each flag is set
        /// when Start or Finish is added, and suppresses the buttons that follow. For example, a
        /// point-to-point job that has not started and has a reject list gets Start and Reject but
        /// not Delay, Add Leg or Complete.
        /// </summary>
        private void UpdateMenu()
        {
            var job = _jobsViewModel.SelectedJob;
            // Only one of these casts can match the job's concrete type; the others are null and
            // switch off their type-specific buttons.
            var deliveryJob = job as ShellDeliveryJob;
            var cJob = job as ShellContainerJob;
            var palletJob = job as ShellPalletJob;

            _buttonsViewModel.RefreshUI(() =>
                {
                    // The bar is cleared first, so the order of the AddButton calls below is the
                    // order shown.
                    _buttonsViewModel.ClearButtons();

                    var hasStarted = false;
                    var hasFinished = false;

                    if(job != null)
                    {
                        if(job.JobNotStarted)
                        {
                            _buttonsViewModel.AddButton(_startButton);
                            hasStarted = true;
                        }
                        // Finish is shown only when the job defines a finishing action and its
                        // status is already Finished.
                        if(job.GetJobActionWithType(JobActionTypes.FinishingJob) != null && job.Job.Status == JobStatus.Finished)
                        {
                            _buttonsViewModel.AddButton(_finishButton);
                            hasFinished = true;
                        }
                    }

                    // Container jobs always get Detail, and get Accept until they have been
                    // accepted.
                    if(cJob != null)
                    {
                        if(!cJob.JobAccepted)
                            _buttonsViewModel.AddButton(_acceptButton);

                        _buttonsViewModel.AddButton(_detailButton);
                    }

                    // A delay list id of zero or less means no delay list, so no Delay button.
                    if (!hasStarted && !hasFinished && deliveryJob != null && deliveryJob.DelayListId.Id > 0)
                        _buttonsViewModel.AddButton(_delayButton);

                    if (!hasFinished)
                    {
                        if (deliveryJob != null && deliveryJob.RejectListId.Id > 0)
                            _buttonsViewModel.AddButton(_rejectButton);
                        else if (cJob != null && !cJob.CanUserRejectJob)
                            _buttonsViewModel.AddButton(_rejectButton);
                    }

                    // Adding legs and completing the job are offered only when neither Start nor
                    // Finish was added.
                    if (!hasStarted && !hasFinished)
                    {
                        if (deliveryJob != null && deliveryJob.CanCreateLeg)
                            _buttonsViewModel.AddButton(_addLegButton);

                        // Manual Complete is offered to delivery jobs whose job is not set to
                        // auto-complete.
                        if (deliveryJob != null && !((DeliveryJob)deliveryJob.Job).AutoComplete)
                            _buttonsViewModel.AddButton(_completeButton);

                        if (palletJob != null)
                        {
                            if (palletJob.DriverCanCreateLegs)
                                _buttonsViewModel.AddButton(_addLegButton);

                            // A pallet job that does not auto-complete can be completed by hand
                            // only once it has at least one pickup leg and at least one delivery
                            // leg. Other leg types are ignored.
                            if (!palletJob.AutoCompleteJob)
                            {
                                var hasPickup = false;
                                var hasDelivery = false;
                                foreach (ILeg leg in palletJob)
                                {
                                    switch (leg.LegType)
                                    {
                                        case LegTypes.DeliveryLeg:
                                            hasDelivery = true;
                                            break;
                                        case LegTypes.PickupLeg:
                                            hasPickup = true;
                                            break;
                                    }
                                }

                                if (hasPickup & hasDelivery)
                                    _buttonsViewModel.AddButton(_completeButton);
                            }
                        }
                    }
                });
        }


        /// <summary>
        /// Adds a plain two-column row, label then value, to the header details table.
        /// </summary>
        private void AddTableRow(string label, string value)
        {
            var tableRow = new TableRow(_activity);

            var textView1 = new TextView(_activity);
            textView1.Text = label;
            tableRow.AddView(textView1);

            var textView2 = new TextView(_activity);
            textView2.Text = value;
            tableRow.AddView(textView2);

            _legsDetailsTable.AddView(tableRow);
        }

        /// <summary>
        /// Builds a label plus edit box whose text and hint start as the current value. The Done
        /// action is sent to OnEditorAction, and the tag identifies which field was edited.
        /// </summary>
        private void AddEditableTableRow(string label, string value, string tag)
        {
            var tableRow = new TableRow(_activity);

            var textView1 = new TextView(_activity);
            textView1.Text = label;
            tableRow.AddView(textView1);

            var textView2 = new EditText(_activity);
            textView2.Text = value;
            textView2.Hint = value;
            textView2.ImeOptions = ImeAction.Done;
            textView2.SetOnEditorActionListener(this);
            textView2.Tag = tag;
            tableRow.AddView(textView2);

            _legsDetailsTable.AddView(tableRow);
        }

        /// <summary>
        /// Only an editor tagged "Docket" writes back, and only when an editor action fires;
        /// leaving the field any other way does not save the text. True is returned for every
        /// action, so the framework does no default handling.
        /// </summary>
        public bool OnEditorAction(TextView v, [GeneratedEnum] ImeAction actionId, KeyEvent e)
        {
            if (v.Tag.ToString().Equals("Docket"))
            {
                _jobsViewModel.SelectedJob.DocketNumber = v.Text;

                var imm =
                _activity.GetSystemService(Context.InputMethodService) as InputMethodManager;
                // The keyboard is hidden once the docket is saved, so the driver sees the table
                // again.
                imm.HideSoftInputFromWindow(v.WindowToken, 0);

                return true; 
            }
            return true;
        }

        /// <summary>
        /// Only reachable for container jobs, since UpdateMenu adds Detail only when the job is a
        /// ShellContainerJob.
        /// </summary>
        private void DetailButtonClick()
        {
            _activity.ReplaceContentFragment(new ContainerJobDetailsFragment(), "ContainerJobDetails");
        }

        private void DelayButtonClick()
        {
            // Delay is shown only for delivery jobs with a delay list, so the cast is expected to
            // succeed. The list can still be null if it has not been downloaded yet, and then a
            // message is shown instead.
            var deliveryJob = _jobsViewModel.SelectedJob as ShellDeliveryJob;
            var questionList = deliveryJob.GetQuestionList(deliveryJob.DelayListId);
            if (questionList != null)
            {
                // The view model is primed with the action type and questions before the question
                // fragment is shown, because that fragment reads them from the view model.
                _jobsViewModel.StartJobActionQuestions(JobActionTypes.Delayed, questionList);

                _activity.ReplaceContentFragment(new QuestionsWithButtonsFragment(), "DelayQuestions");
            }
            else
                _activity.Message("TRY AGAIN LATER", "Delay Question List hasn't been download, try again latter");
        }

        /// <summary>
        /// Container-style jobs confirm the rejection with a yes/no question, and the answer
        /// returns through ViewModel_OnQuestionAnswered. Point-to-point jobs answer their reject
        /// question list. Any other job type does nothing.
        /// </summary>
        private void RejectButtonClick()
        {            
            JobTypes jobType = _jobsViewModel.SelectedJob.Job.JobType;
            if (jobType == JobTypes.ContractorDelivery || jobType == JobTypes.Container)
            {
                _jobsViewModel.AskSingleQuestion(JobsViewModel.JobQuestions.ConfirmRejects);
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                return;
            }                

            if (jobType != JobTypes.PointToPoint)
                return;

            var deliveryJob = _jobsViewModel.SelectedJob as ShellDeliveryJob;
            var questionList = deliveryJob.GetQuestionList(deliveryJob.RejectListId);
            if (questionList != null)
            {
                _jobsViewModel.StartJobActionQuestions(JobActionTypes.Rejected, questionList);
                _activity.ReplaceContentFragment(new QuestionsWithButtonsFragment(), "RejectQuestions");
            }
            else
                _activity.Message("TRY AGAIN LATER", "Reject Question List hasn't been download, try again later");
        }

        /// <summary>
        /// Asks the accept confirmation question. The resulting "ContainerJobAccepted" change
        /// refreshes this screen, which removes the Accept button.
        /// </summary>
        private void AcceptButtonClick()
        {
            _jobsViewModel.AskSingleQuestion(JobsViewModel.JobQuestions.ConfirmAcceptStatus);
            _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
        }

        /// <summary>
        /// Adds one row per question in a point-to-point job's dispatch question list, using
        /// answers already given. A question's short name is used as the label when it is
        /// non-empty. Nothing is added for other job types, when no dispatch action exists, or when
        /// its question list is not available.
        /// </summary>
        void AddDispatchQuestions(ShellJob job)
        {
            if (job.Job.JobType == JobTypes.PointToPoint)
            {
                var dpa = ((ShellDeliveryJob)job).DispatchedQuestionsAction;
                if (dpa != null)
                {
                    var questionList = ((ShellDeliveryJob)job).GetQuestionList(dpa.AnsweredQuestions.QuestionListId);
                    if (questionList != null)
                    {
                        foreach (QuestionItem question in questionList)
                        {
                            var qname = question.Name;
                            if (question.ShortName != null && question.ShortName.Length > 0)
                                qname = question.ShortName;

                            // Multiple-choice answers are list item ids stored as text, turned
                            // into names and joined with ", ". For example, answers "3" and "7"
                            // against a list holding only item 3 named "A" give "A, Unknown". With
                            // no answers, no service or no cached list, the row shows an empty
                            // value. A non-numeric answer makes int.Parse throw.
                            if (question.QuestionType == QuestionTypes.MultipleChoiceMany)
                            {
                                var mulAnswers = dpa.AnsweredQuestions.GetMultiAnswers(question.ItemId);
                                var sb = new StringBuilder();
                                if (mulAnswers.Count > 0 && _activity.LogisticsService != null)
                                {
                                    // The list is taken only if already available, without a
                                    // download, so the header can be built offline.
                                    var mcmList = _activity.LogisticsService.ListModel.GetListNoDownload(question.ListId);
                                    if (mcmList != null)
                                    {
                                        foreach (var mulAnswer in mulAnswers)
                                        {
                                            var val = int.Parse(mulAnswer.QuestionAnswer);
                                            if (sb.Length > 0)
                                                sb.Append(", ");
                                            sb.Append(GetListItemName(mcmList, val, "Unknown"));
                                        }
                                    }
                                }
                                AddTableRow(qname, sb.ToString());
                            }
                            else
                            {
                                var ans = dpa.AnsweredQuestions.GetAnswer(question.ItemId);
                                if (ans != null)
                                {
                                    var aname = ans.QuestionAnswer;
                                    // Yes/no answers stored as "Y" and "N" are shown as "Yes" and
                                    // "No". Any other stored text is shown unchanged.
                                    if (question.QuestionType == QuestionTypes.YesNo)
                                    {
                                        if (aname.Equals("Y"))
                                            aname = "Yes";
                                        else if (aname.Equals("N"))
                                            aname = "No";
                                        AddTableRow(qname, aname);
                                    }
                                    else if (question.QuestionType == QuestionTypes.Time)
                                    {
                                        // Time answers are parsed, converted to local time and
                                        // formatted for the status bar's locality. A question with
                                        // no answer still gets a row with an empty value.
                                        AddTableRow(qname, DateTime.Parse(ans.QuestionAnswer).ToLocalTime().ToLocalString(ServiceContainer.Resolve<StatusBarViewModel>().Locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
                                    }
                                    else
                                        AddTableRow(qname, aname);
                                }
                                else
                                    AddTableRow(qname, "");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear search returning the name of the first item whose id matches. A null list or no
        /// match returns the caller's fallback text.
        /// </summary>
        private string GetListItemName(MelbeMex.Transport.GenericProtocol.Logistics.Lists.IList list, int id, string notFound)
        {
            if (list != null)
                foreach (IListItem item in list)
                    if (id == item.ItemId)
                        return item.Name;
            return notFound;
        }

        /// <summary>
        /// When the pallet job's template allows a single pickup/delivery leg, the leg-type
        /// question is skipped. The new leg is marked as not a pickup and the flow starts at
        /// choosing the leg customer. Otherwise the flow starts by asking for the leg type. Either
        /// way, the answers come back through "NewLegAdded" or the pending question checked in
        /// OnResume.
        /// </summary>
        private void AddLegButtonClick()
        {
            var palletJob = _jobsViewModel.SelectedJob as ShellPalletJob;
            if (palletJob != null && palletJob.PalletJobTemplateInfo != null && palletJob.PalletJobTemplateInfo.SinglePickupDeliveryLeg == true)
            {
                _createNewJobViewModel.IsNewLegPickup = false;
                _createNewJobViewModel.AskSingleQuestion(CreateNewJobViewModel.CreateNewJobQuestions.LegCustomer);
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            }
            else
            {
                _createNewJobViewModel.AskSingleQuestion(CreateNewJobViewModel.CreateNewJobQuestions.ChooseLegType);
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            }
        }

        /// <summary>
        /// Any exception from completing the job is shown as a message with no title. On success,
        /// the view model's "JobCompleted" change pops this screen.
        /// </summary>
        private void CompleteJobButtonClick()
        {
            try
            {
                _jobsViewModel.CompleteJob();
            }
            catch(Exception e)
            {
                _activity.Message("", e.Message);
            }
        }

        /// <summary>
        /// A new adapter is created on each call from the job's current summary legs, so added legs
        /// and status changes show. Nothing happens when no job is selected.
        /// </summary>
        private void UpdateLegsView()
        {
            var job = _jobsViewModel.SelectedJob;
            if (job != null)
                _activity.RunOnUiThread(() =>
                {
                    _legsListView.Adapter = new Adapters.LegAdapter(_activity, Resource.Layout.LegItemLayout, job.SummaryLegs, job);
                });
        }

        private void StartButtonClick()
        {
            // Start is added for any job that has not started, but this cast assumes a
            // ShellDeliveryJob; for other types deliveryJob is null and no question list is found.
            var deliveryJob = _jobsViewModel.SelectedJob as ShellDeliveryJob;
            var questionList = deliveryJob != null ? deliveryJob.GetQuestionList(deliveryJob.StartListId) : null;
            if (questionList != null)
            {
                _jobsViewModel.StartJobActionQuestions(JobActionTypes.StartingJob, questionList);

                _activity.ReplaceContentFragment(new QuestionsWithButtonsFragment(),
                                                "StartJobQuestions");
            }
            else
                _activity.Message("TRY AGAIN LATER", "Start Job Question List hasn't been download, try again latter");
        }

        /// <summary>
        /// Finish is shown only when the finishing action exists, but the question list still comes
        /// from a delivery job's finish list. Without a delivery job or a downloaded list, the
        /// try-again message is shown.
        /// </summary>
        private void FinishButtonClick()
        {
            var deliveryJob = _jobsViewModel.SelectedJob as ShellDeliveryJob;
            var questionList = deliveryJob != null ? deliveryJob.GetQuestionList(deliveryJob.FinishListId) : null;
            if (questionList != null)
            {
                // Same priming order as Start: the action type and questions are set before the
                // question fragment reads them.
                _jobsViewModel.StartJobActionQuestions(JobActionTypes.FinishingJob, questionList);

                _activity.ReplaceContentFragment(new QuestionsWithButtonsFragment(),
                                                "FinishJobQuestions");
            }
            else
                _activity.Message("TRY AGAIN LATER", "Finish Job Question List hasn't been download, try again latter");
        }
    }
}
