/*
 * Shows a screen for declaring and timing a fatigue break or a period of non-driving work, with
 * the break state held in a FatigueBreakViewModel resolved from ServiceContainer. OnAttach
 * subscribes UpdateUI to the view model's UpdateUIRequired event, OnCreateView and OnViewCreated
 * find the widgets and attach handlers, and OnResume refreshes text, timer, menu buttons and any
 * pending question. While on break, a System.Threading.Timer ticks each second on a pool thread
 * and calls UpdateTimeText, so the methods it reaches post widget writes through RunOnUiThread.
 * With fatigue enabled, ending a break early sets a question type and moves to a question fragment
 * instead of ending the break.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    /// <summary>
    /// Fragment for the break screen; the displayed state comes from the view models, and the
    /// fragment only mirrors it into views and forwards button presses to them.
    /// </summary>
    public class FatigueBreakFragment : Fragment
    {
        /// <summary>
        /// Set in OnAttach with an as cast, so it stays null when the host is not a BaseActivity;
        /// UpdateUI returns early in that case.
        /// </summary>
        private BaseActivity _activity;
        private readonly ILog _log = LogManager.GetLogger(typeof(FatigueBreakFragment));
        /// <summary>
        /// The view models are resolved by field initializers, which run before the constructor
        /// body, so they are available from the first lifecycle call.
        /// </summary>
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly FatigueBreakViewModel _fatigueBreakViewModel = ServiceContainer.Resolve<FatigueBreakViewModel>();
        private readonly VehicleUsageViewModel _vehicleUsageViewModel = ServiceContainer.Resolve<VehicleUsageViewModel>();

        private TextView _tvHeader;
        private TextView _tvTime;
        private TextView _tvRequired;
        private TextView _tvDeclare;
        private TextView _tvStartTime;

        private RadioButton _rbOrdinaryBreak;
        private RadioButton _rbNonDrivingWork;
        private RadioGroup _rgBreakType;

        private Button _btnHourDown;
        private Button _btnMinuteDown;
        private Button _btnMinuteUp;
        private Button _btnHourUp;
        private Button _btnStart;
        private Button _btnEnd;
        private LinearLayout _viewBreakButtons;
        private LinearLayout _viewTimeControls;

        /// <summary>
        /// Resolved once when the fragment is built and used by UpdateBreakOffText;
        /// UpdateOnBreakText resolves its own locality on every tick instead.
        /// </summary>
        private Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;
        /// <summary>
        /// Starts at the enum's default value, so UpdateFatigueState recolours the header only once
        /// the view model reports a state different from it.
        /// </summary>
        private FatigueState _lastState;

        /// <summary>
        /// Created with only a callback, so its due time and period are infinite and it does not
        /// fire until StartTimer calls Change.
        /// </summary>
        private readonly Timer _updateTimer;
        /// <summary>
        /// Maps each fatigue state to a colour resource id for the header text; UpdateFatigueState
        /// reads it with the indexer, so every state the view model can report needs an entry here.
        /// </summary>
        private readonly Dictionary<FatigueState, int> _fatigueStateColour = new Dictionary<FatigueState, int>();

        public FatigueBreakFragment()
        {
            _log.Debug("FatigueBreakFragment");
            // The callback ignores its state argument and runs on a thread-pool thread, not the UI
            // thread.
            _updateTimer = new Timer(o => UpdateTimeText());
            _fatigueStateColour[FatigueState.Breach] = Resource.Color.fatigue_breach;
            _fatigueStateColour[FatigueState.Warning] = Resource.Color.fatigue_warning;
            _fatigueStateColour[FatigueState.Notice] = Resource.Color.fatigue_notice;
            // The None state uses the ordinary text colour, so the header looks normal when there
            // is no warning.
            _fatigueStateColour[FatigueState.None] = Resource.Color.text;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Subscribes to the view model event here and unsubscribes in OnDetach, so the event stops
        /// calling UpdateUI after the fragment leaves its activity.
        /// </summary>
        public override void OnAttach(Activity activity)
        {
            _log.Debug("FatigueBreakFragment OnAttach");
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
            _fatigueBreakViewModel.UpdateUIRequired += UpdateUI;
        }

        public override void OnDetach()
        {
            _log.Debug("FatigueBreakFragment OnDetach");
            base.OnDetach();
            _fatigueBreakViewModel.UpdateUIRequired -= UpdateUI;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        /// <summary>
        /// Stopping the timer here means no ticks update views while the fragment is paused;
        /// OnResume restarts it through SetTimer if a break is running.
        /// </summary>
        public override void OnPause()
        {
            base.OnPause();
            StopTimer();
        }

        public override void OnResume()
        {
            base.OnResume();

            // When the setting asks for it and no break is running, the proposed start time is
            // reset to now on each resume. During a break the recorded start time is kept.
            if (_fatigueBreakViewModel.DefaultStartBreakFromNow && _fatigueBreakViewModel.IsOnBreak == false)
                _fatigueBreakViewModel.BreakStartTime = DateTime.Now;

            // Runs before the other refreshes so the start-time text reflects a start time that
            // was just reset.
            UpdateBreakOffText();
            SetTimer();
            UpdateMenuBreak();
            // If the view model still holds one of the question types handled by LoadQuestionType,
            // this asks it again and replaces this fragment with a question screen.
            LoadQuestionType();
            UpdateUI();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // attachToRoot is false because the fragment manager adds the returned view to the
            // container itself.
            var rootView = inflater.Inflate(Resource.Layout.FatigueBreakFragmentLayout, container, false);
            _tvHeader = rootView.FindViewById<TextView>(Resource.Id.tvHeader);
            _tvTime = rootView.FindViewById<TextView>(Resource.Id.tvTime);
            _tvRequired = rootView.FindViewById<TextView>(Resource.Id.tvRequired);
            _tvDeclare = rootView.FindViewById<TextView>(Resource.Id.tvDeclare);
            _tvStartTime = rootView.FindViewById<TextView>(Resource.Id.tvStartTime);

            _rbOrdinaryBreak = rootView.FindViewById<RadioButton>(Resource.Id.rbOrdinaryBreak);
            _rbNonDrivingWork = rootView.FindViewById<RadioButton>(Resource.Id.rbNonDrivingWork);
            _rgBreakType = rootView.FindViewById<RadioGroup>(Resource.Id.rgBreakType);

            _btnHourDown = rootView.FindViewById<Button>(Resource.Id.btnHourDown);
            _btnMinuteDown = rootView.FindViewById<Button>(Resource.Id.btnMinuteDown);
            _btnMinuteUp = rootView.FindViewById<Button>(Resource.Id.btnMinuteUp);
            _btnHourUp = rootView.FindViewById<Button>(Resource.Id.btnHourUp);
            _btnStart = rootView.FindViewById<Button>(Resource.Id.btnStart);
            _btnEnd = rootView.FindViewById<Button>(Resource.Id.btnEnd);
            _viewBreakButtons = rootView.FindViewById<LinearLayout>(Resource.Id.viewBreakButtons);
            _viewTimeControls = rootView.FindViewById<LinearLayout>(Resource.Id.viewTimeControls);

            // Needs _activity, which OnAttach sets before OnCreateView runs in the fragment
            // lifecycle.
            _activity.SetGeneralTypeface(rootView);

            return rootView;
        }

        /// <summary>
        /// Choosing an ordinary break also re-validates the start time in the view model, which
        /// non-driving work does not do. An unmatched id leaves BreakType unchanged, but the button
        /// labels are still refreshed.
        /// </summary>
        void BreakType_CheckedChange(object sender, RadioGroup.CheckedChangeEventArgs e)
        {
            if (e.CheckedId == Resource.Id.rbOrdinaryBreak)
            {
                _fatigueBreakViewModel.BreakType = BreakType.Break;
                _fatigueBreakViewModel.ValidateStartTime();
            }
            else if (e.CheckedId == Resource.Id.rbNonDrivingWork)
            {
                _fatigueBreakViewModel.BreakType = BreakType.NonDrivingWork;
            }

            UpdateBreakType();
        }

        /// <summary>
        /// Sets the start and finish labels to match the current break type; any other type leaves
        /// the labels as they are.
        /// </summary>
        private void UpdateBreakType()
        {
            _activity.RunOnUiThread(() =>
                {
                    switch (_fatigueBreakViewModel.BreakType)
                    {
                        case BreakType.Break:
                            _btnStart.Text = "Start\nBreak";
                            _btnEnd.Text = "Finish\nBreak";
                            break;
                        case BreakType.NonDrivingWork:
                            _btnStart.Text = "Start\nWork";
                            _btnEnd.Text = "Finish\nWork";
                            break;
                    }
                });
        }

        /// <summary>
        /// The radio button and labels are set from the view model before CheckedChange is
        /// subscribed further down, so this initial Checked change does not reach
        /// BreakType_CheckedChange or ValidateStartTime.
        /// </summary>
        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            _log.Debug("FatigueBreakFragment ViewCreated");

            switch (_fatigueBreakViewModel.BreakType)
            {
                case BreakType.Break:
                    _rbOrdinaryBreak.Checked = true;
                    _btnStart.Text = "Start\nBreak";
                    _btnEnd.Text = "Finish\nBreak";
                    break;
                case BreakType.NonDrivingWork:
                    _rbNonDrivingWork.Checked = true;
                    _btnStart.Text = "Start\nWork";
                    _btnEnd.Text = "Finish\nWork";
                    break;
            }

            // The hour and minute handlers only change the view model; nothing here redraws the
            // time, which depends on a later refresh such as UpdateUIRequired.
            _btnHourDown.Click += (sender, e) =>
                {
                    _fatigueBreakViewModel.HourDown();
                };
            _btnHourUp.Click += (sender, e) =>
                {
                    _fatigueBreakViewModel.HourUp();
                };
            _btnMinuteDown.Click += (sender, e) =>
                {
                    _fatigueBreakViewModel.MinuteDown(1);
                };
            // A long press steps the start time by 10 minutes, where a tap steps it by 1.
            _btnMinuteDown.LongClick += (sender, e) =>
                {
                    _fatigueBreakViewModel.MinuteDown(10);
                };
            _btnMinuteUp.Click += (sender, e) =>
                {
                    _fatigueBreakViewModel.MinuteUp(1);
                };
            _btnMinuteUp.LongClick += (sender, e) =>
                {
                    _fatigueBreakViewModel.MinuteUp(10);
                };
            // The menu is rebuilt after starting because the button set differs while on break,
            // for example Retro Break is offered only when off break.
            _btnStart.Click += (sender, e) =>
                {
                    _fatigueBreakViewModel.StartBreak();
                    UpdateMenuBreak();
                };
            // With fatigue disabled the break ends at once. Otherwise the checks run in order and
            // the first that holds sets a question and navigates: break not complete, then a
            // positive minimum not met, then a positive continuous requirement not met. For
            // example, with the break complete, MinimumBreakLength 0 and RequiredBreakLength 30
            // not yet met continuously, the third question is asked. Only when no check holds does
            // the break end.
            _btnEnd.Click += (sender, e) =>
                {
                    if (_fatigueBreakViewModel.FatigueEnabled == false)
                    {
                        _fatigueBreakViewModel.EndBreak();
                        UpdateMenuBreak();
                    }
                    else
                    {
                        if (_fatigueBreakViewModel.IsBreakCompleted == false)
                        {
                            _fatigueBreakViewModel.QuestionType = FatigueBreakViewModel.FatigueBreakQuestions.EndWhenNotComplete;
                            LoadQuestionType();
                        }
                        else if (_fatigueBreakViewModel.IsMinimumBreakComplete == false &&
                                 _fatigueBreakViewModel.MinimumBreakLength > 0)
                        {
                            _fatigueBreakViewModel.QuestionType =
                                FatigueBreakViewModel.FatigueBreakQuestions.EndWhenMinimumNotComplete;
                            LoadQuestionType();
                        }
                        else if (_fatigueBreakViewModel.IsRequiredContinuousBreakComplete == false &&
                                 _fatigueBreakViewModel.RequiredBreakLength > 0)
                        {
                            _fatigueBreakViewModel.QuestionType =
                                FatigueBreakViewModel.FatigueBreakQuestions.EndWhenRequiredContinuousBreakNotComplete;
                            LoadQuestionType();
                        }
                        else
                        {
                            _fatigueBreakViewModel.EndBreak();
                            UpdateMenuBreak();
                        }
                    }
                };

            _rgBreakType.CheckedChange += BreakType_CheckedChange;

            // The title is looked up through the fragment's root View, which is set by the time
            // OnViewCreated runs.
            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _activity.SetTitleTypeface(tvTitle);
        }

        /// <summary>
        /// Rebuilds the activity's menu buttons on Android hardware: it clears them and, when the
        /// fatigue model exists and is enabled, adds navigation buttons. Off break it adds five
        /// buttons, including Retro Break; on break or on vehicle usage rest it adds four. With
        /// fatigue disabled or no model, the menu is left empty.
        /// </summary>
        private void UpdateMenuBreak()
        {
            if (ServiceContainer.Hardware == HardwareType.Android)
            {
                _buttonsViewModel.RefreshUI(() =>
                    {
                        _buttonsViewModel.ClearButtons();
                        if (_fatigueBreakViewModel != null &&
                            _fatigueBreakViewModel.FatigueModel != null &&
                            _fatigueBreakViewModel.FatigueModel.FatigueEnabled)
                        {
                            if (_fatigueBreakViewModel.IsOnBreak || _fatigueBreakViewModel.IsOnVehicleUsageRest)
                            {
                                _buttonsViewModel.AddButton(
                                    "Future\nBreaks",
                                    Resource.Drawable.fatigue_futurebreak,
                                    (sender, e) =>
                                    {
                                        _activity.ReplaceContentFragment(new FatigueFutureBreaksFragment(),
                                            "FatigueFutureBreaks");
                                    });
                                _buttonsViewModel.AddButton(
                                    "Breaches",
                                    Resource.Drawable.fatigue_breaches,
                                    (sender, e) =>
                                    {
                                        _activity.ReplaceContentFragment(new FatigueBreachesFragment(), "FatigueBreaches");
                                    });
                                _buttonsViewModel.AddButton(
                                    "Summary",
                                    Resource.Drawable.fatigue_summary,
                                    (sender, e) =>
                                    {
                                        _activity.ReplaceContentFragment(new FatigueSummaryFragment(), "FatigueSummary");
                                    });
                                _buttonsViewModel.AddButton(
                                    "Fatigue\nHistory",
                                    Resource.Drawable.fatigue_hourhistory,
                                    (sender, e) =>
                                    {
                                        _activity.ReplaceContentFragment(new FatigueHourHistoryFragment(),
                                            "FatigueHourHistory");
                                    });
                            }
                            else
                            {
                                _buttonsViewModel.AddButton(
                                    "Future\nBreaks",
                                    Resource.Drawable.fatigue_futurebreak,
                                    (sender, e) =>
                                    {
                                        _activity.ReplaceContentFragment(new FatigueFutureBreaksFragment(),
                                            "FatigueFutureBreaks");
                                    });
                                _buttonsViewModel.AddButton(
                                    "Breaches",
                                    Resource.Drawable.fatigue_breaches,
                                    (sender, e) =>
                                    {
                                        _activity.ReplaceContentFragment(new FatigueBreachesFragment(), "FatigueBreaches");
                                    });
                                _buttonsViewModel.AddButton(
                                    "Summary",
                                    Resource.Drawable.fatigue_summary,
                                    (sender, e) =>
                                    {
                                        _activity.ReplaceContentFragment(new FatigueSummaryFragment(), "FatigueSummary");
                                    });
                                _buttonsViewModel.AddButton(
                                    "Retro\nBreak",
                                    Resource.Drawable.fatigue_retrobreak,
                                    (sender, e) => { DeclareRetroBreak(); });
                                _buttonsViewModel.AddButton(
                                    "Fatigue\nHistory",
                                    Resource.Drawable.fatigue_hourhistory,
                                    (sender, e) =>
                                    {
                                        _activity.ReplaceContentFragment(new FatigueHourHistoryFragment(),
                                            "FatigueHourHistory");
                                    });
                            }
                        }
                    });
            }
            else
                _buttonsViewModel.ButtonsVisible = false;
        }

        /// <summary>
        /// Handler for the view model's UpdateUIRequired event, also called from OnResume. It
        /// refreshes text, control visibility, the timer state and the start button in that order.
        /// </summary>
        private void UpdateUI()
        {
            if (_activity == null)
                return;

            UpdateTimeText();
            UpdateConctrolVisibility();
            SetTimer();
            CheckVehicleUsage();
        }

        /// <summary>
        /// Applies only when no break is running: the start button is disabled while vehicle usage
        /// has started. During a break the button's Enabled value is left as it was.
        /// </summary>
        private void CheckVehicleUsage()
        {
            if (_fatigueBreakViewModel.IsOnBreak == false)
            {
                if (_vehicleUsageViewModel.UsageStarted)
                {
                    _activity.RunOnUiThread(() =>
                        {
                            _btnStart.Enabled = false;
                        });
                }
                else
                {
                    _activity.RunOnUiThread(() =>
                        {
                            _btnStart.Enabled = true;
                        });
                }
            }
        }

        /// <summary>
        /// On break, the start button, declaration text, time controls and type selector are
        /// hidden, and the requirement text is hidden for non-driving work. Invisible keeps their
        /// layout space, while Gone on the start button removes it.
        /// </summary>
        private void UpdateConctrolVisibility()
        {
            _activity.RunOnUiThread(() =>
                {
                    if (_fatigueBreakViewModel.IsOnBreak)
                    {
                        _btnStart.Visibility = ViewStates.Gone;
                        _btnEnd.Visibility = ViewStates.Visible;
                        _tvDeclare.Visibility = ViewStates.Invisible;
                        _viewTimeControls.Visibility = ViewStates.Invisible;
                        _rgBreakType.Visibility = ViewStates.Invisible;

                        switch (_fatigueBreakViewModel.BreakType)
                        {
                            case BreakType.NonDrivingWork:
                                _tvRequired.Visibility = ViewStates.Invisible;
                                break;
                            default:
                                _tvRequired.Visibility = ViewStates.Visible;
                                break;
                        }
                    }
                    else
                    {
                        // While the vehicle is above the start-break speed limit, the break
                        // buttons are removed and a stop-the-vehicle message takes the place of
                        // the declaration text.
                        if (_fatigueBreakViewModel.IsVehicleAboveStartBreakSpeedLimit)
                        {
                            _tvDeclare.Text = "Please stop vehicle to start a break";
                            _tvDeclare.Visibility = ViewStates.Visible;
                            _viewBreakButtons.Visibility = ViewStates.Gone;
                        }
                        else
                        {
                            _tvDeclare.Text = "I declare I have been";
                            _tvDeclare.Visibility = ViewStates.Visible;
                            _viewBreakButtons.Visibility = ViewStates.Visible;
                        }

                        _btnStart.Visibility = ViewStates.Visible;
                        _btnEnd.Visibility = ViewStates.Gone;
                        _viewTimeControls.Visibility = ViewStates.Visible;
                        _rgBreakType.Visibility = ViewStates.Visible;
                        _tvRequired.Visibility = ViewStates.Visible;
                    }
                });
        }

        /// <summary>
        /// Runs the one-second tick only while a break is in progress, so off-break text is
        /// refreshed by events and OnResume, not by the timer.
        /// </summary>
        private void SetTimer()
        {
            if (_fatigueBreakViewModel.IsOnBreak)
            {
                StartTimer();
            }
            else
            {
                StopTimer();
            }
        }

        private void StartTimer()
        {
            // A zero due time fires the first tick immediately, then every 1000 ms; calling it
            // again restarts that schedule.
            _updateTimer.Change(0, 1000);
        }

        private void StopTimer()
        {
            // A due time of -1 (Timeout.Infinite) stops further callbacks, and the period is then
            // not used. A callback already running may still finish.
            _updateTimer.Change(-1, 1000);
        }

        /// <summary>
        /// Called on the timer thread each tick and from UpdateUI, so everything it reaches posts
        /// its widget writes to the UI thread.
        /// </summary>
        private void UpdateTimeText()
        {
            if (_fatigueBreakViewModel.IsOnBreak)
            {
                UpdateOnBreakText();
            }
            else
            {
                UpdateBreakOffText();
            }

            UpdateFatigueState();
        }

        private void UpdateOnBreakText()
        {
            var startTime = _fatigueBreakViewModel.BreakStartTime;
            var locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;
            // Elapsed time is measured against the device clock, so a start time later than now
            // gives a negative span.
            var elapsed = DateTime.Now - startTime;
            string text = null;

            if (_fatigueBreakViewModel.BreakType == BreakType.Break)
            {
                // A negative span or one of seven days or more shows the start date instead of a
                // running clock.
                if (elapsed < TimeSpan.Zero || elapsed.TotalDays >= 7)
                {
                    text = string.Format("You started break on {0}", startTime.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute)); 
                }
                else
                {
                    // Hours come from TotalHours, so they are not wrapped at 24: 26 h 5 min 9 s
                    // shows as 26:05:09.
                    text = string.Format("You have been on break for {0:D2}:{1:D2}:{2:D2}",
                                         (int)elapsed.TotalHours, elapsed.Minutes, elapsed.Seconds);
                }

                var elapsedInMinutes = elapsed.TotalMinutes;
                // Strictly greater: with RequiredBreakLength 30, an elapsed 30.5 minutes triggers
                // the call but exactly 30.0 does not. It is called again on every tick while this
                // holds.
                if (elapsedInMinutes > _fatigueBreakViewModel.RequiredBreakLength)
                {
                    _fatigueBreakViewModel.RequiredBreakDurationComplete();
                }
            }
            else if (_fatigueBreakViewModel.BreakType == BreakType.NonDrivingWork)
            {
                if (elapsed < TimeSpan.Zero || elapsed.TotalDays >= 7)
                {
                    text = string.Format("You started non driving work on {0}", startTime.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute));
                }
                else
                {
                    text = string.Format("You have been on non driving work for {0:D2}:{1:D2}:{2:D2}",
                                         (int)elapsed.TotalHours, elapsed.Minutes, elapsed.Seconds);
                }
            }

            // text stays null for a break type other than the two handled, and then the view is
            // not touched.
            if (text != null)
            {
                _activity.RunOnUiThread(() =>
                    {
                        // Checked again on the UI thread because the break may have ended between
                        // the tick and this posted action, and the off-break text must not be
                        // overwritten.
                        if (_fatigueBreakViewModel.IsOnBreak)
                            _tvTime.Text = text;
                    });
            }
        }

        /// <summary>
        /// Builds the off-break header, due-time line and requirement line from the view model.
        /// Only the start time is filled when fatigue is disabled.
        /// </summary>
        private void UpdateBreakOffText()
        {
            string header = string.Empty;
            string time = string.Empty;
            string required = string.Empty;

            // A start today shows only hour and minute, for example 14:30; a start on another day
            // adds day, month and year.
            var dateFormat = _fatigueBreakViewModel.BreakStartTime.Date == DateTime.Today ?
                             Utility.GetDateTimeFormatString(locality, DateTimeFormatType.HourMinute) :
                             Utility.GetDateTimeFormatString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute);
            var startTime = _fatigueBreakViewModel.BreakStartTime.ToString(dateFormat);

            // With fatigue disabled, header, time and required stay empty.
            if (_fatigueBreakViewModel.FatigueEnabled)
            {
                FatigueState nextState = _fatigueBreakViewModel.FatigueState;

                switch (nextState)
                {
                    case FatigueState.Breach:
                        header = FatigueModel.HEADER_FATIGUE_BREACH;
                        break;
                    case FatigueState.Warning:
                        header = FatigueModel.HEADER_FATIGUE_WARNING;
                        break;
                    case FatigueState.Notice:
                        header = FatigueModel.HEADER_FATIGUE_NOTICE;
                        break;
                    case FatigueState.None:
                    default:
                        header = string.Empty;
                        break;
                }

                // In breach the overdue message is shown whether or not a due time is set.
                if (nextState == FatigueState.Breach)
                    time = "Break Over Due";
                else if (_fatigueBreakViewModel.RequiredBreakDue.HasValue)
                    time = string.Format("You must have a break by {0}", _fatigueBreakViewModel.RequiredBreakDue.HasValue ? _fatigueBreakViewModel.RequiredBreakDue.Value.ToLocalString(locality, DateTimeFormatType.ShortDayMonthHourMinute) : null);
                else
                    time = string.Empty;

                // In breach the requirement uses the minimum-length wording with
                // RequiredBreakLength. Otherwise the wording follows RequiredBreakContinuous, and
                // a null value leaves the line empty.
                if (nextState == FatigueState.Breach)
                {
                    required = string.Format("Minimum break length {0}",
                                             FatigueModel.GetBreakTextLong((int)_fatigueBreakViewModel.RequiredBreakLength));
                }
                else if (_fatigueBreakViewModel.RequiredBreakContinuous == true)
                {
                    required = string.Format("Minimum continuous break {0}",
                                             FatigueModel.GetBreakTextLong(
                                                 (int)_fatigueBreakViewModel.RequiredBreakLength));
                }
                else if (_fatigueBreakViewModel.RequiredBreakContinuous == false)
                {
                    // Both lengths are shown only when the minimum is positive and differs from
                    // the total: required 30 with minimum 15 gives the two-part text, while
                    // minimum 30 or null gives the single-part text.
                    if (_fatigueBreakViewModel.MinimumBreakLength.GetValueOrDefault(0) > 0 &&
                        _fatigueBreakViewModel.MinimumBreakLength != _fatigueBreakViewModel.RequiredBreakLength)
                    {
                        required = string.Format("Total {0} break required. Minimum break {1}",
                                                 FatigueModel.GetBreakTextLong(
                                                     (int)_fatigueBreakViewModel.RequiredBreakLength),
                                                 FatigueModel.GetBreakTextLong(
                                                     (int)_fatigueBreakViewModel.MinimumBreakLength));
                    }
                    else
                    {
                        required = string.Format("{0} break required.",
                                                 FatigueModel.GetBreakTextLong(
                                                     (int)_fatigueBreakViewModel.RequiredBreakLength));
                    }
                }
                else
                    required = string.Empty;
            }

            _activity.RunOnUiThread(() =>
                {
                    // Header, time and start time are written only off break, but the requirement
                    // text is written in both states, so it stays current during a break.
                    if (_fatigueBreakViewModel.IsOnBreak == false)
                    {
                        if (_tvHeader != null)
                            _tvHeader.Text = header;
                        if (_tvTime != null)
                            _tvTime.Text = time;
                        if (_tvStartTime != null)
                            _tvStartTime.Text = startTime;
                    }

                    if (_tvRequired != null)
                        _tvRequired.Text = required;
                });
        }

        /// <summary>
        /// Recolours the header only when the fatigue state changes, so ticks without a change post
        /// nothing to the UI thread.
        /// </summary>
        private void UpdateFatigueState()
        {
            if (_fatigueBreakViewModel.FatigueState != _lastState)
            {
                _lastState = _fatigueBreakViewModel.FatigueState;
                _activity.RunOnUiThread(() =>
                    {
                        // The colour id comes from _fatigueStateColour via the fragment's
                        // Resources, which needs the fragment to be attached.
                        _tvHeader.SetTextColor(Resources.GetColor(_fatigueStateColour[_lastState]));
                    });
            }
        }

        /// <summary>
        /// A retrospective break begins by asking for its type through the same question flow used
        /// when ending a break early.
        /// </summary>
        private void DeclareRetroBreak()
        {
            _fatigueBreakViewModel.QuestionType = FatigueBreakViewModel.FatigueBreakQuestions.RetroBreakType;
            LoadQuestionType();
        }

        /// <summary>
        /// The end-early and retro type or period questions are asked through the view model and
        /// shown in QuestionFragment; the retro start and end time question is set up and shown in
        /// QuestionsWithButtonsFragment. Any other type does nothing, so the OnResume call
        /// navigates only when one of these types is set.
        /// </summary>
        private void LoadQuestionType()
        {
            switch (_fatigueBreakViewModel.QuestionType)
            {
                case FatigueBreakViewModel.FatigueBreakQuestions.EndWhenNotComplete:
                case FatigueBreakViewModel.FatigueBreakQuestions.EndWhenMinimumNotComplete:
                case FatigueBreakViewModel.FatigueBreakQuestions.EndWhenRequiredContinuousBreakNotComplete:
                case FatigueBreakViewModel.FatigueBreakQuestions.RetroBreakPeriod:
                case FatigueBreakViewModel.FatigueBreakQuestions.RetroBreakType:
                    _fatigueBreakViewModel.AskQuestion();
                    _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                    break;
                case FatigueBreakViewModel.FatigueBreakQuestions.RetroBreakStartEndTime:
                    _fatigueBreakViewModel.SetupQuestion();
                    _activity.ReplaceContentFragment(new QuestionsWithButtonsFragment(), "RetroBreakQuestions");
                    break;
            }
        }
    }
}
