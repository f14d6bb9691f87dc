/*
 * Shows live engine readings from the logistics service's M16 connection on a screen with two
 * horizontally scrolled pages and a full name/value list. OnViewCreated looks up the views,
 * applies fonts and sizes, builds one list row per entry of a blank EngineData, and switches units
 * for the United States locality. OnResume subscribes to touch, arrow and engine-data events, and
 * OnPause removes them. Each engine-data event is moved to the UI thread, where UpdateEngineData
 * writes every reading into its tagged list row and passes known names to Process methods that
 * update the dials, pointer rotations and temperature bars. The last rpm, highest speed and last
 * temperatures are kept in fields that OnAttach sets to -1, so each pointer animates from the
 * previous value.
 */
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    /// <summary>
    /// Hosted by a BaseActivity. OnAttach must run before the view callbacks, because they use
    /// _activity, the -1 trackers and _listTextViews that it sets up.
    /// </summary>
    public class EngineDataFragment : Fragment
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(EngineDataFragment));
        private readonly IProfilesViewModel _profilesViewModel = ServiceContainer.Resolve<IProfilesViewModel>();

        /// <summary>
        /// Set in OnAttach by a cast, so it stays null if the host is not a BaseActivity. Every
        /// font, threading and service call below goes through it.
        /// </summary>
        private BaseActivity _activity;

        private  HorizontalScrollView _horizontalScrollView;

        private TextView _tvTitle;

        private TextView _tvRpmTitle;
        private TextView _tvRpm;
        private TextView _tvRpmUnit;

        private TextView _tvTopSpeedTitle;
        private TextView _tvTopSpeed;
        private TextView _tvTopSpeedUnit;

        private TextView _tvGForceTitle;
        private TextView _tvGForceX;
        private TextView _tvGForceXUnit;
        private TextView _tvGForceY;
        private TextView _tvGForceYUnit;
        private TextView _tvGForceZ;
        private TextView _tvGForceZUnit;

        private TextView _tvTempTitle;
        private TextView _tvTempOil;
        private TextView _tvTempOilUnit;
        private TextView _tvTempEng;
        private TextView _tvTempEngUnit;
        private TextView _tvTempLabelOil;
        private TextView _tvTempLabelEng;

        private TextView _tvBatteryTitle;
        private TextView _tvBatteryValue;
        private TextView _tvBatteryUnit;

        private TextView _tvGearTitle;
        private TextView _tvGearValue;

        private TextView _tvBreachTitle; 
        private TextView _tvBreachPercent;
        private TextView _tvBreachLabelPercent;
        private TextView _tvBreachLabelOverLinit;
        private TextView _tvBreachSpeed;
        private TextView _tvBreachLabelIn;
        private TextView _tvBreachLabelZone;


        /// <summary>
        /// The two pages. OnViewCreated sizes both to _pageWidth, so page n starts at (n - 1) *
        /// _pageWidth inside the scroll view.
        /// </summary>
        private LinearLayout _layLeft;
        private LinearLayout _layRight;

        private LinearLayout _layRpmPointer;
        private LinearLayout _layTopSpeedPointer;
        private LinearLayout _layTempOil;
        private LinearLayout _layTempEng;
        /// <summary>
        /// Receives one inflated row per engine reading from CreateListViews.
        /// </summary>
        private LinearLayout _layList;

        private ImageView _ivLeftArrow;
        private ImageView _ivRightArrow;
        private ImageView _ivBreachSpeedLimit;
        private ImageView _ivThermo;
        private ImageView _ivKmh;

        /// <summary>
        /// Raw screen X of the touch. The down position decides the swipe on release, the move
        /// position gives the per-event scroll delta, and the up position gives the total distance.
        /// </summary>
        private float _fingerDownPosition;
        private float _fingerUpPosition;
        private float _fingerMovePosition;

        /// <summary>
        /// Read once, when the fragment is constructed. Only Locality.UnitedStates changes units;
        /// every other value keeps metric units.
        /// </summary>
        private Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

        /// <summary>
        /// 1 for the left page and 2 for the right. It is 0 until ScrollToPage first runs, and a
        /// release with too short a swipe scrolls back to this value.
        /// </summary>
        private int _currentPage;

        /// <summary>
        /// Pixel width of one page, taken from the display width through GetPercent(96). It is also
        /// the base for the swipe threshold and the temperature bar widths.
        /// </summary>
        private int _pageWidth;

        /// <summary>
        /// Pixel text sizes taken from the activity's DeviceHeight through GetPercent.
        /// LoadProperties fills them before SetTypefaces uses them.
        /// </summary>
        private int _textSizeTitles;
        private int _textSizeValuesXLarge;
        private int _textSizeValuesLarge;
        private int _textSizeValuesSmall;
        private int _textSizeValuesMedium;
        private int _textSizeUnits;
        private int _textSizeLabelSmall;

        /// <summary>
        /// Last rpm shown, highest speed shown, and last oil and coolant temperatures in Celsius.
        /// -1 means nothing has been received yet.
        /// </summary>
        private int _maxRpm;
        private int _maxSpeed;
        private int _tempOil;
        private int _tempEng;

        /// <summary>
        /// The value TextViews of the list rows. Each is tagged with its EngineInfo name so
        /// UpdateEngineData can find the row for a reading.
        /// </summary>
        private List<TextView> _listTextViews;

        public override void OnAttach(Activity activity)
        {
            _log.Debug("EngineDataFragment OnAttach");
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
            // With the trackers at -1, the first reading animates the pointers from a rest angle.
            // GetRpmAngle(-1) is 10 because -1 / 50 truncates to 0, and GetTopSpeedAngle(-1) falls
            // into the up-to-10 band and gives 18.
            _maxRpm = -1;
            _maxSpeed = -1;
            _tempOil = -1;
            _tempEng = -1;
            // A fresh list on each attach; CreateListViews also clears it before filling it.
            _listTextViews = new List<TextView>();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            _log.Debug("EngineDataFragment On Create View");
            // attachToRoot is false, so the container adds the view itself; the fragment's View is
            // only used from OnViewCreated onward.
            View view = inflater.Inflate(Resource.Layout.EngineDataLayout, container, false);

            return view;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            // Puts a new FuelUsageFragment into the frmFuelUsage container each time the view is
            // created, replacing whatever fragment was there.
            FragmentManager.BeginTransaction().Replace(Resource.Id.frmFuelUsage, new FuelUsageFragment()).Commit();
            // Order matters: LoadProperties fills the view fields and sizes that SetTypefaces,
            // CreateListViews and the lines below read.
            LoadProperties();
            SetTypefaces();
            CreateListViews();

            // The scroll view's own bar and fading edge are turned off; paging comes from the
            // arrows and the touch handler.
            _horizontalScrollView.HorizontalScrollBarEnabled = false;
            _horizontalScrollView.VerticalFadingEdgeEnabled = false;

            _layLeft.LayoutParameters.Width = _pageWidth;
            _layRight.LayoutParameters.Width = _pageWidth;

            // Only the United States case swaps the static unit labels and images to Fahrenheit
            // and mph. Other localities keep what the layout sets.
            switch (locality)
            {
                case Locality.UnitedStates:
                    _tvTempOilUnit.Text = "°F";
                    _tvTempEngUnit.Text = "°F";
                    _tvTopSpeedUnit.Text = "mph";
                    _ivThermo.SetImageDrawable(Resources.GetDrawable(Resource.Drawable.thermoF));
                    _ivKmh.SetImageDrawable(Resources.GetDrawable(Resource.Drawable.mph));
                    break;
            }
        }

        public override void OnResume()
        {
            base.OnResume();
            // Hides the activity's shared buttons while this screen is in front.
            ServiceContainer.Resolve<ButtonsViewModel>().ButtonsVisible = false;
            // Handlers are added here and removed in OnPause, so each resume adds them exactly
            // once and a paused fragment receives no engine data.
            LoadEvents();
        }

        public override void OnPause()
        {
            base.OnPause();
            UnLoadEvents();
        }

        /// <summary>
        /// Arrow taps post the scroll to the UI thread. The right arrow goes to page 2 at x =
        /// _pageWidth and the left arrow to page 1 at x = 0.
        /// </summary>
        private void RightArrow_Click(object sender, EventArgs e)
        {
            _activity.RunOnUiThread(() =>
            {
                ScrollToPage(2);
            });
        }

        private void LeftArrow_Click(object sender, EventArgs e)
        {
            _activity.RunOnUiThread(() =>
            {
                ScrollToPage(1);
            });
        }

        /// <summary>
        /// Drags the scroll view by hand and snaps to a page on release. Down records the start,
        /// Move scrolls by the finger delta, and Up compares the total travel with a threshold to
        /// choose page 1 or 2. The arrows stay hidden while the finger is down.
        /// </summary>
        private void HorizontalScrollView_Touch(object sender, View.TouchEventArgs e)
        {
            switch (e.Event.Action)
            {
                case MotionEventActions.Down:
                    _activity.RunOnUiThread(() =>
                    {
                        HideArrows();
                    });
                    _fingerDownPosition = e.Event.RawX;
                    // Move deltas start from the press position, so the first Move scrolls by the
                    // distance travelled since Down.
                    _fingerMovePosition = _fingerDownPosition;
                    break;
                case MotionEventActions.Move:
                    _activity.RunOnUiThread(() =>
                    {
                        HideArrows();
                    });
                    // The delta is taken from the previous event, not from the start. Moving from
                    // 500 to 480 gives 20, which scrolls the content 20 px so it follows the
                    // finger to the left.
                    int XmoveDirection = (int)(_fingerMovePosition - e.Event.RawX);
                    _horizontalScrollView.SmoothScrollBy(XmoveDirection, 0);
                    _fingerMovePosition = e.Event.RawX;
                    break;
                case MotionEventActions.Up:
                    _activity.RunOnUiThread(() =>
                    {
                        ShowArrows();
                    });
                    _fingerUpPosition = e.Event.RawX;
                    int XFingerMovement = (int)(_fingerDownPosition - _fingerUpPosition);
                    // If the swipe is too short, the view returns to the page it was already on.
                    var scrollTo = _currentPage;
                    // A leftward swipe (positive movement) must travel more than a fifth of the
                    // page width, for example 200 px on a 1000 px page.
                    int pageWidth = _pageWidth / 5;
                    if (XFingerMovement < 0)
                    {
                        // A rightward swipe only needs more than 20 px. Down at 300 and up at 330
                        // gives -30, which passes and returns to page 1. Down at 600 and up at 450
                        // gives 150, below 200, so the page stays.
                        pageWidth = 20;
                    }
                    if (Math.Abs(XFingerMovement) > pageWidth)
                    {
                        if (XFingerMovement > 0)
                        {
                            scrollTo = 2;
                        }
                        else if (XFingerMovement < 0)
                        {
                            scrollTo = 1;
                        }
                    }
                    _activity.RunOnUiThread(() =>
                    {
                        ScrollToPage(scrollTo);
                    });
                    break;
            }
        }

        private void M16_OnEngineData(EngineData engineData)
        {
            // Runs the update on the UI thread, whatever thread raises OnEngineData, because it
            // changes views.
            Activity.RunOnUiThread(() =>
            {
                UpdateEngineData(engineData);
            });
        }

        /// <summary>
        /// Stamps the title with the packet time, then handles each reading in name order. The raw
        /// value goes into the list row whose Tag equals the name. Known names also go to the
        /// matching Process method, which updates the dials and may rewrite the row with
        /// unit-formatted text. Names with no case keep the raw value in their row.
        /// </summary>
        private void UpdateEngineData(EngineData engineData)
        {
            _tvTitle.Text = String.Format("Engine Data received at {0}", engineData.TimeStamp.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
            foreach (EngineInfo info in engineData.EngineInfo.OrderBy(ei => ei.Name))
            {
                // Rows are matched by the Tag text set in CreateListViews; a reading with no
                // matching row gives null here.
                TextView txtView = _listTextViews.FirstOrDefault(l => l.Tag.ToString() == info.Name);
                if (txtView != null)
                {
                    txtView.Text = info.Value;
                }

                switch (info.Name)
                {
                    case "MaxRPM":
                        ProcessRpm(info.Value);
                        break;
                    case "VehicleSpeed":
                        ProcessTopSpeed(info.Value);
                        // The row copies the dial's text, which ProcessTopSpeed changes only on a
                        // new maximum. So the row shows the highest speed seen, already in mph for
                        // the United States, followed by the unit.
                        switch (locality)
                        {
                            case Locality.UnitedStates:
                                txtView.Text = _tvTopSpeed.Text + " mph";
                                break;
                            default:
                                txtView.Text = _tvTopSpeed.Text + " km/h";
                                break;
                        }
                        break;
                    case "OilTemp":
                        ProcessTempOil(info.Value);
                        // The oil and coolant rows copy the dial text after conversion, so a 90 °C
                        // reading shows 194 °F for the United States.
                        switch (locality)
                        {
                            case Locality.UnitedStates:
                                txtView.Text = _tvTempOil.Text + " °F";
                                break;
                            default:
                                txtView.Text = _tvTempOil.Text + " °C";
                                break;
                        }
                        break;
                    case "AirTemp":
                        // AirTemp has no dial; ProcessTemp returns the formatted text directly.
                        txtView.Text = ProcessTemp(info.Value);
                        break;
                    case "CoolantTemp":
                        ProcessTempEng(info.Value);
                        switch (locality)
                        {
                            case Locality.UnitedStates:
                                txtView.Text = _tvTempEng.Text + " °F";
                                break;
                            default:
                                txtView.Text = _tvTempEng.Text + " °C";
                                break;
                        }
                        break;
                    case "AccX":
                        // Each axis arrives as a separate reading. Only the non-null argument
                        // updates its label, and the other two axes keep their text.
                        ProcessGForce(info.Value, null, null);
                        break;
                    case "AccY":
                        ProcessGForce(null, info.Value, null);
                        break;
                    case "AccZ":
                        ProcessGForce(null, null, info.Value);
                        break;
                    case "BatteryVoltage":
                        ProcessBattery(info.Value);
                        break;
                    case "Gear":
                        ProcessGear(info.Value);
                        break;
                    case "GPSOdometer":
                    // Both odometer readings show the received number unchanged; only the unit
                    // follows the locality.
                    case "Odometer":
                        switch (locality)
                        {
                            case Locality.UnitedStates:
                                txtView.Text = info.Value + " mi";
                                break;
                            default:
                                txtView.Text = info.Value + " km";
                                break;
                        }
                        break;
                    case "TotalFuel":
                        txtView.Text = ProcessVolume(info.Value);
                        break;
                    case "FuelEconomy":
                        txtView.Text = ProcessFuelEco(info.Value);
                        break;
                }
            }
        }

        /// <summary>
        /// Computes the page width and text sizes and looks up every view. It needs the fragment's
        /// View, so it runs from OnViewCreated.
        /// </summary>
        private void LoadProperties()
        {
            _pageWidth = Resources.DisplayMetrics.WidthPixels.GetPercent(96);
            _textSizeTitles = _activity.DeviceHeight.GetPercent(2);
            _textSizeValuesXLarge = _activity.DeviceHeight.GetPercent(6.5);
            _textSizeValuesLarge = _activity.DeviceHeight.GetPercent(5);
            _textSizeValuesMedium = _activity.DeviceHeight.GetPercent(3.5);
            _textSizeValuesSmall = _activity.DeviceHeight.GetPercent(2.8);
            _textSizeUnits = _activity.DeviceHeight.GetPercent(2.5);
            _textSizeLabelSmall = _activity.DeviceHeight.GetPercent(1.8);

            _layLeft = View.FindViewById<LinearLayout>(Resource.Id.layLeft);
            _layRight = View.FindViewById<LinearLayout>(Resource.Id.layRight);
            _layList = View.FindViewById<LinearLayout>(Resource.Id.layList);

            _tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);

            _horizontalScrollView = View.FindViewById<HorizontalScrollView>(Resource.Id.horizontalScrollView);

            _ivLeftArrow = View.FindViewById<ImageView>(Resource.Id.ivLeftArrow);
            _ivRightArrow = View.FindViewById<ImageView>(Resource.Id.ivRightArrow);

            _tvRpmTitle = View.FindViewById<TextView>(Resource.Id.tvRpmTitle);
            _tvRpm = View.FindViewById<TextView>(Resource.Id.tvRpm);
            _tvRpmUnit = View.FindViewById<TextView>(Resource.Id.tvRpmUnit);

            _tvTopSpeedTitle = View.FindViewById<TextView>(Resource.Id.tvTopSpeedTitle);
            _tvTopSpeed = View.FindViewById<TextView>(Resource.Id.tvTopSpeed);
            _tvTopSpeedUnit = View.FindViewById<TextView>(Resource.Id.tvTopSpeedUnit);

            _tvGForceTitle = View.FindViewById<TextView>(Resource.Id.tvGForceTitle);
            _tvGForceX = View.FindViewById<TextView>(Resource.Id.tvGForceX);
            _tvGForceXUnit = View.FindViewById<TextView>(Resource.Id.tvGForceXUnit);
            _tvGForceY = View.FindViewById<TextView>(Resource.Id.tvGForceY);
            _tvGForceYUnit = View.FindViewById<TextView>(Resource.Id.tvGForceYUnit);
            _tvGForceZ = View.FindViewById<TextView>(Resource.Id.tvGForceZ);
            _tvGForceZUnit = View.FindViewById<TextView>(Resource.Id.tvGForceZUnit);

            _tvTempTitle = View.FindViewById<TextView>(Resource.Id.tvTempTitle);
            _tvTempOil = View.FindViewById<TextView>(Resource.Id.tvTempOil);
            _tvTempOilUnit = View.FindViewById<TextView>(Resource.Id.tvTempOilUnit);
            _tvTempEng = View.FindViewById<TextView>(Resource.Id.tvTempEng);
            _tvTempEngUnit = View.FindViewById<TextView>(Resource.Id.tvTempEngUnit);
            _tvTempLabelOil = View.FindViewById<TextView>(Resource.Id.tvTempLabelOil);
            _tvTempLabelEng = View.FindViewById<TextView>(Resource.Id.tvTempLabelEng);

            _layRpmPointer = View.FindViewById<LinearLayout>(Resource.Id.layRpmPointer);
            _layTopSpeedPointer = View.FindViewById<LinearLayout>(Resource.Id.layTopSpeedPointer);
            _layTempOil = View.FindViewById<LinearLayout>(Resource.Id.layTempOil);
            _layTempEng = View.FindViewById<LinearLayout>(Resource.Id.layTempEng);

            _tvBatteryTitle = View.FindViewById<TextView>(Resource.Id.tvBatteryTitle);
            _tvBatteryValue = View.FindViewById<TextView>(Resource.Id.tvBatteryValue);
            _tvBatteryUnit = View.FindViewById<TextView>(Resource.Id.tvBatteryUnit);

            _tvGearTitle = View.FindViewById<TextView>(Resource.Id.tvGearTitle);
            _tvGearValue = View.FindViewById<TextView>(Resource.Id.tvGearValue);

            _tvBreachTitle = View.FindViewById<TextView>(Resource.Id.tvBreachTitle);
            _tvBreachPercent = View.FindViewById<TextView>(Resource.Id.tvBreachPercent);
            _tvBreachLabelPercent = View.FindViewById<TextView>(Resource.Id.tvBreachLabelPercent);
            _tvBreachLabelOverLinit = View.FindViewById<TextView>(Resource.Id.tvBreachLabelOverLimit);
            _tvBreachSpeed = View.FindViewById<TextView>(Resource.Id.tvBreachSpeed);
            _tvBreachLabelIn = View.FindViewById<TextView>(Resource.Id.tvBreachLabelIn);
            _tvBreachLabelZone = View.FindViewById<TextView>(Resource.Id.tvBreachLabelZone);

            _ivBreachSpeedLimit = View.FindViewById<ImageView>(Resource.Id.ivBreachSpeedLimit);
            _ivThermo = View.FindViewById<ImageView>(Resource.Id.ivThermo);
            _ivKmh = View.FindViewById<ImageView>(Resource.Id.ivKmh);
        }

        /// <summary>
        /// The engine-data subscription is skipped when the service or M16 is null. In that case
        /// the list keeps the blank values set by CreateListViews.
        /// </summary>
        private void LoadEvents()
        {
            _horizontalScrollView.Touch += HorizontalScrollView_Touch;
            _ivRightArrow.Click += RightArrow_Click;
            _ivLeftArrow.Click += LeftArrow_Click;

            if(_activity.LogisticsService != null && _activity.LogisticsService.M16 != null)
                _activity.LogisticsService.M16.OnEngineData += M16_OnEngineData;
        }

        /// <summary>
        /// Uses the same null checks as LoadEvents, so it removes the same handlers that were
        /// added.
        /// </summary>
        private void UnLoadEvents()
        {
            _horizontalScrollView.Touch -= HorizontalScrollView_Touch;
            _ivRightArrow.Click -= RightArrow_Click;
            _ivLeftArrow.Click -= LeftArrow_Click;

            if (_activity.LogisticsService != null && _activity.LogisticsService.M16 != null)
                _activity.LogisticsService.M16.OnEngineData -= M16_OnEngineData;
        }

        /// <summary>
        /// The heavy face is used for values and the regular face for titles, units and labels.
        /// Sizes come from LoadProperties.
        /// </summary>
        private void SetTypefaces()
        {
            _activity.SetTypeface(_tvRpmTitle, "fonts/effra_regular.ttf", _textSizeTitles);
            _activity.SetTypeface(_tvRpm, "fonts/effra_heavy.ttf", _textSizeValuesXLarge);
            _activity.SetTypeface(_tvRpmUnit, "fonts/effra_regular.ttf", _textSizeUnits);

            _activity.SetTypeface(_tvTopSpeedTitle, "fonts/effra_regular.ttf", _textSizeTitles);
            _activity.SetTypeface(_tvTopSpeed, "fonts/effra_heavy.ttf", _textSizeValuesXLarge);
            _activity.SetTypeface(_tvTopSpeedUnit, "fonts/effra_regular.ttf", _textSizeUnits);

            _activity.SetTypeface(_tvGForceTitle, "fonts/effra_regular.ttf", _textSizeTitles);
            _activity.SetTypeface(_tvGForceX, "fonts/effra_heavy.ttf", _textSizeValuesLarge);
            _activity.SetTypeface(_tvGForceY, "fonts/effra_heavy.ttf", _textSizeValuesLarge);
            _activity.SetTypeface(_tvGForceZ, "fonts/effra_heavy.ttf", _textSizeValuesLarge);
            _activity.SetTypeface(_tvGForceXUnit, "fonts/effra_regular.ttf", _textSizeUnits);
            _activity.SetTypeface(_tvGForceYUnit, "fonts/effra_regular.ttf", _textSizeUnits);
            _activity.SetTypeface(_tvGForceZUnit, "fonts/effra_regular.ttf", _textSizeUnits);

            _activity.SetTypeface(_tvTempTitle, "fonts/effra_regular.ttf", _textSizeTitles);
            _activity.SetTypeface(_tvTempOil, "fonts/effra_heavy.ttf", _textSizeValuesLarge);
            _activity.SetTypeface(_tvTempOilUnit, "fonts/effra_regular.ttf", _textSizeUnits);
            _activity.SetTypeface(_tvTempEng, "fonts/effra_heavy.ttf", _textSizeValuesLarge);
            _activity.SetTypeface(_tvTempEngUnit, "fonts/effra_regular.ttf", _textSizeUnits);
            _activity.SetTypeface(_tvTempLabelOil, "fonts/effra_regular.ttf", _textSizeLabelSmall);
            _activity.SetTypeface(_tvTempLabelEng, "fonts/effra_regular.ttf", _textSizeLabelSmall);

            _activity.SetTypeface(_tvBatteryTitle, "fonts/effra_regular.ttf", _textSizeTitles);
            _activity.SetTypeface(_tvBatteryValue, "fonts/effra_heavy.ttf", _textSizeValuesMedium);
            _activity.SetTypeface(_tvBatteryUnit, "fonts/effra_regular.ttf", _textSizeUnits);

            _activity.SetTypeface(_tvGearTitle, "fonts/effra_regular.ttf", _textSizeTitles);
            _activity.SetTypeface(_tvGearValue, "fonts/effra_heavy.ttf", _textSizeValuesXLarge);

            _activity.SetTypeface(_tvBreachTitle, "fonts/effra_regular.ttf", _textSizeTitles);
            _activity.SetTypeface(_tvBreachPercent, "fonts/effra_heavy.ttf", _textSizeValuesXLarge);
            _activity.SetTypeface(_tvBreachLabelPercent, "fonts/effra_regular.ttf", _textSizeUnits);
            _activity.SetTypeface(_tvBreachLabelOverLinit, "fonts/effra_regular.ttf", _textSizeLabelSmall);
            _activity.SetTypeface(_tvBreachSpeed, "fonts/effra_regular.ttf", _textSizeValuesXLarge);
            _activity.SetTypeface(_tvBreachLabelIn, "fonts/effra_regular.ttf", _textSizeTitles);
            _activity.SetTypeface(_tvBreachLabelZone, "fonts/effra_regular.ttf", _textSizeTitles);
        }

        /// <summary>
        /// Records the page and smooth-scrolls to its left edge: page 1 to 0, page 2 to _pageWidth.
        /// </summary>
        private void ScrollToPage(int page)
        {
            _currentPage = page;
            int position = (page - 1) * _pageWidth;
            _horizontalScrollView.SmoothScrollTo(position, 0);
        }

        /// <summary>
        /// Invisible keeps the arrows' space, so the layout does not shift while dragging.
        /// </summary>
        private void HideArrows()
        {
            _ivRightArrow.Visibility = ViewStates.Invisible;
            _ivLeftArrow.Visibility = ViewStates.Invisible;
        }

        private void ShowArrows()
        {
            _ivRightArrow.Visibility = ViewStates.Visible;
            _ivLeftArrow.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Pointer angle in degrees: rpm / 50 with integer division, plus 10, or plus 15 above
        /// 4000. 3000 gives 60 + 10 = 70 and 5000 gives 100 + 15 = 115. The step at 4000 makes 4000
        /// map to 90 and 4001 to 95.
        /// </summary>
        private int GetRpmAngle(int rpm)
        {
            int start = 10;
            if(rpm > 4000)
            {
                start = 15;
            }
            return (rpm / 50) + start;
        }

        /// <summary>
        /// Table from speed to pointer degrees in bands of 10 with uneven steps. 0 gives 10, 65
        /// falls in the up-to-70 band and gives 81, and anything above 150 gives 180. Callers pass
        /// the received value before any mph conversion.
        /// </summary>
        private int GetTopSpeedAngle(int speed)
        {
            if (speed == 0)
                return 10;
            if (speed <= 10)
                return 18;
            else if (speed <= 20)
                return 27;
            else if (speed <= 30)
                return 38;
            else if (speed <= 40)
                return 50;
            else if (speed <= 50)
                return 60;
            else if (speed <= 60)
                return 70;
            else if (speed <= 70)
                return 81;
            else if (speed <= 80)
                return 93;
            else if (speed <= 90)
                return 103;
            else if (speed <= 100)
                return 113;
            else if (speed <= 110)
                return 126;
            else if (speed <= 120)
                return 140;
            else if (speed <= 130)
                return 150;
            else if (speed <= 140)
                return 160;
            else if (speed <= 150)
                return 170;
            return 180;
        }

        /// <summary>
        /// Maps a Celsius temperature to a bar width: the band percentage of 22% of the page width.
        /// With a 1000 px page, 88 falls in the up-to-90 band (61%): 1000 * 61 * 0.22 / 100 =
        /// 134.2, truncated to 134 px. 20 or below gives 1%, and above 125 gives the full 220 px.
        /// </summary>
        private int GetTempWidth(int temp)
        {
            int wpercentage;
            if (temp <= 20)
                wpercentage = 1;
            else if (temp <= 30)
                wpercentage = 10;
            else if (temp <= 35)
                wpercentage = 12;
            else if (temp <= 40)
                wpercentage = 15;
            else if (temp <= 45)
                wpercentage = 20;
            else if (temp <= 50)
                wpercentage = 25;
            else if (temp <= 55)
                wpercentage = 30;
            else if (temp <= 60)
                wpercentage = 35;
            else if (temp <= 65)
                wpercentage = 40;
            else if (temp <= 70)
                wpercentage = 45;
            else if (temp <= 75)
                wpercentage = 48;
            else if (temp <= 80)
                wpercentage = 53;
            else if (temp <= 85)
                wpercentage = 57;
            else if (temp <= 90)
                wpercentage = 61;
            else if (temp <= 95)
                wpercentage = 68;
            else if (temp <= 100)
                wpercentage = 75;
            else if (temp <= 105)
                wpercentage = 78;
            else if (temp <= 110)
                wpercentage = 83;
            else if (temp <= 115)
                wpercentage = 86;
            else if (temp <= 120)
                wpercentage = 91;
            else if (temp <= 125)
                wpercentage = 96;
            else
                wpercentage = 100;

            //temp width percentage of maximum, maximum is 22% of page width
            return (int)((_pageWidth * wpercentage * 0.22) / 100);
        }

        /// <summary>
        /// Updates the rpm text and pointer on any change, up or down, rotating the pointer from
        /// the previous value's angle to the new one.
        /// </summary>
        private void ProcessRpm(string value)
        {
            try
            {
                int rpm = Convert.ToInt32(value);
                if (rpm != _maxRpm)
                {
                    _tvRpm.Text = value;
                    // Rotates about the pointer's centre over 500 ms. FillAfter keeps the pointer
                    // at the end angle, because a view animation otherwise does not leave the view
                    // transformed.
                    RotateAnimation r = new RotateAnimation(GetRpmAngle(_maxRpm), GetRpmAngle(rpm), Dimension.RelativeToSelf, 0.5f, Dimension.RelativeToSelf, 0.5f);
                    r.Duration = 500;
                    r.FillAfter = true;
                    _layRpmPointer.StartAnimation(r);
                    _maxRpm = rpm;
                }
            }
            catch
            {
                // Text that is not a whole number, such as '12.5' or empty text, makes
                // Convert.ToInt32 throw. It then shows '-' and leaves the pointer and _maxRpm
                // unchanged.
                _tvRpm.Text = "-";
            }
        }

        private void ProcessTopSpeed(string value)
        {
            try
            {
                int speed = Convert.ToInt32(value);
                // Only a higher speed changes anything, so the dial keeps the maximum seen since
                // attach.
                if (speed > _maxSpeed)
                {
                    switch (locality)
                    {
                        case Locality.UnitedStates:
                            // Converts km/h to mph by dividing by 1.609344 and rounding: 100
                            // becomes 62.14, shown as 62.
                            _tvTopSpeed.Text = ((int)Math.Round((speed / 1.609344))).ToString();
                            break;
                        default:
                            _tvTopSpeed.Text = value;
                            break;
                    }
                    
                    // The angle uses the raw km/h value in every locality, so only the number on
                    // the dial follows the units.
                    RotateAnimation r = new RotateAnimation(GetTopSpeedAngle(_maxSpeed), GetTopSpeedAngle(speed), Dimension.RelativeToSelf, 0.5f, Dimension.RelativeToSelf, 0.5f);
                    r.Duration = 500;
                    r.FillAfter = true;
                    _layTopSpeedPointer.StartAnimation(r);
                    _maxSpeed = speed;
                }
            }
            catch
            {
                _tvTopSpeed.Text = "-";
            }
        }

        private void ProcessTempOil(string value)
        {
            int tempOil;
            // int.TryParse rejects decimals, so '85.5' shows '-' and the bar is left as it was.
            if (int.TryParse(value, out tempOil))
            {
                switch (locality)
                {
                    case Locality.UnitedStates:
                        // Celsius to Fahrenheit: 90 * 1.8 + 32 = 194.
                        _tvTempOil.Text = ((int)Math.Round((tempOil * 1.8) + 32)).ToString();
                        break;
                    default:
                        _tvTempOil.Text = value;
                        break;
                }
                // The bar is resized only when the value changes, and always from the Celsius
                // value, so the bar length is the same in every locality.
                if (tempOil != _tempOil)
                {
                    _layTempOil.LayoutParameters.Width = GetTempWidth(tempOil);
                    _tempOil = tempOil;
                }
            }
            else
            {
                _tvTempOil.Text = "-";
            }
        }

        private string ProcessVolume(string value)
        {
            int ltr;
            string val;
            if (int.TryParse(value, out ltr))
            {
                switch (locality)
                {
                    case Locality.UnitedStates:
                        // Litres to US gallons, rounded to a whole number: 100 / 3.78541 = 26.4,
                        // shown as '26 G'.
                        val = ((int)Math.Round(ltr / 3.78541)).ToString() + " G";
                        break;
                    default:
                        val = value + " L";
                        break;
                }
            }
            else
            {
                val = "-";
            }
            return val;
        }

        //MPG
        private string ProcessFuelEco(string value)
        {
            int kmlm;
            string val;
            if (int.TryParse(value, out kmlm))
            {
                switch (locality)
                {
                    case Locality.UnitedStates:
                        // km/L to US mpg with one decimal: 10 * 2.35214583 = 23.52, shown as '23.5
                        // mpg'. Non-integer input, like '10.5', shows '-'.
                        val = Math.Round(kmlm * 2.35214583, 1).ToString() + " mpg";
                        break;
                    default:
                        val = value + " km/L";
                        break;
                }
            }
            else
            {
                val = "-";
            }
            return val;
        }

        private string ProcessTemp(string value)
        {
            int temp;
            string val;
            if (int.TryParse(value, out temp))
            {
                switch (locality)
                {
                    case Locality.UnitedStates:
                        // Same Celsius-to-Fahrenheit rounding as the dials; 25 gives 77 °F.
                        val = ((int)Math.Round((temp * 1.8) + 32)).ToString() + " °F";
                        break;
                    default:
                        val = value + " °C";
                        break;
                }
            }
            else
            {
                val = "-";
            }
            return val;
        }

        private void ProcessTempEng(string value)
        {
            int tempEng;
            if (int.TryParse(value, out tempEng))
            {
                switch (locality)
                {
                    case Locality.UnitedStates:
                        // Same conversion as the oil dial: 105 * 1.8 + 32 = 221.
                        _tvTempEng.Text = ((int)Math.Round((tempEng * 1.8) + 32)).ToString();
                        break;
                    default:
                        _tvTempEng.Text = value;
                        break;
                }
                if (tempEng != _tempEng)
                {
                    // Like the oil bar, the coolant bar is resized only when the Celsius value
                    // changes.
                    _layTempEng.LayoutParameters.Width = GetTempWidth(tempEng);
                    _tempEng = tempEng;
                }
            }
            else
            {
                _tvTempEng.Text = "-";
            }
        }

        /// <summary>
        /// Null or empty arguments are skipped, so one call can carry a single axis. Values are
        /// parsed and formatted in the current culture. '#0.00' keeps two decimals and at least one
        /// integer digit: 0.5 becomes '0.50' and -1.234 becomes '-1.23'.
        /// </summary>
        private void ProcessGForce(string x, string y, string z)
        {
            if (!String.IsNullOrEmpty(x))
            {
                try
                {
                    double gforceX = Convert.ToDouble(x);
                    _tvGForceX.Text = gforceX.ToString("#0.00");
                }
                catch
                {
                    _tvGForceX.Text = "-";
                }
            }
            if (!String.IsNullOrEmpty(y))
            {
                try
                {
                    double gforceY = Convert.ToDouble(y);
                    _tvGForceY.Text = gforceY.ToString("#0.00");
                }
                catch
                {
                    _tvGForceY.Text = "-";
                }
            }
            if (!String.IsNullOrEmpty(z))
            {
                try
                {
                    double gforceZ = Convert.ToDouble(z);
                    _tvGForceZ.Text = gforceZ.ToString("#0.00");
                }
                catch
                {
                    _tvGForceZ.Text = "-";
                }
            }
        }

        private void ProcessBattery(string value)
        {
            try
            {
                double battery = Convert.ToDouble(value);
                // Rounded to one decimal, so 12.46 volts shows 12.5. Text that does not parse as a
                // number shows '-'.
                _tvBatteryValue.Text = Math.Round(battery, 1).ToString();
            }
            catch
            {
                _tvBatteryValue.Text = "-";
            }
        }

        private void ProcessGear(string value)
        {
            try
            {
                // Convert.ToInt32 rejects decimal text such as '3.0', so that shows '-'.
                int gear = Convert.ToInt32(value);
                _tvGearValue.Text = gear.ToString();
            }
            catch
            {
                _tvGearValue.Text = "-";
            }
        }

        /// <summary>
        /// Builds one list row per EngineInfo of the blank EngineData from M16, sorted by name,
        /// showing its display name and default value. The value view is tagged with the EngineInfo
        /// name and kept in _listTextViews, which is how UpdateEngineData finds the row later. Rows
        /// are appended to _layList, each followed by the activity's list spacer.
        /// </summary>
        private void CreateListViews()
        {
            _listTextViews.Clear();
            // Reads M16 directly, so the logistics service and M16 must exist by the time the view
            // is created.
            EngineData blankData = _activity.LogisticsService.M16.GetBlankEngineData();
            foreach (EngineInfo ei in blankData.EngineInfo.OrderBy(ei => ei.Name))
            {
                LinearLayout layItem = new LinearLayout(_activity);
                _layList.AddView(layItem);

                // Inflating with layItem as root attaches the row to layItem and returns layItem,
                // so the FindViewById calls search only this row.
                View v = LayoutInflater.From(_activity).Inflate(Resource.Layout.EngineDataListItemLayout, layItem);
                TextView tvName = v.FindViewById<TextView>(Resource.Id.tvName);
                TextView tvValue = v.FindViewById<TextView>(Resource.Id.tvValue);
                tvName.Text = ei.DisplayName;
                tvValue.Text = ei.Value;
                // This tag is the key UpdateEngineData compares with each reading's name.
                tvValue.Tag = ei.Name;

                _activity.SetTypefaceToSettings(tvName);
                _activity.SetTypefaceToSettings(tvValue);
                // Each row's height comes from ViewModelMain.ListItemHeight. The row already has
                // layout parameters because layItem was added to _layList above.
                v.LayoutParameters.Height = _activity.ViewModelMain.ListItemHeight;

                _activity.AddListSpace(_layList);

                _listTextViews.Add(tvValue);
            }
        }
    }
}
