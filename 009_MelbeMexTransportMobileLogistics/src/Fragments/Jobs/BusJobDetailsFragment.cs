/*
 * Shows the details of a bus job's stop as label rows, editable name and address rows and one row
 * per sold ticket, and sets the action buttons for that stop. The stop shown is one chosen for
 * viewing, or else the current stop. OnAttach stores the host activity, OnViewCreated finds the
 * views and builds the button objects, and OnResume subscribes to the jobs and bus view models.
 * OnResume then either leaves, opens a pending question or ticket summary screen, or draws the
 * details. Property change events redraw the buttons or the whole view on the UI thread, or pop
 * back to the "Jobs" entry, until OnPause unsubscribes. Bitmaps decoded for edit icons are tracked
 * so they can be recycled on each redraw and on destroy.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using PopBackStackFlags = Android.App.PopBackStackFlags;
using Object = Java.Lang.Object;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class BusJobDetailsFragment : Fragment
    {
        private ILog _log = LogManager.GetLogger(typeof(BusJobDetailsFragment));
        /// <summary>
        /// Set in OnAttach, which runs before OnViewCreated and OnResume use it; it is null if the
        /// host activity is not a BaseActivity.
        /// </summary>
        private BaseActivity _activity;

        private TextView _tvTitle;
        private TableLayout _table;
        private LinearLayout _photoTable;

        /// <summary>
        /// Resolved from ServiceContainer when the fragment is constructed; the fragment reads and
        /// changes their state, and listens to their PropertyChanged events only while resumed.
        /// </summary>
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
        private readonly BusJobViewModel _busViewModel = ServiceContainer.Resolve<BusJobViewModel>();

        /// <summary>
        /// Built once per view creation in OnViewCreated, then re-added to the button bar in
        /// whichever set UpdateButtons picks for the stop's status.
        /// </summary>
        private ButtonsViewModel.Button _stopsButton;
        private ButtonsViewModel.Button _arriveButton;
        private ButtonsViewModel.Button _legCompleteButton;
        private ButtonsViewModel.Button _mapButton;
        private ButtonsViewModel.Button _addPassengerButton;
        private ButtonsViewModel.Button _jobCompleteButton;

        /// <summary>
        /// Holds both the decoded and the scaled bitmap of every edit icon drawn, so RecycleBitmaps
        /// can release them before a redraw and on destroy.
        /// </summary>
        private List<Bitmap> _images;

        public BusJobDetailsFragment()
        {
            _images = new List<Bitmap>();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.LegDetailsFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _tvTitle.Text = "Job Details";

            _table = Activity.FindViewById<TableLayout>(Resource.Id.legDetailsTable);

            _photoTable = Activity.FindViewById<LinearLayout>(Resource.Id.legDetailsPhotoTable);

            // Each handler only forwards to a private method, so the button objects can be
            // re-added on every refresh without rebinding handlers.
            _stopsButton = new ButtonsViewModel.Button("Stops", Resource.Drawable.passengerJobSelected, (sender, e) => { StopsClick(); });
            _arriveButton = new ButtonsViewModel.Button("Arrive", Resource.Drawable.arrived_at_job, (sender, e) => { ArriveClick(); });
            _legCompleteButton = new ButtonsViewModel.Button("Complete", Resource.Drawable.completed_job, (sender, e) => { LegCompleteClick(); });
            _mapButton = new ButtonsViewModel.Button("Map", Resource.Drawable.map, (sender, e) => { MapButton_Click(); });
            _addPassengerButton = new ButtonsViewModel.Button("Add\nPassenger", Resource.Drawable.passengerBoard, (sender, e) => { AddPassenger_Click(); });
            _jobCompleteButton = new ButtonsViewModel.Button("Job\nComplete", Resource.Drawable.map, (sender, e) => { JobComplete_Click(); });

            // Depends on _activity, so OnAttach must already have run.
            _activity.RunOnUiThread(() => _activity.SetTitleTypeface(_tvTitle));
        }

        public override void OnResume()
        {
            base.OnResume();

            // Subscribing before the checks below leaves the handlers attached even when the
            // method returns early; OnPause removes them in every case.
            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;
            _busViewModel.PropertyChanged += BusViewModel_PropertyChanged;

            // With no selected job there is nothing to show, so this pops everything above the
            // "Jobs" back-stack entry; the None flag keeps that entry itself.
            if (_jobsViewModel.SelectedJob == null)
            {
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
                return;
            }

            // A pending question takes over the screen and the details are not drawn. A
            // transaction summary opens the bus ticket fragment; any other question is set up in
            // the view model and answered in the question fragment.
            if (_busViewModel.QuestionToAsk != BusJobViewModel.BusJobQuestions.None)
            {
                if (_busViewModel.QuestionToAsk == BusJobViewModel.BusJobQuestions.TransactionSummary)
                {
                    _activity.ReplaceContentFragment(new BusTicketTransactionFragment(), "BusTicket");
                }
                else
                {
                    _busViewModel.AskSingleQuestion(_busViewModel.QuestionToAsk);
                    _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                }
            }
            else
            {
                UpdateGui();
            }
        }

        public override void OnPause()
        {
            base.OnPause();

            // Mirrors the subscriptions in OnResume, so a paused fragment is not redrawn and the
            // next resume does not add the handlers a second time.
            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
            _busViewModel.PropertyChanged -= BusViewModel_PropertyChanged;
        }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);

            _activity = activity as BaseActivity;
        }

        public override void OnDestroy()
        {
            RecycleBitmaps();
            
            base.OnDestroy();
        }

        /// <summary>
        /// Frees the native memory of each tracked bitmap and empties the list, so a second call in
        /// a row does nothing.
        /// </summary>
        private void RecycleBitmaps()
        {
            foreach (Bitmap image in _images)
            {
                image.Recycle();
            }
            _images.Clear();
        }

        /// <summary>
        /// A deleted or reloaded job sends the user back to the "Jobs" entry. A leg status change
        /// only redraws the buttons, marshalled to the UI thread. Other property names are ignored.
        /// </summary>
        private void JobsViewModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "JobDeleted")
            {
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
            }
            else if (e.PropertyName == "SelectedLegStatusChanged")
            {
                _activity.RunOnUiThread(UpdateButtons);
            }
            else if (e.PropertyName == "JobReloaded")
            {
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
            }
        }


        /// <summary>
        /// Stop changes, new passengers and address updates alter the drawn rows, so the whole view
        /// is rebuilt on the UI thread; other property names are ignored.
        /// </summary>
        private void BusViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "StopChanged" || e.PropertyName == "PassengerAdded" || e.PropertyName == "AddressUpdated")
            {
                _activity.RunOnUiThread(UpdateGui);
            }
        }

        /// <summary>
        /// Rebuilds the button bar inside RefreshUI, always starting with Stops and ending with Job
        /// Complete. A viewed stop that is pending or arrived gets Arrive and Map. Otherwise, with
        /// no current stop, Add Passenger appears only if the job can create stops. A pending or
        /// arrived current stop gets Arrive, Map, and Add Passenger if allowed. Any other
        /// current-stop status gets Complete and Add Passenger.
        /// </summary>
        private void UpdateButtons()
        {
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton(_stopsButton);

                if (_busViewModel.ShowLegWhichIsNotCurrentLeg != null &&
                    (_busViewModel.ShowLegWhichIsNotCurrentLeg.Status == LegStatus.Pending || _busViewModel.ShowLegWhichIsNotCurrentLeg.Status == LegStatus.Arrived))
                {
                    _buttonsViewModel.AddButton(_arriveButton);
                    _buttonsViewModel.AddButton(_mapButton);
                }
                else if (_busViewModel.BusJob.CurrentStop == null)
                {
                    if (_busViewModel.BusJob.CanCreateStops)
                    {
                        _buttonsViewModel.AddButton(_addPassengerButton);
                    }
                }
                else if (_busViewModel.BusJob.CurrentStop.Status == LegStatus.Pending || _busViewModel.BusJob.CurrentStop.Status == LegStatus.Arrived)
                {
                    _buttonsViewModel.AddButton(_arriveButton);
                    // A coordinate equal to 0 hides the Map button; for example, latitude 0 with
                    // longitude 151.2 shows no Map.
                    if (_busViewModel.BusJob.CurrentStop.Location.Latitude != 0 && _busViewModel.BusJob.CurrentStop.Location.Longitude != 0)
                    {
                        _buttonsViewModel.AddButton(_mapButton);
                    }

                    if (_busViewModel.BusJob.CanCreateStops)
                    {
                        _buttonsViewModel.AddButton(_addPassengerButton);
                    }
                }
                else
                {
                    _buttonsViewModel.AddButton(_legCompleteButton);
                    _buttonsViewModel.AddButton(_addPassengerButton);
                }
                
                _buttonsViewModel.AddButton(_jobCompleteButton);
            });
        }

        /// <summary>
        /// Rebuilds the whole view: it frees the old edit icons, redraws the buttons and clears the
        /// table, then adds rows for the viewed stop, falling back to the current stop.
        /// </summary>
        private void UpdateGui()
        {
            RecycleBitmaps();
            UpdateButtons();

            _table.RemoveAllViews();

            ILeg displayStop = _busViewModel.ShowLegWhichIsNotCurrentLeg ?? _busViewModel.BusJob.CurrentStop;
            // With no stop at all, only the hint is shown and no header or ticket rows are added.
            if (displayStop == null)
            {
                AddLabel("To create a new stop at the current location press 'Add Passenger' or wait for a passenger to swipe their card.");
                return;
            }

            // Name and address are editable only for a user-created stop that is not yet complete;
            // in every other case they are plain rows.
            if (displayStop.IsLegComplete || !_busViewModel.BusJob.IsLegUserCreated(displayStop.LegId))
            {
                AddLabelValue("Next Stop:", displayStop.Title);
            }
            else
            {
                AddLabelValueEdit("Next Stop:", displayStop.Title, BusJobViewModel.BusJobQuestions.StopName);
            }

            if (displayStop.IsLegComplete || !_busViewModel.BusJob.IsLegUserCreated(displayStop.LegId))
            {
                AddLabelValue("Address:", displayStop.Location.Address);
            }
            else
            {
                AddLabelValueEdit("Address:", displayStop.Location.Address, BusJobViewModel.BusJobQuestions.StopAddress);
            }
            
            // The header row uses the same passenger layout, drawn in a heavier, larger font.
            AddPassenger("Ticket Type", "Passenger", "Fare", true);

            // Walks the stop's leg actions; only bus sale actions produce a row, and each is
            // looked up by id among the completed actions to read its ticket type and fare.
            foreach (ILegAction action in displayStop)
            {
                if (action.LegActionType == LegActionTypes.BusSell)
                {
                    var tickAction = displayStop.GetCompletedLegActionWithId(action.LegActionId) as TicketCompletedLegAction;
                    
                    string TicketType = "Unknown";
                    string fareString = null;
                    // Only single-trip tickets show a fare, made of the currency prefix and two
                    // decimals, so 2.5 becomes the currency followed by 2.50. Multi-trip and
                    // period tickets leave the fare empty, and any other type shows "Unknown".
                    switch (tickAction.TicketType)
                    {
                        case TicketTypes.SingleTrip:
                            TicketType = "Single Trip";
                            fareString = $"{_busViewModel.Currency}{tickAction.Fare:0.00}";
                            break;
                        case TicketTypes.MultiTrip:
                            TicketType = "Multi Trip";
                            break;
                        case TicketTypes.Period:
                            TicketType = "Pass";
                            break;
                    }
                    
                    // The passenger type is the name of the ticket list item whose id matches the
                    // ticket; if none matches it stays "Unknown".
                    IListItem ticket = _busViewModel.BusJob.GetListItem(_busViewModel.BusJob.TicketsList, tickAction.TicketId);
                    string PassengerType = "Unknown";
                    if (ticket != null)
                    {
                        PassengerType = ticket.Name;
                    }

                    AddPassenger(TicketType, PassengerType, fareString);
                }
            }
        }

        /// <summary>
        /// Adds a bare text view straight to the table rather than a two-cell row, used for the
        /// no-stop hint.
        /// </summary>
        private void AddLabel(string label)
        {
            TextView txtLabel = new TextView(_activity);
            txtLabel.Text = label;
            TableRow.LayoutParams layoutParams = new TableRow.LayoutParams();
            layoutParams.RightMargin = 10;
            txtLabel.LayoutParameters = layoutParams;
            _table.AddView(txtLabel);

            _activity.SetTypefaceToSettings(txtLabel);
        }

        private void AddLabelValue(string label, string value)
        {
            TableRow tableRow = new TableRow(_activity);

            TextView tvLabel = new TextView(_activity);
            tvLabel.Text = label;
            TableRow.LayoutParams layoutParams = new TableRow.LayoutParams();
            layoutParams.RightMargin = 10;
            tvLabel.LayoutParameters = layoutParams;
            tableRow.AddView(tvLabel);

            TextView tvValue = new TextView(_activity);
            tvValue.Text = value;
            tableRow.AddView(tvValue);

            _table.AddView(tableRow);

            _activity.SetTypefaceToSettings(tableRow);
        }

        /// <summary>
        /// Like AddLabelValue, but adds a 50 by 50 edit icon. Clicking it asks the question stored
        /// in its tag and opens the question fragment. Both the decoded and the scaled bitmap go
        /// into _images for later recycling.
        /// </summary>
        private void AddLabelValueEdit(string label, string value, BusJobViewModel.BusJobQuestions question)
        {
            TableRow tableRow = new TableRow(_activity);

            TextView tvLabel = new TextView(_activity);
            tvLabel.Text = label;
            TableRow.LayoutParams layoutParams = new TableRow.LayoutParams();
            layoutParams.RightMargin = 10;
            tvLabel.LayoutParameters = layoutParams;
            tableRow.AddView(tvLabel);

            TextView tvValue = new TextView(_activity);
            tvValue.Text = value;
            tableRow.AddView(tvValue);

            ImageView imgView = new ImageView(_activity);
            var img = BitmapFactory.DecodeResource(_activity.Resources, Resource.Drawable.questionEdit);
            var scaledBitmap = Bitmap.CreateScaledBitmap(img, 50, 50, true);
            _images.Add(img);
            _images.Add(scaledBitmap);
            imgView.SetImageBitmap(scaledBitmap);
            imgView.Tag = new Holder<BusJobViewModel.BusJobQuestions>(question);
            imgView.Click += delegate (object sender, EventArgs e)
            {
                _busViewModel.AskSingleQuestion(((Holder<BusJobViewModel.BusJobQuestions>)imgView.Tag).Value);
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            };
            tableRow.AddView(imgView);
            
            _table.AddView(tableRow);

            _activity.SetTypefaceToSettings(tableRow);
        }

        /// <summary>
        /// Adds one passenger row sized to ListItemHeight, followed by a spacer of
        /// ListSpacerHeight. Header rows use the heavy font at medium size; others use the regular
        /// font at normal size.
        /// </summary>
        private void AddPassenger(string ticketType, string passenger, string fare, bool isHeader = false)
        {
            var rL = new RelativeLayout(_activity);
            _table.AddView(rL, RelativeLayout.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight);

            Space space = new Space(_activity);
            _table.AddView(space, RelativeLayout.LayoutParams.MatchParent, _activity.ViewModelMain.ListSpacerHeight);

            // Inflating with rL as the root attaches the layout to rL and returns rL, so the
            // lookups below search within this row only.
            View v = LayoutInflater.From(_activity).Inflate(Resource.Layout.BusPassengerLayout, rL);
            TextView tvTicketType = v.FindViewById<TextView>(Resource.Id.TvTicketType);
            TextView tvPassenger = v.FindViewById<TextView>(Resource.Id.tvPassenger);
            TextView tvFare = v.FindViewById<TextView>(Resource.Id.tvFare);

            tvTicketType.Text = ticketType;
            tvPassenger.Text = passenger;
            tvFare.Text = fare;

            if (isHeader)
            {
                _activity.SetTypeface(v, "fonts/effra_heavy.ttf", _activity.ViewModelMain.TextSizeMedium);
            }
            else
            {
                _activity.SetTypeface(v, "fonts/effra_regular.ttf", _activity.ViewModelMain.TextSizeNormal);
            }
        }

        private void StopsClick()
        {
            _activity.ReplaceContentFragment(new StopsFragment(), "Stops");
        }

        /// <summary>
        /// Arrived reports failure by returning false, which is shown as an error message in the
        /// status bar.
        /// </summary>
        private void ArriveClick()
        {
            bool success = _busViewModel.Arrived();
            if (!success)
            {
                ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText(
                    "Can't arrive at this stop", true);
            }
        }

        private void LegCompleteClick()
        {
            _busViewModel.BusJob.CompleteCurrentStop();
        }

        /// <summary>
        /// The button is only offered when the viewed stop or the current stop exists, and this
        /// navigates to the same stop UpdateGui displays.
        /// </summary>
        private void MapButton_Click()
        {
            ILeg leg = _busViewModel.ShowLegWhichIsNotCurrentLeg ?? _busViewModel.BusJob.CurrentStop;

            _activity.StartNavigation(leg.Location.Latitude, leg.Location.Longitude, leg.Location.Address);
        }

        /// <summary>
        /// Starting to add a passenger can throw; the exception message goes to the status bar and
        /// the question screen is not opened.
        /// </summary>
        private void AddPassenger_Click()
        {
            try
            {
                _busViewModel.StartAddPassenger();
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            }
            catch (Exception ex)
            {
                ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText(ex.Message, true);
            }
        }

        /// <summary>
        /// Completes the whole job through the view model, then pops the top back-stack entry.
        /// </summary>
        private void JobComplete_Click()
        {
            _busViewModel.BusJob.CompleteJob();
            FragmentManager.PopBackStack();
        }
    }
}
