/*
 * Tracks a logged-in driver's fatigue state: required breaks, breaches, fatigue hours and
 * summaries from the "Mcc" fatigue interface, whether the driver is on a break or on non-driving
 * work, and stationary periods worked out from GPS speed and ignition. Run connects the model to
 * the comms, login, M16, profile, GPS and status services, and their events drive SetOnBreak, the
 * stationary-period bookkeeping and UpdateNextBreakText. UpdateNextBreakText rebuilds the status
 * texts, raises alerts and reschedules itself through the shared response timer. Per-driver break
 * records live in _previousBreaks and stationary periods in _stationaryPeriods, both keyed by the
 * numeric driver id. Initialise must run before Run, because Run uses the collections and settings
 * that Initialise creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.GenericProtocol.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Fatigue
{
	public class FatigueModel : BaseModel, IFatigueModel, IModel, IRunnable
	{
		private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(FatigueModel));

		/// <summary>
		/// Sentinel held in _driver while no MCC user is logged in. Some checks compare against it,
		/// while others test _driver &gt; 0 instead.
		/// </summary>
		private static readonly int NO_DRIVER = -1;
		/// <summary>
		/// Timer cookie strings. Timer_ResponseTimedOut dispatches on them with Equals, so each
		/// name must be distinct.
		/// </summary>
		private static readonly string UPDATE_FATIGUE_AFTER_LOGIN = "UPDATE_FATIGUE_AFTER_LOGIN";
		private static readonly string PROMPT_RETRO_BREAK_AFTER_STARTUP = "PROMPT_RETRO_BREAK_AFTER_STARTUP";
		private static readonly string UPDATE_NEXT_BREAK_TEXT = "UPDATE_NEXT_BREAK_TEXT";

		/// <summary>
		/// Header texts that UpdateNextBreakText assigns to _header according to how close or
		/// overdue the next break is, or to the coverage state.
		/// </summary>
		public static readonly string HEADER_FATIGUE_NOTICE = "FATIGUE NOTICE";
		public static readonly string HEADER_FATIGUE_WARNING = "FATIGUE WARNING";
		public static readonly string HEADER_FATIGUE_BREACH = "FATIGUE BREACH";
		public static readonly string HEADER_COVERAGE = "Out of Coverage - Break Information may be out of date";
		public static readonly string HEADER_NO_COMMS = "Break Information is currently unavailable until comms restored";

		/// <summary>
		/// A retro-break batch from M16 with exactly this many entries makes
		/// M16_OnRetroBreaksChanged send the retro-break request again.
		/// </summary>
		private static readonly int MAX_NO_STATIONARY_PERIODS = 20;

		/// <summary>
		/// Current driver id, parsed from the login user name by InitialiseDriver. It is reset to
		/// NO_DRIVER on logout.
		/// </summary>
		private int _driver;
		/// <summary>
		/// Minimum break length sent with the break list. UpdateNextBreakText formats it in minutes
		/// and ignores it when it is 0 or less.
		/// </summary>
		private int _minimumBreakLength;
		private bool _overDue;

		private FatigueMcc _mccInterface = null;
		private string _statusText;
		private string _longStatusTimeToGoText;
		private string _longStatusMinimumLengthText;
		/// <summary>
		/// Break-due reminders, each holding a TimeBeforeBreak in milliseconds that is compared
		/// with the time left to the next break. Initialise loads them from config, and
		/// ProfileUpdated later replaces them asynchronously from the database.
		/// </summary>
		private List<BreakAlertReminder> _breakDueAlerts;
		/// <summary>
		/// Static, so it is shared by every instance. Each Initialise replaces it, and
		/// GetBreakTypeText reads it.
		/// </summary>
		private static Dictionary<int, string> _breakTypes;

		private static readonly string COVERAGE_LOST = "COVERAGE_LOST";
		/// <summary>
		/// Cookies for coverage timers. When its timer expires, COVERAGE_REGAINED sets the state to
		/// Live and COVERAGE_LOST_AGAIN sets it to OutOfCoverage.
		/// </summary>
		private static readonly string COVERAGE_REGAINED = "COVERAGE_REGAINED";
		private static readonly string COVERAGE_LOST_MESSAGE = "COVERAGE_LOST_MESSAGE";
		private static readonly string COVERAGE_LOST_AGAIN = "COVERAGE_LOST_AGAIN";

		/// <summary>
		/// One persisted on-break record per driver id. LoadFatigue fills it, InitialiseDriver adds
		/// a record if one is missing, and UpdateFatigueOnInterface updates and saves the current
		/// driver's record. That last method needs an entry for _driver to exist already.
		/// </summary>
		private Dictionary<int, FatigueDriverOnBreak> _previousBreaks = new Dictionary<int, FatigueDriverOnBreak>();
		/// <summary>
		/// Guards changes to the stationary-period lists made by the start, end, load and logout
		/// paths.
		/// </summary>
		private readonly object _stationPeriodSyncLock = new object();

		public event DriverBreaksUpdated OnDriverBreaksUpdated;
		public event DriverBreachesUpdated OnDriverBreachesUpdated;
		public event DriverFatigueHourUpdated OnDriverFatigueHourUpdated;
		public event DriverFatigueSummaryUpdated OnDriverFatigueSummaryUpdated;
		public event FatigueUpdateStarted OnFatigueUpdateStarted;
		public event NewDriverStillOnBreak OnNewDriverStillOnBreak;
		public event StationaryPeriodChanged OnStationaryPeriodChanged;
		public event ShowMessageDelegate OnShowMessage;

		private IM16Service _m16Service;
		/// <summary>
		/// Number of extra overdue alerts (-1 means no limit) and the gap in milliseconds between
		/// them, used by UpdateNextBreakText.
		/// </summary>
		private int _overdueNumberOfResends;
		private int _overdueResendTime;
		private bool _overdueAudioAlert;
		/// <summary>
		/// Stationary periods whose length in milliseconds is at most this value are discarded,
		/// both when closed locally and when reported by M16.
		/// </summary>
		private int _minimumStationaryTime;
		/// <summary>
		/// Threshold for the next overdue alert, compared with the remaining time in milliseconds.
		/// It starts at 0 and then moves to negative multiples of _overdueResendTime. It becomes
		/// null once no more resends are allowed.
		/// </summary>
		private BreakAlertReminder _nextOverDueAlert;
		private int _overDueAlertCount;
		private string _header;
		/// <summary>
		/// Stationary periods grouped by driver id.
		/// </summary>
		private Dictionary<int, List<FatigueStationaryPeriod>> _stationaryPeriods;
		/// <summary>
		/// Speeds last passed to SendRetroBreakInfo, kept so that a full retro-break batch can
		/// repeat the same request.
		/// </summary>
		private int _speedOnBreak;
		private int _speedStartingBreak;

		/// <summary>
		/// Starts at DateTime.MinValue, so the first overdue audio alert always plays. After that,
		/// overdue audio plays at most once a minute.
		/// </summary>
		private DateTime _lastBreakOverduePlayed;
		/// <summary>
		/// Compared with TotalMinutes of an open stationary period, so the default 5 * 60 means
		/// five hours stationary.
		/// </summary>
		private int _promptRetroBreakAfterMinutes = 5 * 60;

		private FatigueCoverageState _coverageState;
		private int _continuousOutOfCoverage;
		private int _continuousInCoverage;
		/// <summary>
		/// While true, all four MCC fatigue handlers drop incoming packets. The
		/// UPDATE_FATIGUE_AFTER_LOGIN timer clears it before it re-requests data.
		/// </summary>
		private bool _ignoreMccPackets;
		/// <summary>
		/// When false, IsOutOfCoverage reports true even if coverage is Live. It is set back to
		/// true whenever breaks arrive for the current driver.
		/// </summary>
		private bool _breaksUptoDate;

		protected readonly VehicleUsageViewModel _vehicleUsageViewModel =
			ServiceContainer.Resolve<VehicleUsageViewModel>();

		#region ModelInterface

		/// <summary>
		/// Refresh interval in milliseconds for the fatigue summary. A value of 0 disables the
		/// refresh, and any positive value is raised to at least 300000.
		/// </summary>
		private int _refreshFatigueSummaryInterval;

		public FatigueModel()
		{
			Breaches = new List<DriverBreach>();
			Breaks = new List<DriverBreak>();
			_previousBreaks = new Dictionary<int, FatigueDriverOnBreak>();
			_driver = NO_DRIVER;
			_breaksUptoDate = true;
		}

		/// <summary>
		/// Reads every setting with a default value. Profile overrides applied later in
		/// ProfileUpdated take the values read here as their fallbacks.
		/// </summary>
		public override void Initialise(string name, IConfigSection configSection)
		{
			base.Initialise(name, configSection);
			VehicleStopTime = DateTime.Now;

			_promptRetroBreakAfterMinutes = configSection["PromptRetroBreakAfterMinutes", 5 * 60];
			_refreshFatigueSummaryInterval = configSection["FatigueSummaryRefresh", 0];
			_speedLimitWhenOnBreak = configSection["SpeedLimitWhenOnBreak", 40];
			_speedLimitWhenStartingBreak = configSection["SpeedLimitWhenStartingBreak", 15];
			// Example: FatigueSummaryRefresh = 60000 becomes 300000, 600000 is kept, and 0 leaves
			// the refresh off.
			if (_refreshFatigueSummaryInterval > 0 && _refreshFatigueSummaryInterval < 300*1000)
			{
				_refreshFatigueSummaryInterval = 300 * 1000;
			}

			_statusText = "";

			BreakFor = null;
			BreakDue = null;
			_longStatusMinimumLengthText = "";
			_longStatusTimeToGoText = "";
			_header = "";

			_breakDueAlerts = new List<BreakAlertReminder>();
			_breakTypes = new Dictionary<int, string>();
			_stationaryPeriods = new Dictionary<int, List<FatigueStationaryPeriod>>();
			// Parse errors on a BreakAlertReminder node are not caught and propagate out of
			// Initialise, whereas BreakType errors are only logged.
			if (configSection.CustomNode != null)
			{
				foreach (XmlNode item in configSection.CustomNode.ChildNodes)
				{
					if (item.Name.Equals("BreakAlertReminder"))
					{
						int timeBefore = int.Parse(item.Attributes["TimeBefore"].InnerText);
						bool playAudio = Convert.ToBoolean(item.Attributes["AudioAlert"].InnerText);

						_breakDueAlerts.Add(new BreakAlertReminder(timeBefore, playAudio));
					}
					else if (item.Name.Equals("BreakType"))
					{
						try
						{
							int id = int.Parse(item.Attributes["id"].InnerText);
							string type = item.Attributes["type"].InnerText;

							// Ids of 0 or less and empty types are skipped. A duplicate id makes
							// Dictionary.Add throw, and the catch below logs that.
							if (id > 0 && type != null && type != string.Empty)
							{
								_breakTypes.Add(id, type);
							}
						}
						catch (Exception err)
						{
							_log.Error("Error parsing BreakType", err);
						}					
					}
				}
			}

			_overdueNumberOfResends = configSection["OverdueNumberOfResends", 0];
			_overdueResendTime = configSection["OverdueResendTime", 300000];
			_overdueAudioAlert = configSection["OverdueAudioAlert", false];

			// On other hardware VehicleStationaryAlertTimeout stays 0, which stops
			// StartOnBreakAlert from arming the "do you wish to start a break" timer.
			if (ServiceContainer.Hardware == GenericProtocol.HardwareType.GT55)
			{
				VehicleStationaryAlertTimeout = configSection["VehicleStationaryAlertTimeout", 300000];
			}
			DefaultStartBreakFromNow = configSection["DefaultStartBreakFromNow", false];
			_minimumStationaryTime = configSection["MinimumStationaryTime", 600000];

			// A threshold of 0 makes the first overdue alert fire as soon as the remaining time
			// goes negative.
			_nextOverDueAlert = new BreakAlertReminder(0, true);
			_overDueAlertCount = 0;

			_continuousOutOfCoverage = configSection["ContinuousOutOfCoverage", 300000];
			_continuousInCoverage = configSection["ContinuousInCoverage", 1800000];

			FatigueEnabled = configSection["FatigueEnabled", false];
		}
		public bool IsOnBreak { get; private set; }

		public GenericProtocol.BreakType FatigueBreakType { get; private set; }

		/// <summary>
		/// True for the three waiting or other-work types only. While it holds, UpdateNextBreakText
		/// shows no break countdown and the stationary timer raises no start-break prompt.
		/// </summary>
		public bool IsOnVehicleUsageRest
		{
			get
			{
				var workType = _vehicleUsageViewModel.FatigueWorkType;
				if (workType != null)
				{
					return (workType == GenericProtocol.FatigueWorkType.OtherWorkInProgress ||
					        workType == GenericProtocol.FatigueWorkType.WaitingWorkAfterLoading ||
					        workType == GenericProtocol.FatigueWorkType.WaitingWorkBeforeLoading
					        );
				}
				return false;
			}
		}

		public bool IsBreakOverDue
		{
			get { return _overDue; }
			// Logs only when the value actually changes.
			private set
			{
				if (_overDue != value)
				{
					_overDue = value;
					_log.InfoFormat("Set Overdue {0}", _overDue );
				}
			}
		}

		public List<DriverBreak> Breaks { get; private set; }

		public List<DriverBreach> Breaches { get; private set; }

		public List<FatigueHour> FatigueHours { get; private set; }

		public FatigueSummary FatigueSummary { get; private set; }

		public int MinimumBreakLength
		{
			get { return _minimumBreakLength; }
		}

		public string NextBreakLengthText
		{
			get
			{
				// Uses the first break in list order. SafeDriverBreaks, by contrast, picks the
				// earliest StartBreak.
				if (Breaks.Count > 0)
				{
					return String.Format("You must be on break for at least {0}", FatigueModel.GetBreakTextLong(this.Breaks.First().BreakLength));
				}
				else
				{
					return string.Empty;
				}
			}
		}

		public string TimeToNextBreakStatusText
		{
			get { return _statusText; }
		}

		/// <summary>
		/// BreakFor and BreakDue are set from the first break by UpdateNextBreakText, and cleared
		/// when there is no countdown to show.
		/// </summary>
		public int? BreakFor { get; private set; }

		public DateTime? BreakDue { get; private set; }

		public string LongStatusTimeToGoText
		{
			get { return _longStatusTimeToGoText; }
		}

		public string LongStatusMinimumLengthText
		{
			get { return _longStatusMinimumLengthText; }
		}

		public string HeaderText
		{
			get
			{
				return _header;
			}
		}

		public Dictionary<int, List<FatigueStationaryPeriod>> StationaryPeriods
		{
			get
			{
				return _stationaryPeriods;
			}
		}

		public int VehicleStationaryAlertTimeout { get; private set; }

		public bool DefaultStartBreakFromNow { get; private set; }

		/// <summary>
		/// The getter has a side effect: it inserts an empty list for the current _driver if there
		/// is none, including the NO_DRIVER key -1.
		/// </summary>
		public List<FatigueStationaryPeriod> CurrentStationaryPeriods
		{
			get
			{
				if (!_stationaryPeriods.ContainsKey(_driver))
				{
					_stationaryPeriods[_driver] = new List<FatigueStationaryPeriod>();
				}
				return _stationaryPeriods[_driver];
			}
		}

		public DateTime? DriverLoginTime { get; private set; }

		public bool FatigueEnabled { get; private set; }

		public event NextBreakStatusTextChangedDelegate OnNextBreakStatusTextChanged;

		public void SetOnBreak(bool onBreak, DateTime breakTime)
		{
			SetOnBreak(onBreak, breakTime, GenericProtocol.BreakType.Break);
		}

		public void SetOnNonDrivingWork(bool startWork, DateTime workTime)
		{
			SetOnBreak(startWork, workTime, GenericProtocol.BreakType.NonDrivingWork);
		}

		/// <summary>
		/// Ending a break or work period always clears Breaks and republishes them, even when the
		/// state is unchanged. Messages to MCC and M16 are sent only when the on-break flag or the
		/// break type actually changes.
		/// </summary>
		private void SetOnBreak(bool onBreak, DateTime breakTime, GenericProtocol.BreakType breakType)
		{
			if (!onBreak)
			{
				Breaks.Clear();
			}
			if (IsOnBreak != onBreak || FatigueBreakType != breakType)
			{
				IsOnBreak = onBreak;
				OnPropertyChanged("IsOnBreak");
				if (IsOnBreak)
				{
					if (OnStartBreak != null)
					{
						OnStartBreak.Invoke();
					}
				}
				else
				{
					if (OnStopBreak != null)
					{
						OnStopBreak.Invoke();
					}
				}

				// Assigned before UpdateFatigueOnInterface, which reads FatigueBreakType to decide
				// which data-handler and M16 messages to send.
				FatigueBreakType = breakType;
				_log.InfoFormat("Set OnBreak Start: {0}, Type {1}, Time {2}", IsOnBreak, _breakTypes, breakTime);
				UpdateFatigueOnInterface(breakTime);

				if (!IsOnBreak)
				{
					if (OnFatigueUpdateStarted != null)
					{
						OnFatigueUpdateStarted();
					}
					// Asks for fresh breaks, breaches, hours and summary 15 minutes (900000 ms)
					// after a break ends.
					Timer.SetTimer(UPDATE_FATIGUE_AFTER_LOGIN, null, 15*60*1000);
					if (Breaks.Count > 0)
					{
						SafeDriverBreaks();
					}

					UpdateNextBreakText();
				}

				if (OnNextBreakStatusTextChanged != null)
				{
					OnNextBreakStatusTextChanged(_statusText, _overDue, IsOutOfCoverage);
				}
			}
			if (!onBreak)
			{
				SafeDriverBreaks();
			}
		}

		/// <summary>
		/// Records when the vehicle became stationary for the current driver, and does nothing when
		/// nobody is logged in. An open period that started earlier than startTime blocks a new
		/// one. Example: open at 10:00 and new start 10:05, so nothing is added. Open at 10:10 and
		/// new start 10:05, so a second period is added and saved.
		/// </summary>
		public void SetStationaryPeriodStart(DateTime startTime)
		{
			if (_driver != NO_DRIVER)
			{
				var stationaryPeriods = CurrentStationaryPeriods;
				lock (_stationPeriodSyncLock)
				{
					bool currentExists = false;
					foreach (var stationary in stationaryPeriods)
					{
						if (!stationary.EndTime.HasValue)
						{
							if (stationary.StartTime < startTime)
							{
								currentExists = true;
								_log.DebugFormat("Existing = true. Open Station Period {0}.  New Start Time {1} is ignored", stationary.StartTime, startTime);
								break;
							}
							_log.DebugFormat("Found Open Station Period {0}.  New Start Time {1} is ignored", stationary.StartTime, startTime);
						}
					}
					if (!currentExists)
					{
						var stationaryPeriod = new FatigueStationaryPeriod() { DriverID = _driver, StartTime = startTime };
						stationaryPeriods.Add(stationaryPeriod);
						stationaryPeriod.Save();
					}
				}
				if (stationaryPeriods != null)
				{
					if (OnStationaryPeriodChanged != null)
					{
						SafeStationaryPeriodChanged(stationaryPeriods);
					}
				}
			}
		}

		/// <summary>
		/// Closes every open period with endTime. Periods no longer than _minimumStationaryTime are
		/// removed and deleted, and the rest are saved. Example with 600000: 10:00 to 10:08 is
		/// 480000 ms, so it is deleted; 10:00 to 10:15 is kept.
		/// </summary>
		public void SetStationaryPeriodEnd(DateTime endTime)
		{
			var stationaryPeriods = CurrentStationaryPeriods;
			if (stationaryPeriods != null && stationaryPeriods.Count > 0)
			{
				lock (_stationPeriodSyncLock)
				{
					// Iterates over a copy because short periods are removed from the same list
					// inside the loop.
					foreach (var stationary in stationaryPeriods.ToList())
					{
						if (!stationary.EndTime.HasValue)
						{
							stationary.EndTime = endTime;
							if ((stationary.EndTime.Value - stationary.StartTime).TotalMilliseconds <= _minimumStationaryTime)
							{
								CurrentStationaryPeriods.Remove(stationary);
								stationary.Delete();
							}
							else
							{
								stationary.Save();
							}
						}
					}
				}
				SafeStationaryPeriodChanged(stationaryPeriods);
			}
		}

		public bool IsOutOfCoverage
		{
			get
			{
				if (_coverageState == FatigueCoverageState.OutOfCoverage || _breaksUptoDate == false)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// okButtonOnly takes precedence over yesNo, and the default is Cancel plus Ok. Only
		/// BreakDue alerts also wake the device and come to the front.
		/// </summary>
		private void FireBreakAlert(string message, string speech, Alert.AlertTypes alertType, bool okButtonOnly = false, bool yesNo = false)
		{
			List<Alert.Button> buttons;
			if (okButtonOnly)
			{
				buttons = new List<Alert.Button> { new Alert.Button(Alert.ButtonTypes.Ok) };
			}
			else if (yesNo)
			{
				buttons = new List<Alert.Button> { new Alert.Button(Alert.ButtonTypes.No), new Alert.Button(Alert.ButtonTypes.Yes) };
			}
			else
			{
				buttons = new List<Alert.Button> { new Alert.Button(Alert.ButtonTypes.Cancel), new Alert.Button(Alert.ButtonTypes.Ok) };
			}

			var alert = new Alert
							{
								AlertType = alertType,
								MessageMain = message,
								Buttons = buttons,
								ActionFlags = Alert.AlertActionFlags.PlaySpeech
											  | Alert.AlertActionFlags.ShowMessage
											  | Alert.AlertActionFlags.LoginRequired,
								Speech = speech
							};
			if (alertType == Alert.AlertTypes.BreakDue)
			{
				alert.ActionFlags |= Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.BringToFront;
			}
			GetModel<AlertModel>("Alert").AddAlert(alert, true);
		}

		private void CancelBreakAlert(Alert.AlertTypes alertType)
		{
			// The matches are put into a list before any alert is cancelled.
			var alerts = GetModel<AlertModel>("Alert").FindAlerts(alertType).ToList();
			foreach (var alert in alerts)
			{
				alert.AlertCancelled(true);
			}
		}

		private void SafeStationaryPeriodChanged(params object[] obj)
		{
			if (OnStationaryPeriodChanged != null)
				OnStationaryPeriodChanged(obj != null && obj.Length > 0 ? obj[0] as List<FatigueStationaryPeriod> : null);
		}
		#endregion

		#region IRunnable Members

		/// <summary>
		/// Order matters. LoadFatigue runs before a driver is initialised so that saved break
		/// records can be restored. The ignition state is read before the speed check at the end.
		/// Per-driver setup is deferred when the MCC unit is not yet available.
		/// </summary>
		public void Run()
		{
			Timer.ResponseTimedOut += new ResponseTimer.ResponseTimerEvent(Timer_ResponseTimedOut);

			var mcc = ServicesList.Instance["Mcc"] as InterfaceCommsService;
			_mccInterface = mcc.GetInterface("Fatigue") as FatigueMcc;
			if (_mccInterface != null)
			{
				_mccInterface.OnDriverBreachesChanged += new FatigueMcc.DriverBreachesChanged(MccInterface_OnDriverBreachesChanged);
				_mccInterface.OnDriverBreaksChanged += new FatigueMcc.DriverBreaksChanged(MccInterface_OnDriverBreaksChanged);
				_mccInterface.OnDriverFatigueHourChanged += new FatigueMcc.DriverFatigueHourChanged(MccInterface_OnDriverFatigueHourChanged);
				_mccInterface.OnFatigueSummaryChanged += new FatigueMcc.FatigueSummaryChanged(MccInterface_OnFatigueSummaryChanged);
			}

			mcc.OnQueueSizeChanged += new InterfaceCommsService.MccQueueSizeDelegate(MccOnQueueSizeChanged);

			loginService = ServicesList.Instance["LoginService"] as LoginService;
			loginService.OnLoginStatusChanged += new LoginStatusChanged(LoginServiceLoginStatusChanged);
			_userLoggedIn = loginService.AnyUserLoggedIn("MccLoginProvider");

			_m16Service = ServicesList.Instance["M16"] as IM16Service;
			if (_m16Service != null)
			{
				// Tells M16 the driver is not fatigued, then subscribes to retro-break reports.
				_m16Service.SendFatigueCommand(FatigueSubCommnad.DriverNotFatigued);
				_m16Service.OnRetroBreaksChanged += new RetroBreaksChanged(M16_OnRetroBreaksChanged);
			}

			_coverageState = FatigueCoverageState.Live;

			LoadFatigue();

			profileService = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
			profileService.OnProfileConfigChanged += new CurrentProfileService.ProfileChangedDelegate(ProfileUpdated);
			ProfileUpdated();

			this.Gps = ServicesList.Instance["GPS"] as IGpsService;
			if (Gps != null)
			{
				Gps.LocationChanged += new LocationUpdated(Gps_LocationChanged);
			}

			IModelList models = ServicesList.Instance["Models"] as IModelList;
			if (models != null)
			{
				StatusModel = models.GetModel("Status") as IStatusModel;
				if (StatusModel != null)
				{ 
					StatusModel.OnIgnitionChanged += IgnitionChanged;
					IgnitionChanged(StatusModel.Ignition);
				}
			}

			var users = loginService.UsersLoggedIn("MccLoginProvider");
			_log.DebugFormat("Login User count {0}", users.Length);
			if (users.Length > 0)
			{
				var queueRequestsOnFatigueDataHandler = false;
				// With no MCC unit yet, the fatigue requests wait for the data handler's
				// initialised event, which starts the 6 second update timer.
				if (mcc.Unit == null)
				{
					queueRequestsOnFatigueDataHandler = true;
					_log.Debug("Add Event Handler to Mcc Data Handler");
					mcc.DataHandler.OnMccDataHandlerInitialised += new MccDataHandlerInitialised(DataHandler_OnMccDataHandlerInitialised);
				}
				InitialiseDriver(users[0].UserName, queueRequestsOnFatigueDataHandler);
			}

			// A one-off check, 30 seconds after start, on whether to offer a retrospective break.
			Timer.SetTimer(PROMPT_RETRO_BREAK_AFTER_STARTUP, null, 30 * 1000);
			if (_refreshFatigueSummaryInterval > 0)
			{
				Timer.SetTimer("FatigueSummaryRefresh", null, _refreshFatigueSummaryInterval);
			}
			// At start, a vehicle moving faster than the on-break limit closes any open stationary
			// periods. Otherwise the vehicle is treated as stopped from now, which arms the
			// stationary alert and opens a stationary period.
			if (IgnitionOn && Gps != null && Gps.LastLocation != null && Gps.LastLocation.SpeedAsKmh > _speedLimitWhenOnBreak)
			{
				VehicleStopTime = null;

				if (_userLoggedIn && FatigueEnabled)
				{
					_log.DebugFormat("Initialise.SetStationaryPeriodEnd {0}", DateTime.Now);
					SetStationaryPeriodEnd(DateTime.Now);
				}
			}
			else
			{
				VehicleStopTime = DateTime.Now;
				if (_userLoggedIn)
				{
					StartOnBreakAlert();
					SetStationaryPeriodStart(VehicleStopTime.Value);
				}
			}

			_vehicleUsageViewModel.PropertyChanged += VehicleUsageViewModel_PropertyChanged;
		}

		private void VehicleUsageViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				// When usage stops while still in a rest work type, timing restarts one second
				// ahead and the break list is dropped until MCC resends it.
				case "StoppingVehicleUsage":
					if (IsOnVehicleUsageRest)
					{
						VehicleStopTime = DateTime.Now.AddSeconds(1);
						StartTime = VehicleStopTime.Value;
						Breaks.Clear();
					}
					UpdateNextBreakText();
					break;
			}
		}

		public void RequiredBreakDurationComplete()
		{
			Breaks.Clear();
			SafeDriverBreaks();
		}
		#endregion

		/// <summary>
		/// Remembers the speeds so that M16_OnRetroBreaksChanged can repeat the request after a
		/// full batch.
		/// </summary>
		public void SendRetroBreakInfo(int speedOnBreak, int speedStartingBreak)
		{
			_speedOnBreak = speedOnBreak;
			_speedStartingBreak = speedStartingBreak;
			if (_m16Service != null)
			{
				_m16Service.SendRetroBreakInfo(speedOnBreak, speedStartingBreak, _minimumStationaryTime);
			}
		}

		/// <summary>
		/// Days of fatigue history to request. It is set in ProfileUpdated (default 14) and is 0
		/// before then.
		/// </summary>
		private byte _numOfDays;

		/// <summary>
		/// These requests are sent for whatever _driver currently holds. Replies come back through
		/// the MccInterface handlers below.
		/// </summary>
		public void RefreshFatigueSummary()
		{
			if (_mccInterface != null)
			{
				_mccInterface.RequestFatigueSummary(_driver);
			}
		}

		public void RefreshFatigueHour()
		{
			if (_mccInterface != null)
			{
				_mccInterface.RequestFatigueHours(_driver, _numOfDays);
			}
		}

		public void RefreshFatigueFutureBreaks()
		{
			if (_mccInterface != null)
			{
				_mccInterface.RequestBreaks(_driver);
			}
		}

		/// <summary>
		/// Accepts breaks only for the current driver. It resets every reminder's fired flag and
		/// the overdue sequence so that alerts start again for the new schedule. It then schedules
		/// a text refresh in 10 seconds and cancels the pending post-login request, since breaks
		/// have arrived.
		/// </summary>
		private void MccInterface_OnDriverBreaksChanged(int driver, List<MelbeMex.Transport.GenericProtocol.Fatigue.DriverBreak> breaks, int minimumBreakLength)
		{
			if (_ignoreMccPackets)
			{
				return;
			}
			if (_driver == driver)
			{
				_log.Info("Driver breaks updated");
				_breaksUptoDate = true;
				// Replaces the list reference with the one from the interface; no copy is made.
				this.Breaks = breaks;
				_minimumBreakLength = minimumBreakLength;

				foreach (BreakAlertReminder b in _breakDueAlerts)
				{
					b.BreakDueAlertFired = false;
				}
				this._nextOverDueAlert = new BreakAlertReminder(0, true);
				this._overDueAlertCount = 0;

				SafeDriverBreaks();

				if (!IsOnBreak)
				{
					Timer.SetTimer(UPDATE_NEXT_BREAK_TEXT, null, 10 * 1000);
				}
				Timer.ClearTimer(UPDATE_FATIGUE_AFTER_LOGIN);
			}
			else
			{
				_log.ErrorFormat("Received breaks for driver {0}, but current driver is {1}", driver, _driver);
			}
		}

		private void MccInterface_OnDriverBreachesChanged(int driver, List<MelbeMex.Transport.GenericProtocol.Fatigue.DriverBreach> breaches)
		{
			if (_ignoreMccPackets)
			{
				return;
			}

			if (_driver == driver)
			{
				_log.Info("Driver breaches updated");
				Breaches = breaches;
				if (OnDriverBreachesUpdated != null)
				{
					OnDriverBreachesUpdated(Breaches);
				}
			}
			else
			{
				_log.ErrorFormat("Received breeches for driver {0}, but current driver is {1}", driver, _driver);
			}
		}

		private void MccInterface_OnFatigueSummaryChanged(int driver, FatigueSummary fatigueSummary)
		{
			if (_ignoreMccPackets)
			{
				return;
			}

			if (_driver == driver)
			{
				_log.Info("Fatigue Summary updated");
				FatigueSummary = fatigueSummary;
				if (OnDriverFatigueSummaryUpdated != null)
				{
					OnDriverFatigueSummaryUpdated(fatigueSummary);
				}
				// Rearms the refresh so that the interval counts from the last summary received.
				if (_refreshFatigueSummaryInterval > 0)
				{
					Timer.SetTimer("FatigueSummaryRefresh", null, _refreshFatigueSummaryInterval);
				}
			}
			else
			{
				_log.ErrorFormat("Received Fatigue Summary for driver {0}, but current driver is {1}", driver, _driver);
			}

		}

		private void MccInterface_OnDriverFatigueHourChanged(int driver, List<FatigueHour> fatigueHour)
		{
			if (_ignoreMccPackets)
			{
				return;
			}

			if (_driver == driver)
			{
				_log.Info("Driver fatigue hour updated");
				FatigueHours = fatigueHour;
				if (OnDriverFatigueHourUpdated != null)
				{
					OnDriverFatigueHourUpdated(FatigueHours);
				}
			}
			else
			{
				_log.ErrorFormat("Received breeches for driver {0}, but current driver is {1}", driver, _driver);
			}
		}

		/// <summary>
		/// Reacts only to successful MCC provider changes. Login sets the stop time one second
		/// ahead and initialises the driver. It opens a stationary period when fatigue is enabled
		/// and the ignition is off or the speed is below the on-break limit. Logout ends any break,
		/// clears all per-driver state and deletes all stationary periods.
		/// </summary>
		private void LoginServiceLoginStatusChanged(string providerName, LoginResult result)
		{
			if (providerName.Equals("MccLoginProvider"))
			{
				if (result.IsStatusChangeSuccessful)
				{
					if (result.Status == LoginStatus.LoggedIn)
					{
						_userLoggedIn = true;
						VehicleStopTime = DateTime.Now.AddSeconds(1);
						StartTime = VehicleStopTime.Value;
						InitialiseDriver(result.User.UserName, false);
						DriverLoginTime = DateTime.Now;

						if (FatigueEnabled && (!IgnitionOn || (IgnitionOn && Gps != null && Gps.LastLocation != null && Gps.LastLocation.SpeedAsKmh < _speedLimitWhenOnBreak)))
						{
							StartOnBreakAlert();
							_log.DebugFormat("LoginServiceLoginStatusChanged.SetStationaryPeriodStart {0}", VehicleStopTime);
							SetStationaryPeriodStart(VehicleStopTime.Value);
						}
					}
					else
					{
						_userLoggedIn = false;
						CancelOnBreakAlert();
						if (IsOnBreak)
						{
							// ForceEndBreak runs while _driver still holds the logged-out driver,
							// because UpdateFatigueOnInterface indexes _previousBreaks by _driver.
							ForceEndBreak();
							SafeBreakStoppedDueToDriverLogout();

							if (OnStopBreak != null)
							{
								OnStopBreak();
							}
						}
						else
						{
							ResetFlags();
						}

						_driver = NO_DRIVER;
						Breaches.Clear();
						Breaks.Clear();
						
						lock (_stationPeriodSyncLock)
						{
							// Deletes stored periods for all drivers, not just the one logging
							// out.
							FatigueStationaryPeriod.DeleteAll();
							_stationaryPeriods.Clear();
						}

						DriverLoginTime = null;

						UpdateCoverageState();
						SafeDriverBreaks();
						SafeDriverBreaches();
						SafeStatusText();
						SafeStationaryPeriodChanged(null);

						CancelOnBreakAlert();
					}
				}
			}
		}

		/// <summary>
		/// Each override uses the current value as its fallback, except FatigueHistoryNumOfDays,
		/// which falls back to 14. The reminder list is replaced inside a task continuation, so the
		/// old list stays in use until the query completes, and the new objects start with no fired
		/// flags.
		/// </summary>
		private void ProfileUpdated()
		{
			var current = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
			var currentProfileId = current.CurrentProfileId;

			FatigueEnabled = current.GetOverrideBool("FatigueEnabled", FatigueEnabled);
			_speedLimitWhenStartingBreak = current.GetOverrideInt("SpeedLimitWhenStartingBreak", _speedLimitWhenStartingBreak);
			_speedLimitWhenOnBreak = current.GetOverrideInt("SpeedLimitWhenOnBreak", _speedLimitWhenOnBreak);
			if (ServiceContainer.Hardware == GenericProtocol.HardwareType.GT55)
			{
				VehicleStationaryAlertTimeout = current.GetOverrideInt("VehicleStationaryAlertTimeout", VehicleStationaryAlertTimeout);
			}
			_minimumStationaryTime = current.GetOverrideInt("MinimumStationaryTime", _minimumStationaryTime);
			_numOfDays = current.GetOverrideByte("FatigueHistoryNumOfDays", 14);

			DefaultStartBreakFromNow = current.GetOverrideBool("DefaultStartBreakFromNow", DefaultStartBreakFromNow);

			var dbConnection = Data.Database.GetConnection();
			var t = dbConnection.Table<Data.Fatigue.BreakAlertReminder>().Where(n => n.ProfileId == currentProfileId).OrderBy(n => n.TimeBefore).ToListAsync();
			t.ContinueWith((l) =>
			{
				var list = l.Result;
				_breakDueAlerts = list.Select(r => new BreakAlertReminder(r.TimeBefore, r.AudioAlert)).ToList();
			});
		}

		/// <summary>
		/// Unlike SetOnBreak, this has no change check and does not clear Breaks. It always sends
		/// the end of the break with the current time.
		/// </summary>
		public void ForceEndBreak()
		{
			IsOnBreak = false;
			OnPropertyChanged("IsOnBreak");
			if (OnStopBreak != null)
			{
				OnStopBreak();
			}
			UpdateFatigueOnInterface(DateTime.Now);
		}

		/// <summary>
		/// The user name must be a decimal integer, or int.Parse throws. A new driver gets a saved
		/// empty record. A known driver gets the saved on-break flag, type, start time and
		/// required-break fields restored. When requests are not queued, fresh data is requested
		/// after 6 seconds.
		/// </summary>
		private void InitialiseDriver(string userName, bool queueRequests)
		{
			_log.DebugFormat("Initialise Driver {0}, queue Reports {1}", userName, queueRequests);

			_driver = int.Parse(userName);
			if (!_previousBreaks.ContainsKey(_driver))
			{
				var breaks = new FatigueDriverOnBreak() { DriverID = _driver };

				breaks.Save();

				_previousBreaks.Add(_driver, breaks);
			}
			else
			{
				var driverOnBreak = _previousBreaks[_driver];

				IsOnBreak = driverOnBreak.OnBreak;
				OnPropertyChanged("IsOnBreak");

				if (OnNextBreakStatusTextChanged != null)
				{
					OnNextBreakStatusTextChanged(_statusText, _overDue, IsOutOfCoverage);
				}

				if (IsOnBreak)
				{
					this.StartTime = driverOnBreak.StartTime.Value;
					if (driverOnBreak.BreakType.HasValue)
					{
						FatigueBreakType = driverOnBreak.BreakType.Value;
					}
					if (OnStartBreak != null)
					{
						OnStartBreak();
					}
				}
				else
				{
					// When not on a break, timing resumes from the saved stationary time, or from
					// now if none was saved.
					this.StartTime = driverOnBreak.VehicleStationaryTime ?? DateTime.Now;
					if (OnStopBreak != null)
					{
						OnStopBreak();
					}
				}

				RequiredBreakContinuous = driverOnBreak.RequiredBreakContinuous;
				RequiredBreakDue = driverOnBreak.RequiredBreakDue;
				RequiredBreakLength = driverOnBreak.RequiredBreakLength;

				if (OnNewDriverStillOnBreak != null)
				{
					OnNewDriverStillOnBreak(_previousBreaks[_driver]);
				}
			}

			_header = "";
			UpdateNextBreakText();

			if (!queueRequests)
			{
				_log.Debug("Add timer to update fatigue queue requests false");
				SafeFatigueUpdate();
				Timer.SetTimer(UPDATE_FATIGUE_AFTER_LOGIN, null, 6 * 1000);
			}

			UpdateCoverageState();
		}

		/// <summary>
		/// Single handler for every timer this model arms. String cookies are matched with Equals,
		/// and the auto-break cookie is matched by reference.
		/// </summary>
		private void Timer_ResponseTimedOut(object cookie, object data)
		{
			if (cookie.Equals(UPDATE_FATIGUE_AFTER_LOGIN))
			{
				_ignoreMccPackets = false;
				_log.Debug("Send requests to update fatigue");
				if (_mccInterface != null)
				{
					_mccInterface.RequestBreaks(_driver);
					_mccInterface.RequestBreaches(_driver);
					RefreshFatigueHour();
					_mccInterface.RequestFatigueSummary(_driver);
				}
			}
			else if (cookie.Equals(UPDATE_NEXT_BREAK_TEXT))
			{
				UpdateNextBreakText();
			}
			else if (cookie.Equals(PROMPT_RETRO_BREAK_AFTER_STARTUP))
			{
				_log.DebugFormat("Timer_ResponseTimedOut:{0} OnBreak:{1} OverDue:{2} Driver:{3} StationPeriod:{4}", PROMPT_RETRO_BREAK_AFTER_STARTUP, IsOnBreak, _overDue, _driver, StationaryPeriods);
				// Example with the default 300 minutes: a period still open since 08:00 triggers
				// the prompt once the timer fires at or after 13:00. This timer is not rearmed, so
				// the check runs only once after start.
				if (!IsOnBreak && _driver != NO_DRIVER && CurrentStationaryPeriods != null)
				{
					var show = false;
					foreach (var stationaryPeriod in CurrentStationaryPeriods)
					{
						if (!stationaryPeriod.EndTime.HasValue)
						{
							if ((DateTime.Now - stationaryPeriod.StartTime).TotalMinutes >= _promptRetroBreakAfterMinutes)
							{
								show = true;
								break;
							}
						}
					}
					if (show)
					{
						SafePromptRetrospectiveBreak();
					}
				}
			}
			else if (cookie.Equals("FatigueSummaryRefresh"))
			{
				// Exceptions are swallowed, and the finally block always rearms the refresh while
				// the interval is positive.
				try
				{
					if (_driver > 0)
					{
						RefreshFatigueSummary();
					}
				}
				catch { }
				finally
				{
					if (_refreshFatigueSummaryInterval > 0)
					{
						Timer.SetTimer("FatigueSummaryRefresh", null, _refreshFatigueSummaryInterval);
					}
				}
			}
			else if (cookie.Equals(COVERAGE_LOST))
			{
			}
			else if (cookie.Equals(COVERAGE_REGAINED))
			{
				_coverageState = FatigueCoverageState.Live;
				_log.DebugFormat("coverage regained timer finshed {0}", _coverageState);
			}
			else if (cookie.Equals(COVERAGE_LOST_AGAIN))
			{
				_coverageState = FatigueCoverageState.OutOfCoverage;
				_log.DebugFormat("coverage lost again timer finshed {0}", _coverageState);
				if (OnNextBreakStatusTextChanged != null)
				{
					OnNextBreakStatusTextChanged(_statusText, _overDue, IsOutOfCoverage);
				}
			}
			else if (cookie == _autoBreakTimerObj)
			{
				if (FatigueEnabled && !IsOnVehicleUsageRest && !IsOnBreak)
				{
					// TimeSpan formatting shows hh:mm:ss, so 300000 ms appears as 00:05:00.
					var duration = TimeSpan.FromMilliseconds(VehicleStationaryAlertTimeout);
					FireBreakAlert(string.Format("You have stopped for {0}. Do you wish to start a break? ", duration),
					               "Do you wish to start a break", Alert.AlertTypes.StartBreak, false, true);
				}
			}
		}

		private void SafePromptRetrospectiveBreak()
		{
			try
			{
				if (_driver == NO_DRIVER)
					return;

				if (OnShowMessage != null)
					OnShowMessage("Do you wish to declare a retrospective break");

			}
			catch (Exception e)
			{
				_log.Error(e);
			}
		}

		/// <summary>
		/// Rebuilds the short and long status texts and the header from the first break. It raises
		/// reminder and overdue alerts and reschedules itself. Nothing is shown while on a break,
		/// on vehicle-usage rest, or when there are no breaks.
		/// </summary>
		private void UpdateNextBreakText()
		{
			bool postOverDueAlert = false;

			var locality =
				ServiceContainer.Resolve<StatusBarViewModel>().Locality;

			if (!IsOnVehicleUsageRest && !IsOnBreak && Breaks.Count > 0)
			{
				var nextBreak = Breaks.First().StartBreak;

				var diff = nextBreak - DateTime.Now;

				BreakFor = Breaks.First().BreakLength;
				BreakDue = Breaks.First().StartBreak;

				// Overdue path. Example: resend time 300000 and 2 resends. The first alert fires
				// at diff < 0 with threshold -300000. The next fires at 5 minutes late with
				// threshold -600000. The third fires at 10 minutes late, and the threshold then
				// becomes null. Each firing also sends a Missed break event to MCC.
				if (diff.TotalSeconds < 0)
				{
					postOverDueAlert = true;
					_statusText = "Break Over Due";
					_longStatusTimeToGoText = "Break Over Due";

					_longStatusMinimumLengthText =
						string.Format("Minimum break length {0}", GetBreakTextLong(Breaks.First().BreakLength));

					_header = HEADER_FATIGUE_BREACH;

					if (_nextOverDueAlert != null && diff.TotalMilliseconds < _nextOverDueAlert.TimeBeforeBreak)
					{
						// The first overdue alert always uses audio. Later ones follow
						// _overdueAudioAlert, and when that is off any showing BreakDue alert is
						// cancelled instead.
						if (_nextOverDueAlert.PlayAudio)
						{
							if (_lastBreakOverduePlayed < DateTime.Now.AddMinutes(-1))
							{
								FireBreakAlert("Break over due. Please stop when safe", "Break over due. Please stop when safe",
											   Alert.AlertTypes.BreakDue);

								_lastBreakOverduePlayed = DateTime.Now;
							}
						}
						else
						{
							CancelBreakAlert(Alert.AlertTypes.BreakDue);
						}

						_log.Info("Send Driver Missed Start Message to MCC");
						var svc = ServicesList.Instance["Mcc"] as InterfaceCommsService;

						svc.DataHandler.SendBreakEvent(GenericProtocol.BreakEventType.Missed);

						//set up for reminder the next overdue alert
						if (_overdueNumberOfResends == -1 || _overDueAlertCount < _overdueNumberOfResends)
						{
							_overDueAlertCount++;
							this._nextOverDueAlert = new BreakAlertReminder(_overDueAlertCount * _overdueResendTime * -1,
																			_overdueAudioAlert);
							Timer.SetTimer(UPDATE_NEXT_BREAK_TEXT, null, 30 * 1000);
						}
						else
						{
							this._nextOverDueAlert = null;
						}
					}
					else if (_nextOverDueAlert != null)
					{
						// Polls every 30 seconds until the next overdue threshold is crossed.
						Timer.SetTimer(UPDATE_NEXT_BREAK_TEXT, null, 30 * 1000);
					}
				}
				else
				{
					_header = "";
					// Example: 8 minutes left gives the warning header, 45 minutes gives the
					// notice header, and 2 hours gives the coverage header only when out of
					// coverage.
					if (diff.TotalSeconds < 10 * 60)
					{
						_header = HEADER_FATIGUE_WARNING;
					}
					else if (diff.TotalSeconds < 60 * 60)
					{
						_header = HEADER_FATIGUE_NOTICE;
					}
					else if (IsOutOfCoverage)
					{
						_header = HEADER_COVERAGE;
					}

					if (this.Breaks.First().IsContinuousBreak)
					{
						_longStatusMinimumLengthText = string.Format("Minimum continuous break {0}", GetBreakTextLong(Breaks.First().BreakLength));
					}
					else if (this.MinimumBreakLength > 0 && this.MinimumBreakLength != this.Breaks.First().BreakLength)
					{
						_longStatusMinimumLengthText =
							string.Format("Total {0} break required. Minimum break {1}",
										  GetBreakTextLong(this.Breaks.First().BreakLength), GetBreakTextLong(this.MinimumBreakLength));
					}
					else
					{
						_longStatusMinimumLengthText =
							string.Format("{0} break required.", GetBreakTextLong(this.Breaks.First().BreakLength));
					}
					if (diff.TotalSeconds < 60)
					{
						_statusText = "Break Now";
						_longStatusTimeToGoText = "You must have a break now";
					}
					else
					{
						// Shows the minimum in brackets only when it differs from the break
						// length. Example: break 45, minimum 15, 90.5 minutes left gives "Break
						// for 45 mins[15 mins] in 1 hr 31 mins".
						if (this.Breaks.First().IsContinuousBreak || MinimumBreakLength <= 0 || this.MinimumBreakLength == this.Breaks.First().BreakLength)
						{
							// More than seven days away, the local date and time is shown instead
							// of a countdown.
							if (diff.TotalDays > 7)
							{
								_statusText =
									String.Format("Break for {0} by {1}", GetBreakText(Breaks.First().BreakLength),
												  nextBreak.ToLocalString(locality, DateTimeFormatType.ShortDayMonthHourMinute));
							}
							else
							{
								_statusText =
									String.Format("Break for {0} in {1}", GetBreakText(Breaks.First().BreakLength),
												  GetBreakText((int)Math.Ceiling(diff.TotalMinutes)));
							}
						}
						else
						{
							if (diff.TotalDays > 7)
							{
								_statusText =
									String.Format("Break for {0}[{1}] by {2}", GetBreakText(Breaks.First().BreakLength),
												  GetBreakText(MinimumBreakLength),
												  nextBreak.ToLocalString(locality, DateTimeFormatType.ShortDayMonthHourMinute));
							}
							else
							{
								_statusText =
									String.Format("Break for {0}[{1}] in {2}", GetBreakText(Breaks.First().BreakLength),
												  GetBreakText(MinimumBreakLength),
												  GetBreakText((int)Math.Ceiling(diff.TotalMinutes)));
							}
						}
						if (diff.TotalDays > 7)
						{
							_longStatusTimeToGoText =
								String.Format("You must have a break by {0}",
											  nextBreak.ToLocalString(locality, DateTimeFormatType.ShortDayMonthHourMinute));
						}
						else
						{
							_longStatusTimeToGoText =
								string.Format("You must have a break within {0}", GetBreakTextLong((int)diff.TotalMinutes));
						}
					}

					//alerts
					var firedAlerts =
						(from n in _breakDueAlerts
						 where n.BreakDueAlertFired == false && diff.TotalMilliseconds < n.TimeBeforeBreak
						 orderby n.TimeBeforeBreak
						 select n).ToList();

					if (firedAlerts.Count > 0)
					{
						firedAlerts.ForEach(n =>
						{
							n.BreakDueAlertFired = true;
						});

						var firstAlert = firedAlerts.First();

						var alertMessage = string.Format("You must have a break within {0}",
							GetBreakTextLong((int)Math.Ceiling(diff.TotalMinutes)));

						if (firstAlert.PlayAudio)
						{
							FireBreakAlert(alertMessage, alertMessage,
										   Alert.AlertTypes.BreakDue);
						}
						else
						{
							FireBreakAlert(alertMessage, string.Empty,
										   Alert.AlertTypes.BreakDue);
						}
					}

					// Only the seconds component of the remaining time is used, so the next
					// refresh lands 1 to 60 seconds out, a zero seconds component waiting a full
					// minute; e.g. 14m 25s left gives 25 * 1000 = 25000
					// ms. When diff is negative this branch is not reached, so millis is never
					// negative here.
					var millis = (diff.Seconds % 60) * 1000;
					if (millis == 0)
					{
						millis = 60 * 1000;
					}

					Timer.SetTimer(UPDATE_NEXT_BREAK_TEXT, null, millis);
				}
			}
			else
			{
				BreakFor = null;
				BreakDue = null;

				_statusText = "";
				_longStatusTimeToGoText = "";
				_longStatusMinimumLengthText = "";
				_header = "";

				if (IsOutOfCoverage)
				{
					_header = HEADER_NO_COMMS;
				}
			}
			// Set after all branches so that SafeStatusText sees the new overdue flag.
			this.IsBreakOverDue = postOverDueAlert;

			SafeStatusText();
		}

		/// <summary>
		/// Reports a break or work change to the fatigue interface and the data handler. M16 is
		/// told only for ordinary breaks. The driver's record is then persisted and the alert state
		/// reset. Required-break fields are saved only while on a break with a known schedule, so
		/// InitialiseDriver can restore them.
		/// </summary>
		private void UpdateFatigueOnInterface(DateTime breakTime)
		{
			if (_mccInterface != null)
			{
				_mccInterface.SendOnBreak(_driver, IsOnBreak, breakTime, this.FatigueBreakType);
			}

			var svc = ServicesList.Instance["Mcc"] as InterfaceCommsService;

			if (FatigueBreakType == GenericProtocol.BreakType.Break)
			{
				svc.DataHandler.SendLunchBreak(IsOnBreak, breakTime, GenericProtocol.BreakType.Break);

				if (_m16Service != null)
				{
					if (IsOnBreak)
					{
						_log.Info("Send Driver Start Break Message to m16");
						_m16Service.SendFatigueStartBreak(breakTime.ToUniversalTime());
					}
					else
					{
						_log.Info("Send Driver End Break Message to m16");
						_m16Service.SendFatigueCommand(FatigueSubCommnad.DriverEndsBreak);
					}
				}
			}
			else if (FatigueBreakType == GenericProtocol.BreakType.NonDrivingWork)
			{
				svc.DataHandler.SendNonDrivingWork(IsOnBreak, breakTime);
			}

			_previousBreaks[_driver].OnBreak = IsOnBreak;
			_previousBreaks[_driver].BreakType = IsOnBreak ? FatigueBreakType : new GenericProtocol.BreakType?();
			_previousBreaks[_driver].StartTime = IsOnBreak ? breakTime : new DateTime?();

			_previousBreaks[_driver].VehicleStationaryTime = VehicleStopTime;

			if (IsOnBreak && Breaks.Count > 0)
			{
				DriverBreak firstBreak = Breaks.First();
				_previousBreaks[_driver].RequiredBreakLength = firstBreak.BreakLength;
				_previousBreaks[_driver].RequiredBreakDue = firstBreak.StartBreak;
				_previousBreaks[_driver].RequiredBreakContinuous = firstBreak.IsContinuousBreak;
			}
			else
			{
				_previousBreaks[_driver].RequiredBreakLength = null;
				_previousBreaks[_driver].RequiredBreakDue = null;
				_previousBreaks[_driver].RequiredBreakContinuous = null;
			}
			_previousBreaks[_driver].Save();

			ResetFlags();
		}

		/// <summary>
		/// Cancels the pending text refresh and clears the texts. It restarts the overdue sequence
		/// and marks every reminder unfired.
		/// </summary>
		private void ResetFlags()
		{
			Timer.ClearTimer(UPDATE_NEXT_BREAK_TEXT);
			IsBreakOverDue = false;
			_statusText = "";
			_longStatusMinimumLengthText = "";
			_longStatusTimeToGoText = "";

			this._nextOverDueAlert = new BreakAlertReminder(0, true);
			this._overDueAlertCount = 0;

			foreach (BreakAlertReminder b in _breakDueAlerts)
			{
				b.BreakDueAlertFired = false;
			}
		}

		/// <summary>
		/// Runs the deferred fatigue update once the MCC data handler is ready.
		/// </summary>
		private void DataHandler_OnMccDataHandlerInitialised()
		{
			SafeFatigueUpdate();
			_log.Debug("Add timer to update fatigue queue mcc initialised");
			Timer.SetTimer(UPDATE_FATIGUE_AFTER_LOGIN, null, 6 * 1000);
		}

		/// <summary>
		/// Merges stationary periods reported by M16 into the current driver's list. Closed periods
		/// no longer than _minimumStationaryTime are dropped, open ones skip that check, and any
		/// overlap with an existing period drops the new one. Added periods are kept in memory
		/// only; no Save is called here.
		/// </summary>
		private void M16_OnRetroBreaksChanged(List<RetroBreak> breaks)
		{
			if (_driver != NO_DRIVER)
			{
				List<FatigueStationaryPeriod> stationaryPeriods;
				if (_stationaryPeriods.ContainsKey(_driver))
				{
					stationaryPeriods = _stationaryPeriods[_driver];
				}
				else
				{
					stationaryPeriods = new List<FatigueStationaryPeriod>();
					_stationaryPeriods.Add(_driver, stationaryPeriods);
				}

				foreach (var stationary in breaks)
				{
					var add = true;

					var newPeriod = new FatigueStationaryPeriod() { DriverID = this._driver, StartTime = stationary.StartTime, EndTime = stationary.EndTime };
					if (newPeriod.EndTime.HasValue)
					{
						if ((newPeriod.EndTime.Value - newPeriod.StartTime).TotalMilliseconds <= _minimumStationaryTime)
						{
							_log.Info("throw away break from m16 as break to short");
							add = false;
						}
					}

					if (add)
					{
						foreach (var existPeriod in stationaryPeriods)
						{
							if (existPeriod.Overlaps(newPeriod))
							{
								_log.Info("break overlaps an existing one");
								add = false;
								break;
							}
						}

						if (add)
						{
							_log.Info("add new break");
							stationaryPeriods.Add(newPeriod);
						}
					}
				}
				if (_m16Service != null)
				{
					// Acknowledges the full batch count, including dropped entries. A batch of
					// exactly MAX_NO_STATIONARY_PERIODS triggers another retro-break request with
					// the stored speeds.
					_m16Service.SendRetorBreakAck(breaks.Count);
					if (breaks.Count == MAX_NO_STATIONARY_PERIODS)
					{
						_m16Service.SendRetroBreakInfo(_speedOnBreak, _speedStartingBreak, _minimumStationaryTime);
					}
				}
				if (stationaryPeriods != null)
				{
					if (OnStationaryPeriodChanged != null)
					{
						SafeStationaryPeriodChanged(stationaryPeriods);
					}
				}
			}
		}

		private int _currentMccQueueSize;
		private bool _awaitingMccQueueToFinish;

		/// <summary>
		/// When waiting for the queue and the queue drains, requests fresh fatigue data 30 seconds
		/// later and stops waiting.
		/// </summary>
		private void MccOnQueueSizeChanged(int size)
		{
			_currentMccQueueSize = size;
			if (_awaitingMccQueueToFinish && size == 0)
			{
				Timer.SetTimer(UPDATE_FATIGUE_AFTER_LOGIN, null, 30000);
				_awaitingMccQueueToFinish = false;
			}
		}

		private void UpdateCoverageState()
		{
		}

		/// <summary>
		/// Formats a signed number of minutes. 0 gives "0m", and negatives are formatted from their
		/// magnitude with a leading minus, so -90 gives "-1 hr 30 mins".
		/// </summary>
		public static string GetDurationText(int time)
		{
			if (time == 0)
			{
				return "0m";
			}
			else if (time < 0)
			{
				return "-" + GetBreakText(Math.Abs(time));
			}
			else
			{
				return GetBreakText(Math.Abs(time));
			}
		}

		/// <summary>
		/// Compact minutes format using magnitudes. 125 gives "2h 5m", 120 gives "2h", and -90
		/// gives "-1h 30m".
		/// </summary>
		public static string GetBreakTextShort(int time)
		{
			int hours = Math.Abs(time / 60);
			int minutes = Math.Abs(time % 60);

			string text = string.Empty;

			if (hours > 0 && minutes == 0)
			{
				text = string.Format("{0}h", hours);
			}
			else if (minutes > 0 && hours > 0)
			{
				text = string.Format("{0}h {1}m", hours, minutes);
			}
			else if (hours == 0 && minutes > 0)
			{
				text = string.Format("{0}m", minutes);
			}
			else if (hours == 0 && minutes == 0)
			{
				text = "0m";
			}

			if (time < 0)
			{
				text = "-" + text;
			}

			return text;
		}

		/// <summary>
		/// 60 gives "1 hr" and 150 gives "2 hrs 30 mins". Zero or negative input yields an empty
		/// string, because both parts are then 0 or below.
		/// </summary>
		public static string GetBreakText(int time)
		{
			int hours = time / 60;
			int minutes = time % 60;

			string text = string.Empty;

			if (hours > 1)
			{
				text = string.Format("{0} hrs", hours);
			}
			else if (hours == 1)
			{
				text = "1 hr";
			}

			if (minutes > 0 && text.Length > 0)
			{
				text = string.Format("{0} {1} mins", text, minutes);
			}
			else if (minutes > 0)
			{
				text = string.Format("{0} mins", minutes);
			}

			return text;
		}

		/// <summary>
		/// Long form of GetBreakText: 75 gives "1 hour 15 minutes" and 120 gives "2 hours". Zero or
		/// negative input yields an empty string.
		/// </summary>
		public static string GetBreakTextLong(int time)
		{
			int hours = time / 60;
			int minutes = time % 60;

			string text = string.Empty;

			if (hours > 1)
			{
				text = string.Format("{0} hours", hours);
			}
			else if (hours == 1)
			{
				text = "1 hour";
			}

			if (minutes > 0 && text.Length > 0)
			{
				text = string.Format("{0} {1} minutes", text, minutes);
			}
			else if (minutes > 0)
			{
				text = string.Format("{0} minutes", minutes);
			}

			return text;
		}

		/// <summary>
		/// Looks up the id in the static map from the last Initialise. Unknown ids, or no map yet,
		/// give an empty string.
		/// </summary>
		public static string GetBreakTypeText(int breakType)
		{
			if (_breakTypes != null && _breakTypes.ContainsKey(breakType))
			{
				return _breakTypes[breakType];
			}
			else
			{
				return string.Empty;
			}
		}

		public delegate void BreakStoppedDueToLogout();

		public delegate void DriverBreaksUpdated(List<MelbeMex.Transport.GenericProtocol.Fatigue.DriverBreak> breaks);

		public delegate void DriverBreachesUpdated(List<MelbeMex.Transport.GenericProtocol.Fatigue.DriverBreach> breaches);

		public delegate void DriverFatigueHourUpdated(List<MelbeMex.Transport.GenericProtocol.Fatigue.FatigueHour> fatigueHours);

		public delegate void DriverFatigueSummaryUpdated(MelbeMex.Transport.GenericProtocol.Fatigue.FatigueSummary fatigueSummary);

		public delegate void FatigueUpdateStarted();

		public delegate void NewDriverStillOnBreak(FatigueDriverOnBreak driverOnBreak);
		
		public delegate void StationaryPeriodChanged(List<FatigueStationaryPeriod> stationaryPeriods);

		public delegate void ShowMessageDelegate(string message);

		protected void SafeDriverBreaches(params object[] obj)
		{
			if (OnDriverBreachesUpdated != null)
			{
				OnDriverBreachesUpdated(this.Breaches);
			}
		}

		/// <summary>
		/// Required-break fields come from the break with the earliest StartBreak. A null or empty
		/// list clears them. Listeners always receive the current list, which may be null.
		/// </summary>
		protected void SafeDriverBreaks()
		{
			if (this.Breaks == null || this.Breaks.Count == 0)
			{
				RequiredBreakDue = null;
				RequiredBreakLength = null;
				RequiredBreakContinuous = null;
			}
			else
			{
				var brk = this.Breaks.OrderBy(n => n.StartBreak).First();
				RequiredBreakDue = brk.StartBreak;
				RequiredBreakLength = brk.BreakLength;
				RequiredBreakContinuous = brk.IsContinuousBreak;
			}

			if (OnDriverBreaksUpdated != null)
			{
				OnDriverBreaksUpdated(this.Breaks);
			}
		}

		protected void SafeFatigueUpdate(params object[] obj)
		{
			if (OnFatigueUpdateStarted != null)
			{
				OnFatigueUpdateStarted();
			}
		}

		/// <summary>
		/// Listeners of the status-text event are skipped while on a break. The message text is
		/// still sent either way, using a fixed wording when the break is overdue.
		/// </summary>
		protected void SafeStatusText(params object[] obj)
		{
			if (!IsOnBreak)
			{
				if (OnNextBreakStatusTextChanged != null)
				{
					OnNextBreakStatusTextChanged(_statusText, _overDue, IsOutOfCoverage);
				}
			}
			if (OnShowMessage != null)
			{
				if (!_overDue)
				{
					OnShowMessage(string.Format("{0}\n\n{1}", _longStatusTimeToGoText, _longStatusMinimumLengthText));
				}
				else
				{
					OnShowMessage("Your break is over due, Please have a break");
				}
			}
		}

		protected void SafeBreakStoppedDueToDriverLogout(params object[] obj)
		{
			StopBreak(false);
		}

		#region Load And Save

		/// <summary>
		/// Blocks on both async queries. It loads only records for the current profile, replaces
		/// _previousBreaks, and regroups stationary periods by driver id under the lock.
		/// </summary>
		private void LoadFatigue()
		{
			var currentProfileId = (ServicesList.Instance["CurrentProfile"] as CurrentProfileService).CurrentProfileId;

			var previousBreaks =
				Database.GetConnection()
				.Table<FatigueDriverOnBreak>()
				.Where(c => c.ProfileId == currentProfileId)
				.ToListAsync();
			previousBreaks.Wait();

			_previousBreaks.Clear();
			previousBreaks.Result.ToList().ForEach(n => _previousBreaks[n.DriverID] = n);

			var stationaryPeriodsQueryTask =
				Database.GetConnection()
				.Table<FatigueStationaryPeriod>()
				.Where(c => c.ProfileId == currentProfileId)
				.ToListAsync();
			stationaryPeriodsQueryTask.Wait();

			var stationaryPeriods = from n in stationaryPeriodsQueryTask.Result
									group n by n.DriverID into gn
									select gn;
			lock (_stationPeriodSyncLock)
			{
				_stationaryPeriods.Clear();
				foreach (var driverStationaryPeriod in stationaryPeriods)
				{
					var driverID = driverStationaryPeriod.Key;
					_stationaryPeriods[driverID] = driverStationaryPeriod.ToList();
				}
			}
		}

		#endregion

		#region Retro Break

		/// <summary>
		/// Sends a retrospective break to the fatigue interface, including location when GPS has a
		/// fix. Odometer and fuel are 0 without a status model. The break list is then cleared
		/// until MCC sends a new schedule.
		/// </summary>
		internal void UpdateRetroBreakTimeOnInterface(DateTime startBreak, DateTime endBreak, GenericProtocol.BreakType breakType)
		{
			int odometer = 0, totalFuel = 0;
			var model = ServicesList.Instance["Models"] as IModelList;
			if (this.StatusModel != null)
			{
				odometer = this.StatusModel.Odometer;
				totalFuel = this.StatusModel.TotalFuel;
			}
			if (_mccInterface != null)
			{
				var gps = ServicesList.Instance["GPS"] as IGpsService;
				if (gps != null && gps.LastLocation != null)
				{
					var lastLocation = gps.LastLocation;

					_mccInterface.SendRetrospectiveBreak(_driver, startBreak, endBreak, odometer, totalFuel,
														 lastLocation.Time, DateTime.UtcNow, lastLocation.Latitude,
														 lastLocation.Longitude, (int)lastLocation.SpeedAsKnots,
														 (int)lastLocation.Heading, breakType);
				}
				else
				{
					_mccInterface.SendRetrospectiveBreak(_driver, startBreak, endBreak, odometer, totalFuel, breakType);
				}
			}
			Breaks.Clear();
			SafeDriverBreaks();
			UpdateNextBreakText();
		}

		#endregion

		#region Vehicle no Longer Moving

		/// <summary>
		/// Identity cookie for the stationary-alert timer; Timer_ResponseTimedOut matches it by
		/// reference.
		/// </summary>
		private readonly object _autoBreakTimerObj = new object();

		public DateTime StartTime { get; set; }
		/// <summary>
		/// Null while the vehicle is moving at or above the on-break limit, and set when it is
		/// judged to have stopped.
		/// </summary>
		public DateTime? VehicleStopTime { get; set; }

		public bool IgnitionOn { get; private set; }

		public IGpsService Gps { get; private set; }

		public IStatusModel StatusModel { get; private set; }

		public bool IsVehicleAboveStartBreakSpeedLimit { get; private set; }

		public bool IsVehicleAboveStopBreakSpeedLimit { get; private set; }

		public int? RequiredBreakLength { get; private set; }

		public bool? RequiredBreakContinuous { get; private set; }

		public DateTime? RequiredBreakDue{ get; private set; }

		private int _speedLimitWhenOnBreak;

		private int _speedLimitWhenStartingBreak;

		private DateTime? _lastNonDrivingWorkDeclared;
		private DateTime? _lastOrdinaryBreakDeclared;
		
		public event Action OnStopBreak;
		public event Action OnStartBreak;

		private int _currentSpeed;
		private bool _onStationary;

		private bool _userLoggedIn;

		private bool _gpsTimeValid;

		private LoginService loginService;
		private MccLoginProvider loginProvider;
		private CurrentProfileService profileService;

		/// <summary>
		/// Uses two speed thresholds, starting a break (default 15 km/h) and ending one (default 40
		/// km/h); with the ignition off the vehicle counts as below both. Dropping below the start
		/// limit after being above it records the stop. Reaching the on-break limit ends a break or
		/// vehicle-usage rest, or closes stationary periods. At 20 km/h with the defaults, nothing
		/// is ended.
		/// </summary>
		void Gps_LocationChanged(Data.GpsLocation location)
		{
			if (!_userLoggedIn)
				return;

			var thresholdChanged = false;
			if (IgnitionOn && location.SpeedAsKmh >= _speedLimitWhenStartingBreak)
			{
				if (!IsVehicleAboveStartBreakSpeedLimit)
				{
					IsVehicleAboveStartBreakSpeedLimit = true;
					thresholdChanged = true;
				}
			}
			else if (IsVehicleAboveStartBreakSpeedLimit)
			{
				IsVehicleAboveStartBreakSpeedLimit = false;
				thresholdChanged = true;

				if (!IsOnBreak)
				{
					if (VehicleStopTime == null)
					{
						VehicleStopTime = DateTime.Now;
						StartTime = VehicleStopTime.Value;
						_log.DebugFormat("SetStationaryPeriodStart {0}", VehicleStopTime);
						SetStationaryPeriodStart(VehicleStopTime.Value);
					}

					// Persists the stop so that a later InitialiseDriver for this driver resumes
					// timing from it.
					if (_driver > 0 && _previousBreaks.ContainsKey(_driver))
					{
						var previousBreak = _previousBreaks[_driver];

						previousBreak.StartTime = StartTime;
						previousBreak.VehicleStationaryTime = VehicleStopTime;
						previousBreak.Save();
					}
				}

				StartOnBreakAlert();
			}

			if (IgnitionOn && location.SpeedAsKmh >= _speedLimitWhenOnBreak)
			{
				// _onStationary is true only after StartOnBreakAlert armed the stationary alert,
				// so the cancel runs once per stop.
				if (_onStationary)
				{
					CancelOnBreakAlert();
				}

				if (!IsVehicleAboveStopBreakSpeedLimit)
				{
					IsVehicleAboveStopBreakSpeedLimit = true;
					thresholdChanged = true;
				}

				var currentWork = _vehicleUsageViewModel.FatigueWorkType;

				if (IsOnBreak)
				{
					StopBreak(true);
					FireBreakAlert("Break stopped due to vehicle moving", "Break Stopped", Alert.AlertTypes.BreakStopped,
								   true);
				}
				else if (IsOnVehicleUsageRest)
				{
					_vehicleUsageViewModel.EndUsage(true);
				}
				else
				{
					if (VehicleStopTime != null && FatigueEnabled)
					{
						_log.DebugFormat("SetStationaryPeriodEnd {0}", DateTime.Now);
						SetStationaryPeriodEnd(DateTime.Now);
					}
				}
				VehicleStopTime = null;
			}
			else
			{
				if (IsVehicleAboveStopBreakSpeedLimit)
				{
					IsVehicleAboveStopBreakSpeedLimit = false;
					thresholdChanged = true;
				}
			}

			// Listeners hear only when one of the two threshold flags flips, not on every GPS fix.
			if (thresholdChanged)
			{
				if (OnVehicleStationaryChanged != null)
					OnVehicleStationaryChanged();
			}
		}

		public event Action OnVehicleStationaryChanged;

		/// <summary>
		/// Needs fatigue enabled. The prompt timer is armed only when a positive timeout is
		/// configured, which happens only on GT55 hardware.
		/// </summary>
		private void StartOnBreakAlert()
		{
			if (FatigueEnabled)
			{
				_onStationary = true;
				if (VehicleStationaryAlertTimeout > 0)
				{
					Timer.SetTimer(_autoBreakTimerObj, null, VehicleStationaryAlertTimeout);
				}
			}
		}

		/// <summary>
		/// Errors while cancelling are logged and not rethrown. _onStationary is then left
		/// unchanged.
		/// </summary>
		private void CancelOnBreakAlert()
		{
			try
			{
				if (FatigueEnabled && VehicleStationaryAlertTimeout > 0)
				{
					Timer.ClearTimer(_autoBreakTimerObj);
				}
				CancelBreakAlert(Alert.AlertTypes.StartBreak);
				RevealPreviousScreen();

				_onStationary = false;
			}
			catch (Exception ex)
			{
				_log.Error("Error cancel go on break alert", ex);
			}
		}

		private void RevealPreviousScreen()
		{

		}

		/// <summary>
		/// Ends whichever kind of period is active with the current time. Other break types only
		/// notify OnStopBreak listeners.
		/// </summary>
		private void StopBreak(bool showMainScreen)
		{
			switch (FatigueBreakType)
			{
				case GenericProtocol.BreakType.Break:
					SetOnBreak(false, DateTime.Now);
					break;
				case GenericProtocol.BreakType.NonDrivingWork:
					SetOnNonDrivingWork(false, DateTime.Now);
					break;
				default:
					break;
			}

			if (OnStopBreak != null)
			{
				OnStopBreak();
			}
		}

		private readonly object _syncLock = new object();

		private void FatigueOnNewDriverStillOnBreak(DateTime startTime, int requiredBreakLength, DateTime requiredBreakDue, bool continuousBreak)
		{
		}

		private void FatigueOnNextBreakStatusTextChanged(string text, bool overDue, bool outOfCoverage)
		{
		}

		private void IgnitionChanged(TriStateStatus ignition)
		{
            // Only Connected_On counts as on; every other tri-state value counts as off.
            if (ignition == TriStateStatus.Connected_On)
            {
                IgnitionOn = true;
            }
            else
            {
                IgnitionOn = false;
            }
		}

		#endregion
	}
}
