/*
 * Shows the currently selected safe journey plan as a table of label and value rows, and offers
 * actions that depend on the plan's status. Both view models are shared instances resolved from
 * ServiceContainer, so the plan (SelectedSJP) and the current amend step (SJPDeclareStep) are
 * shared with the question fragments this screen opens. OnViewCreated builds the four action
 * buttons and the table. OnResume then either hands control to LoadDeclareStep or leaves the
 * screen if no plan is selected. Tapping a row's edit icon stores that row's step in the view
 * model and runs LoadDeclareStep, which opens the matching question screen. A "Y" answer to any of
 * the three confirmation questions sends the activity back.
 */
using System;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Exception = System.Exception;
using ViewModelsButtonsViewModel = MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel;
using Button = MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel.Button;
using DeclareStep = MelbeMex.Transport.Mobile.Logistics.ViewModels.SafeJourneyViewModel.DeclareStep;
using SjpQuestions = MelbeMex.Transport.Mobile.Logistics.ViewModels.SafeJourneyViewModel.SjpQuestions;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.SafeJourney
{
    public class SafeJourneyPlanFragment : Fragment
    {
        /// <summary>
        /// Used only by Amend_Click, to log exceptions it catches instead of letting them escape
        /// the click handler.
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(SafeJourneyPlanFragment));

        /// <summary>
        /// Both views are assigned in OnViewCreated, and UpdateGUI needs _table set before it runs.
        /// </summary>
        protected TextView _tvTitle;
        protected TableLayout _table;

        /// <summary>
        /// Shared toolbar button model; UpdateButtons clears it and fills it with this screen's
        /// buttons.
        /// </summary>
        private readonly ViewModelsButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ViewModelsButtonsViewModel>();

        /// <summary>
        /// Holds SelectedSJP and SJPDeclareStep, which this fragment reads and writes and the
        /// question fragments it opens also use.
        /// </summary>
        private readonly SafeJourneyViewModel _safeJourneyViewModel = ServiceContainer.Resolve<SafeJourneyViewModel>();
        private readonly QuestionsViewModel _questionsModel = ServiceContainer.Resolve<QuestionsViewModel>();

        /// <summary>
        /// Created once per view in OnViewCreated and reused by every UpdateButtons call; they are
        /// null until then.
        /// </summary>
        private Button _declareButton;
        private Button _rejectButton;
        private Button _messageButton;
        private Button _completeButton;

        /// <summary>
        /// Code here expects the host to be a BaseActivity; with any other host the as-cast gives
        /// null.
        /// </summary>
        private BaseActivity _activity { get { return Activity as BaseActivity; } }

        public override void OnAttach(Android.App.Activity activity)
        {
            base.OnAttach(activity);

            // Paired with the removal in OnDetach; without that removal the shared view model
            // would keep calling into a detached fragment.
            _safeJourneyViewModel.OnQuestionAnswered += ViewModel_OnQuestionAnswered;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // attachToRoot is false because the fragment manager adds the returned view to the
            // container itself.
            return inflater.Inflate(Resource.Layout.GenericTableFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // The table and the title are looked up in this fragment's own view.
            _table = view.FindViewById<TableLayout>(Resource.Id.detailsTable);
            _tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _activity.SetTitleTypeface(_tvTitle);
            _tvTitle.Text = "SAFE JOURNEY PLAN";

            // The handlers only forward to the click methods below. The buttons are built here,
            // before OnResume, so they exist by the time UpdateButtons adds them.
            _declareButton = new Button("Declare", Resource.Drawable.sjp, (sender, e) => DeclareClick());
            _rejectButton = new Button("Reject", Resource.Drawable.sjp, (sender, e) => RejectClick());
            _messageButton = new Button("Message", Resource.Drawable.message, (sender, e) => MessageClick());
            _completeButton = new Button("Complete", Resource.Drawable.sjp, (sender, e) => CompleteClick());

            // The table is rebuilt only here, once for each new view.
            UpdateGUI();
        }

        public override void OnPause()
        {
            base.OnPause();
        }

        public override void OnResume()
        {
            base.OnResume();

            // The step held by the view model decides what happens next. With None the buttons are
            // shown; with an amend step the app moves straight to that step's question screen.
            if (_safeJourneyViewModel.SelectedSJP != null)
            {
                LoadDeclareStep();
            }
            else
            {
                // With no plan selected there is nothing to show, so the screen leaves itself.
                FragmentManager.PopBackStack();
            }
        }

        public override void OnDetach()
        {
            base.OnDetach();

            _safeJourneyViewModel.OnQuestionAnswered -= ViewModel_OnQuestionAnswered;
        }

        public void UpdateGUI()
        {
            // Clearing first keeps repeated calls from duplicating rows.
            _table.RemoveAllViews();

            var sjp = _safeJourneyViewModel.SelectedSJP;
            if (sjp != null)
            {
                // Any missing party is shown as "None" rather than left blank.
                AddTableRow("From", sjp.PickupAddress == null ? "None" : sjp.PickupAddress.DispayName);
                AddTableRow("To", sjp.DeliveryAddress == null ? "None" : sjp.DeliveryAddress.DispayName);
                AddTableRow("Consignee", sjp.Consignee == null ? "None" : sjp.Consignee.DispayName);
                AddTableRow("Consignor", sjp.Consignor == null ? "None" : sjp.Consignor.DispayName);
                AddTableRow("Contractor", sjp.Contractor == null ? "None" : sjp.Contractor.DispayName);

                AddTableRow("Status", sjp.StatusDisplayString);

                // Header row for the estimate rows below it; its value cell stays empty.
                AddTableRow("Estimates", string.Empty);

                // A row gets an edit step only when its flag is set in AllowedAmendFlag; otherwise
                // it passes None and gets no edit icon. End and average speed never get a step
                // here.
                AddTableRow("Start", sjp.StartEstimate.ToLocalTime().ToLocalString(ServiceContainer.Resolve<StatusBarViewModel>().Locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond), sjp.AllowedAmendFlag.HasFlag(SafeJourneyAmendFlag.SJP_AMEND_START_TIME) ? DeclareStep.AmendStartTime : DeclareStep.None);
                AddTableRow("End", sjp.EndEstimate.ToLocalTime().ToLocalString(ServiceContainer.Resolve<StatusBarViewModel>().Locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
                AddTableRow("Driving\n(min)", sjp.DrivingMinsEstimate, sjp.AllowedAmendFlag.HasFlag(SafeJourneyAmendFlag.SJP_AMEND_DRIVING_MINUTES_EST) ? DeclareStep.AmendDrivingMinutes : DeclareStep.None);
                AddTableRow("Rest\n(min)", sjp.LongRestMinEstimate, sjp.AllowedAmendFlag.HasFlag(SafeJourneyAmendFlag.SJP_AMEND_LONG_REST_MIN_EST) ? DeclareStep.AmendLongRestMinutes : DeclareStep.None);
                AddTableRow("Short Rest\n(min)", sjp.ShortRestMinEstimate, sjp.AllowedAmendFlag.HasFlag(SafeJourneyAmendFlag.SJP_AMEND_SHORT_REST_MIN_EST) ? DeclareStep.AmendShortRestMinutes : DeclareStep.None);
                // Turns metres into the kilometres the label names, for example 12000 metres shows
                // as 12.
                AddTableRow("Distance\n(km)", sjp.DistanceMetresEstimate / 1000, sjp.AllowedAmendFlag.HasFlag(SafeJourneyAmendFlag.SJP_AMEND_DISTANCE_EST) ? DeclareStep.AmendDistanceEst : DeclareStep.None);

                // When the estimate has a fraction, the cast to int drops it, so 62.8 shows as 62.
                // With no estimate a dash is shown.
                var aveSpeedStr = sjp.AverageSpeedKmnEstimate == null ? "-" : ((int)sjp.AverageSpeedKmnEstimate).ToString();
                AddTableRow("Ave Speed\n(km/h)", aveSpeedStr);

                var trailers = sjp.Trailers;
                // The "Trailers" header row carries the amend step, and each trailer row is
                // display only. With no trailers, the single "None" row carries the step, so
                // trailers can still be added.
                if (trailers != null && trailers.Count > 0)
                {
                    AddTableRow("Trailers", string.Empty, sjp.AllowedAmendFlag.HasFlag(SafeJourneyAmendFlag.SJP_AMEND_TRAILERS) ? DeclareStep.AmendTrailer : DeclareStep.None);
                    foreach (var trailer in trailers)
                    {
                        AddTableRow("Trailer " + trailer.Sequence, trailer.Name);
                    }
                }
                else
                    AddTableRow("Trailers", "None", sjp.AllowedAmendFlag.HasFlag(SafeJourneyAmendFlag.SJP_AMEND_TRAILERS) ? DeclareStep.AmendTrailer : DeclareStep.None);

                var tasks = sjp.Tasks;
                if (tasks != null && tasks.Count > 0)
                {
                    AddTableRow("Tasks", string.Empty, sjp.AllowedAmendFlag.HasFlag(SafeJourneyAmendFlag.SJP_AMEND_TASKS) ? DeclareStep.AmendTask : DeclareStep.None);
                    foreach (var task in tasks)
                    {
                        // A task's address, if present, goes on its own row with an empty label
                        // under the task.
                        AddTableRow("Task " + task.Sequence, task.Description);
                        if (task.Address != null)
                            AddTableRow(string.Empty, task.Address.DispayName);
                    }
                }
                else
                    AddTableRow("Tasks", "None", sjp.AllowedAmendFlag.HasFlag(SafeJourneyAmendFlag.SJP_AMEND_TASKS) ? DeclareStep.AmendTask : DeclareStep.None);

                AddTableRow("Comments", sjp.Comments);
            }

            // Applies the settings font to the finished table, so this must run after all rows are
            // added.
            _activity.SetTypefaceToSettings(_table);
        }

        public void UpdateButtons()
        {
            // The button list is rebuilt inside the callback given to RefreshUI. Any status not
            // listed below leaves the toolbar with no buttons.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                var sjp = _safeJourneyViewModel.SelectedSJP;
                if (sjp != null)
                {
                    switch (sjp.Status)
                    {
                        // Plans that have not yet been acted on can be declared, rejected or
                        // messaged.
                        case SafeJourneyStatus.SJP_STATUS_NEW:
                        case SafeJourneyStatus.SJP_STATUS_UPDATE:
                        case SafeJourneyStatus.SJP_STATUS_SEARCH_NEW:
                            _buttonsViewModel.AddButton(_declareButton);
                            _buttonsViewModel.AddButton(_rejectButton);
                            _buttonsViewModel.AddButton(_messageButton);
                            break;
                        // Plans in these states offer only messaging and completion.
                        case SafeJourneyStatus.SJP_STATUS_ACCEPT:
                        case SafeJourneyStatus.SJP_STATUS_WITHDRAW:
                        case SafeJourneyStatus.SJP_STATUS_SEARCH_ACCEPT:
                            _buttonsViewModel.AddButton(_messageButton);
                            _buttonsViewModel.AddButton(_completeButton);
                            break;
                    }
                }
            });
        }

        private void ViewModel_OnQuestionAnswered(SafeJourneyViewModel.SjpQuestions sjpQuestion, string answer)
        {
            // Only the three confirmation questions matter here. Any other question, or any answer
            // other than "Y", is ignored.
            if (sjpQuestion == SafeJourneyViewModel.SjpQuestions.ConfirmComplete || sjpQuestion == SafeJourneyViewModel.SjpQuestions.ConfirmDeclare || sjpQuestion == SafeJourneyViewModel.SjpQuestions.ConfirmReject)
            {
                if (answer == "Y")
                    _activity.OnBackPressed();
            }
        }

        private void MessageClick()
        {
            _activity.ReplaceContentFragment(new SafeJourneyMessageListFragment(), "SafeJourneyMessageList");
        }

        private void AmendClick()
        {
            _safeJourneyViewModel.SJPDeclareStep = SafeJourneyViewModel.DeclareStep.AmendDrivingMinutes;
            LoadDeclareStep();
        }

        private void RejectClick()
        {
            // The reject answer comes back through ViewModel_OnQuestionAnswered while this
            // fragment is still attached.
            _safeJourneyViewModel.AskSingleQuestion(SjpQuestions.ConfirmReject);
            _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
        }

        private void DeclareClick()
        {
            // A plan with a positive StartQuestionID runs its configured start questions in
            // QuestionsWithButtonsFragment. If that setup fails, the screen pops back instead.
            // Plans without such a question get a single declare confirmation.
            if (_safeJourneyViewModel.SelectedSJP.StartQuestionID.HasValue && _safeJourneyViewModel.SelectedSJP.StartQuestionID.Value > 0)
            {
                if (_safeJourneyViewModel.SetupQuestion(SjpQuestions.StartQuestion))
                {
                    _activity.ReplaceContentFragment(new QuestionsWithButtonsFragment(), "SJPQuestions");
                }
                else
                {
                    FragmentManager.PopBackStack();
                }
            }
            else
            {
                _safeJourneyViewModel.AskSingleQuestion(SjpQuestions.ConfirmDeclare);
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            }
        }

        private void CompleteClick()
        {
            // Same pattern as DeclareClick, but for the plan's end question and the completion
            // confirmation.
            if (_safeJourneyViewModel.SelectedSJP.EndQuestionID.HasValue && _safeJourneyViewModel.SelectedSJP.EndQuestionID.Value > 0)
            {
                if (_safeJourneyViewModel.SetupQuestion(SjpQuestions.EndQuestion))
                {
                    _activity.ReplaceContentFragment(new QuestionsWithButtonsFragment(), "SJPQuestions");
                }
                else
                {
                    FragmentManager.PopBackStack();
                }
            }
            else
            {
                _safeJourneyViewModel.AskSingleQuestion(SjpQuestions.ConfirmComplete);
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            }
        }

        private void LoadDeclareStep()
        {
            // A step of None just refreshes the buttons. Field and address steps use the generic
            // question screen. Trailer and task steps have their own screens. Any other step does
            // nothing.
            switch (_safeJourneyViewModel.SJPDeclareStep)
            {
                case SafeJourneyViewModel.DeclareStep.None:
                    UpdateButtons();
                    break;
                case SafeJourneyViewModel.DeclareStep.AmendDrivingMinutes:
                case SafeJourneyViewModel.DeclareStep.AmendNonDrivingWorkMinutes:
                case SafeJourneyViewModel.DeclareStep.AmendLongRestMinutes:
                case SafeJourneyViewModel.DeclareStep.AmendShortRestMinutes:
                case SafeJourneyViewModel.DeclareStep.AmendStartTime:
                case SafeJourneyViewModel.DeclareStep.AmendDistanceEst:
                case SafeJourneyViewModel.DeclareStep.AmendPickUpAddressRequired:
                case SafeJourneyViewModel.DeclareStep.AmendPickUpAddressName:
                case SafeJourneyViewModel.DeclareStep.AmendPickUpAddressStreet:
                case SafeJourneyViewModel.DeclareStep.AmendPickUpAddressSuburb:
                case SafeJourneyViewModel.DeclareStep.AmendPickUpAddressState:
                case SafeJourneyViewModel.DeclareStep.AmendPickUpAddressPostcode:
                case SafeJourneyViewModel.DeclareStep.AmendDeliveryAddressRequired:
                case SafeJourneyViewModel.DeclareStep.AmendDeliveryAddressName:
                case SafeJourneyViewModel.DeclareStep.AmendDeliveryAddressStreet:
                case SafeJourneyViewModel.DeclareStep.AmendDeliveryAddressSuburb:
                case SafeJourneyViewModel.DeclareStep.AmendDeliveryAddressState:
                case SafeJourneyViewModel.DeclareStep.AmendDeliveryAddressPostcode:
                case SafeJourneyViewModel.DeclareStep.AmendConsignorRequired:
                case SafeJourneyViewModel.DeclareStep.AmendConsignorName:
                case SafeJourneyViewModel.DeclareStep.AmendConsignorStreet:
                case SafeJourneyViewModel.DeclareStep.AmendConsignorSuburb:
                case SafeJourneyViewModel.DeclareStep.AmendConsignorState:
                case SafeJourneyViewModel.DeclareStep.AmendConsignorPostcode:
                case SafeJourneyViewModel.DeclareStep.AmendConsigneeRequired:
                case SafeJourneyViewModel.DeclareStep.AmendConsigneeName:
                case SafeJourneyViewModel.DeclareStep.AmendConsigneeStreet:
                case SafeJourneyViewModel.DeclareStep.AmendConsigneeSuburb:
                case SafeJourneyViewModel.DeclareStep.AmendConsigneeState:
                case SafeJourneyViewModel.DeclareStep.AmendConsigneePostcode:
                case SafeJourneyViewModel.DeclareStep.AmendContractorRequired:
                case SafeJourneyViewModel.DeclareStep.AmendContractorName:
                case SafeJourneyViewModel.DeclareStep.AmendContractorStreet:
                case SafeJourneyViewModel.DeclareStep.AmendContractorSuburb:
                case SafeJourneyViewModel.DeclareStep.AmendContractorState:
                case SafeJourneyViewModel.DeclareStep.AmendContractorPostcode:
                case SafeJourneyViewModel.DeclareStep.AddNewTrailer:
                    // The question is prepared in the view model before the fragment that shows it
                    // replaces this one.
                    _safeJourneyViewModel.AskQuestion();
                    _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                    break;
                case SafeJourneyViewModel.DeclareStep.AmendTrailer:
                    _safeJourneyViewModel.AskQuestion();
                    _activity.ReplaceContentFragment(new SafeJourneyPlanTrailersQuestionFragment(), "SJPTrailersQuestion");
                    break;
                case SafeJourneyViewModel.DeclareStep.AmendTask:
                    _safeJourneyViewModel.AskQuestion();
                    _activity.ReplaceContentFragment(new SafeJourneyPlanTasksFragment(), "SJPTasksQuestion");
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Adds one label/value row; a step other than None also adds an edit icon that starts that
        /// step. Reads SelectedSJP without a null check, so callers must first make sure a plan is
        /// selected, as UpdateGUI does.
        /// </summary>
        protected void AddTableRow(string label, object value, SafeJourneyViewModel.DeclareStep step = SafeJourneyViewModel.DeclareStep.None)
        {
            // Once StatusByte reaches 3 or more, every row loses its edit icon whatever the amend
            // flags allow.
            if (_safeJourneyViewModel.SelectedSJP.StatusByte >= 3)
                step = SafeJourneyViewModel.DeclareStep.None;

            // Margins set through layout params are in pixels.
            var tableRow = new TableRow(Activity)
            {
                LayoutParameters = new TableRow.LayoutParams { BottomMargin = 25 }
            };

            var labelText = new TextView(Activity)
            {
                Text = label,

                LayoutParameters = new TableRow.LayoutParams
                {
                    RightMargin = 10,
                    BottomMargin = 25
                },
            };

            tableRow.AddView(labelText);

            var textView = new TextView(Activity)
            {
                Text = value == null ? string.Empty : value.ToString(),

                LayoutParameters = new TableRow.LayoutParams
                {
                    RightMargin = 10,
                    BottomMargin = 25
                },
            };

            tableRow.AddView(textView);

            if (step != SafeJourneyViewModel.DeclareStep.None)
            {
                var imageView = new ImageView(Activity);
                imageView.SetImageResource(Resource.Drawable.edit);
                // A width of -1 is match-parent; the height follows the main view model's list
                // item height.
                imageView.LayoutParameters = new TableRow.LayoutParams(-1, _activity.ViewModelMain.ListItemHeight);
                // The step is stored in the icon's Tag so that one shared Amend_Click handler can
                // tell which row was tapped.
                imageView.Tag = new Utilities.Holder<SafeJourneyViewModel.DeclareStep>(step);
                imageView.Click += Amend_Click;
                tableRow.AddView(imageView);
            }

            _table.AddView(tableRow);
        }

        private void Amend_Click(object sender, EventArgs e)
        {
            try
            {
                // Each cast and check simply skips the action when the sender or tag is not what
                // AddTableRow set. Exceptions are logged and not rethrown, so a failure while
                // loading the step leaves the user on this screen.
                var imageView = sender as ImageView;
                if (imageView != null)
                {
                    var holder = imageView.Tag as Utilities.Holder<SafeJourneyViewModel.DeclareStep>;
                    if (holder != null)
                    {
                        var value = holder.Value;
                        if (value != SafeJourneyViewModel.DeclareStep.None)
                        {
                            _safeJourneyViewModel.SJPDeclareStep = value;
                            LoadDeclareStep();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                _log.Error(exc.Message, exc);
            }
        }

    }
}
