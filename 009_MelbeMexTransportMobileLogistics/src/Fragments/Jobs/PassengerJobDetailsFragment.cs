/*
 * Displays one stop of the selected passenger job in an Android fragment: the stop's name and
 * address, its passenger actions, and a button set that depends on the stop's state, placed in a
 * shared button bar. On resume the fragment subscribes to the jobs and passenger view models and
 * then does one of three things: returns to the "Jobs" back-stack entry when no job is selected,
 * opens a passenger or question fragment when a question is pending, or rebuilds the screen. On
 * pause it unsubscribes. Property-change events rebuild the buttons or the whole table on the UI
 * thread. Bitmaps decoded for edit icons are tracked so they can be recycled before each rebuild
 * and on destroy.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    using System.Collections.Generic;

    using Android.App;
    using Android.Graphics;
    using Android.OS;
    using Android.Views;
    using Android.Widget;

    using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
    using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger;
    using MelbeMex.Transport.Mobile.Logistics.Activities;
    using MelbeMex.Transport.Mobile.Logistics.Utilities;
    using MelbeMex.Transport.Mobile.Logistics.ViewModels;

    using log4net;

    using Button = MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel.Button;
    using Object = Java.Lang.Object;

    public class PassengerJobDetailsFragment : Fragment
    {
        /// <summary>
        /// Shared button bar model resolved from the service container; UpdateButtons clears it and
        /// refills it with this fragment's buttons.
        /// </summary>
        private readonly ButtonsViewModel _buttonsViewModel =
            ServiceContainer.Resolve<ButtonsViewModel>();

        /// <summary>
        /// Host activity cast to BaseActivity in OnAttach; the fragment relies on it for UI-thread
        /// dispatch, fragment replacement, navigation and typefaces.
        /// </summary>
        private BaseActivity _activity;

        /// <summary>
        /// Button instances are built once in OnViewCreated and added to the shared bar again each
        /// time UpdateButtons runs.
        /// </summary>
        private Button _addPassengerButton;
        private Button _arriveButton;
        private Button _jobCompleteButton;
        private Button _legCompleteButton;
        private Button _mapButton;
        private Button _newStopButton;
        private TableLayout _table;

        private TextView _tvTitle;

        /// <summary>
        /// Bitmaps decoded by AddLabelValueEdit, kept here so RecycleBitmaps can free them.
        /// </summary>
        private List<Bitmap> _images;

        private ILog _log = LogManager.GetLogger(typeof(PassengerJobDetailsFragment));

        private readonly JobsViewModel _jobsViewModel =
            ServiceContainer.Resolve<JobsViewModel>();

        private readonly PassengerJobViewModel _passengerViewModel =
            ServiceContainer.Resolve<PassengerJobViewModel>();

        private LinearLayout _photoTable;

        private Button _stopsButton;

        /// <summary>
        /// Created in the constructor so RecycleBitmaps can run in OnDestroy even if no edit row
        /// was ever built.
        /// </summary>
        public PassengerJobDetailsFragment()
        {
            _images = new List<Bitmap>();
        }

        public override View OnCreateView(
            LayoutInflater inflater,
            ViewGroup container,
            Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.LegDetailsFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // The title comes from this fragment's own view, while the table and photo container
            // are found through the host activity's view hierarchy.
            _tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _tvTitle.Text = "Job Details";

            _table = Activity.FindViewById<TableLayout>(Resource.Id.legDetailsTable);
            _photoTable = Activity.FindViewById<LinearLayout>(Resource.Id.legDetailsPhotoTable);

            // Each handler ignores sender and args and forwards to a private click method; the
            // same instances are reused on every rebuild.
            _stopsButton = new Button(
                "Stops",
                Resource.Drawable.passengerJobSelected,
                (sender, e) => StopsClick());

            _arriveButton = new Button(
                "Arrive",
                Resource.Drawable.arrived_at_job,
                (sender, e) => ArriveClick());

            _legCompleteButton = new Button(
                "Complete",
                Resource.Drawable.completed_job,
                (sender, e) => LegCompleteClick());

            _mapButton = new Button(
                "Map",
                Resource.Drawable.map,
                (sender, e) => MapButton_Click());

            _addPassengerButton = new Button(
                "Add\nPassenger",
                Resource.Drawable.passengerBoard,
                (sender, e) => AddPassenger_Click());

            _newStopButton = new Button(
                "New Stop",
                Resource.Drawable.passengerBoard,
                (sender, e) => NewStopClick());

            _jobCompleteButton = new Button(
                "Job\nComplete",
                Resource.Drawable.map,
                (sender, e) => JobComplete_Click());

            // The title typeface is applied through RunOnUiThread on the host activity.
            _activity.RunOnUiThread(
                () =>
                {
                    _activity.SetTitleTypeface(_tvTitle);
                });
        }

        public override void OnResume()
        {
            base.OnResume();

            // Handlers are added here and removed in OnPause, so only a resumed fragment reacts to
            // view model changes.
            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;
            _passengerViewModel.PropertyChanged += PassengerViewModel_PropertyChanged;

            // With no selected job there is nothing to show; PopBackStackFlags.None pops the
            // entries above the "Jobs" entry and keeps that entry.
            if (_jobsViewModel.SelectedJob == null)
            {
                FragmentManager.PopBackStack(
                    "Jobs",
                    PopBackStackFlags.None);

                return;
            }

            // A pending question takes priority over drawing the details. NewPassengerToBoard
            // opens the passenger screen directly, without AskSingleQuestion; any other question
            // except None is asked first, then the question screen opens.
            if (_passengerViewModel.QuestionToAsk
                == PassengerJobViewModel.PassengerJobQuestions.NewPassengerToBoard)
            {
                _activity.ReplaceContentFragment(
                    new PassengerFragment(),
                    "Passenger");
            }
            else if (_passengerViewModel.QuestionToAsk
                     != PassengerJobViewModel.PassengerJobQuestions.None)
            {
                _passengerViewModel.AskSingleQuestion(
                    _passengerViewModel.QuestionToAsk);

                _activity.ReplaceContentFragment(
                    new QuestionFragment(),
                    "Question");
            }
            else
            {
                // The table and buttons are rebuilt only when no question is pending.
                UpdateGui();
            }
        }

        public override void OnPause()
        {
            base.OnPause();

            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
            _passengerViewModel.PropertyChanged -= PassengerViewModel_PropertyChanged;
        }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);

            _activity = activity as BaseActivity;
        }

        public override void OnDestroy()
        {
            // Bitmaps are freed before the base OnDestroy runs.
            RecycleBitmaps();

            base.OnDestroy();
        }

        /// <summary>
        /// Recycles every tracked bitmap and then empties the list, so a later call never recycles
        /// the same bitmap twice.
        /// </summary>
        private void RecycleBitmaps()
        {
            foreach(var b in _images)
            {
                b.Recycle();
            }

            _images.Clear();
        }

        private void JobsViewModelOnPropertyChanged(
            object sender,
            System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // A deleted or reloaded job sends the user back to the jobs list, and a leg status
            // change refreshes only the buttons, not the table.
            if (propertyChangedEventArgs.PropertyName == "JobDeleted")
            {
                FragmentManager.PopBackStack(
                    "Jobs",
                    PopBackStackFlags.None);
            }
            else if (propertyChangedEventArgs.PropertyName == "SelectedLegStatusChanged")
            {
                _activity.RunOnUiThread(UpdateButtons);
            }
            else if (propertyChangedEventArgs.PropertyName == "JobReloaded")
            {
                FragmentManager.PopBackStack(
                    "Jobs",
                    PopBackStackFlags.None);
            }
        }

        private void PassengerViewModel_PropertyChanged(
            object sender,
            System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Any of these three events rebuilds the whole screen on the UI thread, because the
            // shown stop, its passengers or its address may have changed.
            if (propertyChangedEventArgs.PropertyName == "StopChanged"
                || propertyChangedEventArgs.PropertyName == "PassengerAdded"
                || propertyChangedEventArgs.PropertyName == "AddressUpdated")
            {
                _activity.RunOnUiThread(UpdateGui);
            }
        }

        /// <summary>
        /// Button order is fixed: Stops first, then the buttons for the shown leg, then New Stop if
        /// the job allows it, then Job Complete last.
        /// </summary>
        private void UpdateButtons()
        {
            _buttonsViewModel.RefreshUI(
                () =>
                {
                    _buttonsViewModel.ClearButtons();

                    _buttonsViewModel.AddButton(_stopsButton);

                    // A shown leg other than the current one takes precedence. If that leg is not
                    // yet arrived or on route, it gets Arrive and Map, with no coordinate check
                    // here.
                    if (_passengerViewModel.ShowLegWhichIsNotCurrentLeg != null
                        && (_passengerViewModel.ShowLegWhichIsNotCurrentLeg.Status == LegStatus.NotYetArrived
                            || _passengerViewModel.ShowLegWhichIsNotCurrentLeg.Status == LegStatus.OnRoute))
                    {
                        _buttonsViewModel.AddButton(_arriveButton);
                        _buttonsViewModel.AddButton(_mapButton);
                    }
                    else if (_passengerViewModel.PassengerJob.CurrentStop != null)
                    {
                        if (_passengerViewModel.PassengerJob.CurrentStop.Status == LegStatus.NotYetArrived
                            || _passengerViewModel.PassengerJob.CurrentStop.Status == LegStatus.OnRoute)
                        {
                            _buttonsViewModel.AddButton(_arriveButton);

                            // A zero latitude or zero longitude hides Map; for example, latitude
                            // -37.8 with longitude 0 gives Arrive alone.
                            if (_passengerViewModel.PassengerJob.CurrentStop.Location.Latitude != 0
                                && _passengerViewModel.PassengerJob.CurrentStop.Location.Longitude != 0)
                            {
                                _buttonsViewModel.AddButton(_mapButton);
                            }
                        }
                        else
                        {
                            // Any other status of the current stop, such as after arrival, offers
                            // Complete and Add Passenger instead of Arrive.
                            _buttonsViewModel.AddButton(_legCompleteButton);
                            _buttonsViewModel.AddButton(_addPassengerButton);
                        }
                    }

                    if (_passengerViewModel.PassengerJob.CanCreateStops)
                    {
                        _buttonsViewModel.AddButton(_newStopButton);
                    }

                    _buttonsViewModel.AddButton(_jobCompleteButton);
                });
        }

        /// <summary>
        /// Old bitmaps are recycled first, because rebuilding the table decodes fresh edit icons.
        /// The buttons are refreshed, then the table is emptied and refilled.
        /// </summary>
        private void UpdateGui()
        {
            RecycleBitmaps();

            UpdateButtons();

            _table.RemoveAllViews();

            // Same leg choice as MapButton_Click: the explicitly shown leg if set, otherwise the
            // job's current stop.
            var legToDisplay = _passengerViewModel.ShowLegWhichIsNotCurrentLeg
                               ?? _passengerViewModel.PassengerJob.CurrentStop;
                               
            if (legToDisplay == null)
            {
                // With no leg to show, the table holds only this hint row.
                AddLabel("To create a new stop at the current location press 'New Stop' or wait for a passenger to swipe their card.");
            }
            else
            {
                // Name and address can be edited only on a stop the user created that is not yet
                // complete; otherwise they are plain text.
                if (legToDisplay.IsLegComplete
                    || !_passengerViewModel.PassengerJob.IsLegUserCreated(legToDisplay.LegId))
                {
                    AddLabelValue("Next Stop:", legToDisplay.Title);
                }
                else
                {
                    AddLabelValueEdit(
                        "Next Stop:",
                        legToDisplay.Title,
                        PassengerJobViewModel.PassengerJobQuestions.StopName);
                }

                if (legToDisplay.IsLegComplete
                    || !_passengerViewModel.PassengerJob.IsLegUserCreated(legToDisplay.LegId))
                {
                    AddLabelValue("Address:", legToDisplay.Location.Address);
                }
                else
                {
                    AddLabelValueEdit(
                        "Address:",
                        legToDisplay.Location.Address,
                        PassengerJobViewModel.PassengerJobQuestions.StopAddress);
                }
               
                // Walks the actions from the highest index down to zero, so the last action is
                // listed first. Only Passenger-type actions are shown, cast to
                // PassengerStopLegAction.
                for (var i = legToDisplay.ActionsCount - 1; i >= 0; i--)
                {
                    var action = legToDisplay[i];
                    if (action.LegActionType == LegActionTypes.Passenger)
                    {
                        AddPassenger(action as PassengerStopLegAction);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a single TextView straight into the table, not inside a TableRow, with a 10-pixel
        /// right margin.
        /// </summary>
        private void AddLabel(string label)
        {
            var v = new TextView(_activity);
            v.Text = label;
            var lParams = new TableRow.LayoutParams();
            lParams.RightMargin = 10;
            v.LayoutParameters = lParams;
            _table.AddView(v);

            _activity.SetTypefaceToSettings(v);
        }

        /// <summary>
        /// Builds a two-column row: a label with a 10-pixel right margin, then the value.
        /// </summary>
        private void AddLabelValue(string label, string value)
        {
            var tableRow = new TableRow(_activity);

            var v = new TextView(_activity);
            v.Text = label;
            var lParams = new TableRow.LayoutParams();
            lParams.RightMargin = 10;
            v.LayoutParameters = lParams;
            tableRow.AddView(v);

            v = new TextView(_activity);
            v.Text = value;
            tableRow.AddView(v);

            _table.AddView(tableRow);

            _activity.SetTypefaceToSettings(tableRow);
        }

        /// <summary>
        /// Same two columns as AddLabelValue plus an edit icon; tapping the icon asks the given
        /// question and opens the question screen.
        /// </summary>
        private void AddLabelValueEdit(
            string label,
            string value,
            PassengerJobViewModel.PassengerJobQuestions question)
        {
            var tableRow = new TableRow(_activity);

            var v = new TextView(_activity);
            v.Text = label;
            var lParams = new TableRow.LayoutParams();
            lParams.RightMargin = 10;
            v.LayoutParameters = lParams;
            tableRow.AddView(v);

            v = new TextView(_activity);
            v.Text = value;
            tableRow.AddView(v);

            var edit = new ImageView(_activity);
            // The resource is decoded at full size and scaled to 50x50. Both bitmaps are tracked,
            // so the unscaled one is also recycled later, though only the scaled one is shown.
            var bmp = BitmapFactory.DecodeResource(_activity.Resources, Resource.Drawable.questionEdit);
            var bmp2 = Bitmap.CreateScaledBitmap(bmp, 50, 50, true);
            _images.Add(bmp);
            _images.Add(bmp2);
            edit.SetImageBitmap(bmp2);
            // The question is stored in the view's Tag and read back at click time, not taken from
            // the method argument.
            edit.Tag = new Holder<PassengerJobViewModel.PassengerJobQuestions>(question);
            edit.Click += (sender, args) => 
            {
                _passengerViewModel.AskSingleQuestion(((Holder<PassengerJobViewModel.PassengerJobQuestions>)edit.Tag).Value);

                _activity.ReplaceContentFragment(
                    new QuestionFragment(),
                    "Question");
            };
            tableRow.AddView(edit);

            _table.AddView(tableRow);

            _activity.SetTypefaceToSettings(tableRow);
        }

        /// <summary>
        /// Each passenger takes a RelativeLayout of full width (-1) and the configured list item
        /// height, followed by a Space row of the configured spacer height. PassengerLayout is
        /// inflated into that RelativeLayout.
        /// </summary>
        private void AddPassenger(PassengerStopLegAction action)
        {
            var lin = new RelativeLayout(_activity);
            _table.AddView(lin, -1, _activity.ViewModelMain.ListItemHeight);

            var space = new Space(_activity);
            _table.AddView(space, -1, _activity.ViewModelMain.ListSpacerHeight);

            var layout = LayoutInflater.From(_activity).Inflate(Resource.Layout.PassengerLayout, lin);

            var ivComplete = (ImageView)layout.FindViewById(Resource.Id.ivComplete);

            // The completed tick is hidden while the action is pending or in progress, and visible
            // for every other status.
            if (action.Status == LegActionStatus.Pending
                || action.Status == LegActionStatus.InProgress)
            {
                ivComplete.Visibility = ViewStates.Invisible;
            }
            
            var board = (ImageView)layout.FindViewById(Resource.Id.ivBoard);
            // Boarded keeps the layout's default board image; Disembarked gets the disembark icon,
            // and any other value gets the unknown icon.
            switch (action.PassengerStopAction)
            {
                case PassengerStopAction.Disembarked:
                    board.SetImageResource(Resource.Drawable.passengerDisembark);
                    break;
                case PassengerStopAction.Boarded:
                    break;
                default:
                    board.SetImageResource(Resource.Drawable.passengerUnknown);
                    break;
            }
            

            var passengerName = (TextView)layout.FindViewById(Resource.Id.tvPassengerName);
            passengerName.Text = action.Title;

            var next = (ImageView)layout.FindViewById(Resource.Id.ivNext);
            // Tapping the arrow makes this action the selected passenger and opens the passenger
            // screen; the action is read back from the Tag.
            next.Tag = new Holder<PassengerStopLegAction>(action);
            next.Click += (sender, e) =>
            {
                var a = ((Holder<PassengerStopLegAction>)next.Tag).Value;
                _passengerViewModel.SelectedPassenger = a;
                _activity.ReplaceContentFragment(new PassengerFragment(), "Passenger");
            };

            // Applies the bundled Effra regular font at the normal text size to the whole inflated
            // passenger row.
            _activity.SetTypeface(layout, "fonts/effra_regular.ttf", _activity.ViewModelMain.TextSizeNormal);
        }

        private void StopsClick()
        {
            _activity.ReplaceContentFragment(
                new StopsFragment(),
                "Stops");
        }

        private void ArriveClick()
        {
            // When the view model reports that arrival failed, a status bar message is shown
            // instead.
            if (!_passengerViewModel.Arrived())
            {
                ServiceContainer.Resolve<StatusBarViewModel>()
                    .UpdateStatusText(
                        "Can't arrive at this stop", true);
            }
        }

        private void LegCompleteClick()
        {
            // Only tells the job to complete its current stop; the screen is not rebuilt here.
            _passengerViewModel.PassengerJob.CompleteCurrentStop();
        }

        private void MapButton_Click()
        {
            // Uses the same leg as the table, so the navigation target matches the stop on screen.
            var legToDisplay = _passengerViewModel.ShowLegWhichIsNotCurrentLeg
                               ?? _passengerViewModel.PassengerJob.CurrentStop;

            _activity.StartNavigation(
                legToDisplay.Location.Latitude,
                legToDisplay.Location.Longitude,
                legToDisplay.Location.Address);
        }

        /// <summary>
        /// Adding a passenger starts with the board-or-disembark question on the question screen.
        /// </summary>
        private void AddPassenger_Click()
        {
            _passengerViewModel.AskSingleQuestion(
                PassengerJobViewModel.PassengerJobQuestions.BoardOrDisembark);

            _activity.ReplaceContentFragment(
                new QuestionFragment(),
                "Question");
        }

        private void JobComplete_Click()
        {
            // While passengers are on board, the job is not completed yet; the disembark-all
            // question is asked first. With none aboard, the job is completed and the top
            // back-stack entry is popped.
            if (_passengerViewModel.PassengerJob.CurrentPassengers.Count > 0)
            {
                _passengerViewModel.AskSingleQuestion(
                    PassengerJobViewModel.PassengerJobQuestions.DisembarkAllPassengers);

                _activity.ReplaceContentFragment(
                    new QuestionFragment(),
                    "Question");
            }
            else
            {
                _passengerViewModel.PassengerJob.CompleteJob();
                FragmentManager.PopBackStack();
            }
        }

        private void NewStopClick()
        {
            // Starting a new stop is handled entirely by the passenger view model.
            _passengerViewModel.StartAddNewStop();
        }
    }
}
