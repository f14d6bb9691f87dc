/*
 * Tracks driver points for whoever is logged in: the rule set, the MDT rules, the graph
 * configuration and a deduction history per driver, all stored per profile in the local database.
 * Run subscribes to the MCC driver points interface, the M16 service, the shared timer and the
 * login service. It then requests rules, loads saved state and starts the current driver if one is
 * already logged in. Rule breaks from the M16 or the server become RuleBreakData deductions on the
 * current driver, raise an alert and fire view events. Two timer cookies drive rule-request
 * retries and the requests sent after login.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.GenericProtocol.DriverPoints;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using LoginService = MelbeMex.Transport.Mobile.Logistics.Services.Comms.LoginService;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    /// <summary>
    /// Driver Points Model that wraps up all driver points interface comms for the driver points views.
    /// The views should connect to this model for all driver points comms required
    /// </summary>
    public class DriverPointsModel : BaseModel, ISummary, IDriverPoints, IRunnable
    {
        private readonly object _syncLockSaveDriverPoint = new object();
        private readonly object _syncLockSaveDriverPointThread = new object();
        private static ILog _log = LogManager.GetLogger(typeof(DriverPointsModel));
        /// <summary>
        /// Value of _driver while nobody is logged in. The constructor and LoadFromDatabase both
        /// add a history under this key, so CurrentDriver still resolves when logged out.
        /// </summary>
        private static readonly int NO_DRIVER = -1;
        /// <summary>
        /// Timer cookie for sending score, rule group and graph config requests 5 seconds after a
        /// driver starts. Timer_ResponseTimedOut matches cookies with Equals.
        /// </summary>
        private static readonly string UPDATE_DRIVER_POINTS_AFTER_LOGIN = "UPDATE_DRIVER_POINTS_AFTER_LOGIN";
        /// <summary>
        /// Timer cookie for the M16 rule retry and poll cycle handled in Timer_ResponseTimedOut.
        /// </summary>
        private static readonly string CHECK_RULE_GROUPS = "CHECK_RULE_GROUPS";

        private IM16Service _m16;
        private Rules _rules;
        /// <summary>
        /// Rules supplied by the M16. Each one gets AddModels(this) when loaded or replaced, which
        /// lets it report back through MdtRuleBroken.
        /// </summary>
        private List<MDTRule> _mdtRules;
        private DriverPointsData _driverPointsData;
        /// <summary>
        /// Histories keyed by driver id, where the id is the login user name parsed as an int.
        /// </summary>
        private Dictionary<int, DriverPointsHistory> _driverPoints;
        private int _driver;
        private Graphs _graphs;
        private DriverPointsMcc _mccInterface;
        /// <summary>
        /// The break FireAlert builds its message from. It is set by local rule breaks and by
        /// server breaks recent enough to alert.
        /// </summary>
        private RuleBreakData _lastRuleBroken;
        /// <summary>
        /// Default alert auto-dismiss time. Values of zero or less end up as -1, which FireAlert
        /// treats as no timeout.
        /// </summary>
        private int _messageTimeout = -1;
        /// <summary>
        /// Sent with each MDT or server rule break output to the M16, then incremented. Both paths
        /// share one counter.
        /// </summary>
        private int _mdtRuleBreakSequenceNumber;
        /// <summary>
        /// These two flags record whether the M16 answered the group id and MDT rule requests. The
        /// m16 handlers set them, and RequestRules and the poll branch of Timer_ResponseTimedOut
        /// clear them.
        /// </summary>
        private bool _m16RuleGroupResponse;
        private bool _m16MdtRuleResponse;
        /// <summary>
        /// Next midnight. Once DateTime.Now passes it, the poll timer checks for expired deductions
        /// and moves it on a day.
        /// </summary>
        private DateTime _checkForExpiredDeductions;
        /// <summary>
        /// Seconds a server rule break's GPS time may lag behind now and still raise an alert and
        /// an M16 output.
        /// </summary>
        private int _serverTimeTolerance;
        private bool _loginUpdateInProgress;
        /// <summary>
        /// Maps a speed zone number (1 to 4) to the reason codes counted for that zone by
        /// SpeedZoneRuleBroken.
        /// </summary>
        private readonly Dictionary<int, List<int>> _speedzoneReasonLookup = new Dictionary<int, List<int>>();

        public delegate void DriverHistoryChangedUpdated(DriverPointsHistory driver);

        public delegate void DriverRulesChanged(Rules rules);

        public delegate void GraphsChanged(Graphs graphs);

        public delegate void GraphDataChanged(int labelId, LabelDataForWeek data);

        public event DriverHistoryChangedUpdated OnDriverChanged;
        public event DriverHistoryChangedUpdated OnRuleBroken;
        public event DriverHistoryChangedUpdated OnHistoryUpdated;
        public event DriverHistoryChangedUpdated OnLoginFinishedChanged;
        public event DriverRulesChanged OnRulesChanged;
        public event GraphsChanged OnGraphsChanged;
        public event GraphDataChanged OnGraphDataChanged;

        public DriverPointsHistory CurrentDriver
        {
            // Indexes the dictionary directly. InitialiseNewDriver adds an entry before setting a
            // new driver id, and the NO_DRIVER entry covers the logged-out case.
            get { return _driverPoints[_driver]; }
        }

        public Rules CurrentRules
        {
            get { return _rules; }
        }

        public Graphs CurrentGraphs
        {
            get { return _graphs; }
        }

        public bool LoginUpdateInProgress
        {
            get { return _loginUpdateInProgress; }
        }

        /// <summary>
        /// Work out the over speed counts for each level of speeding over the speed limit
        /// </summary>
        public int[] OverSpeedCounts
        {
            get
            {
                // Index 0 holds zone 1 and index 3 holds zone 4. The counts are recalculated on
                // every read. For example, current deductions with reason codes 5101, 5101 and
                // 8941 give {2, 1, 0, 0}.
                return new int[]
                {
                    SpeedZoneRuleBroken(1),
                    SpeedZoneRuleBroken(2),
                    SpeedZoneRuleBroken(3),
                    SpeedZoneRuleBroken(4)
                };
            }
        }

        public DriverPointsModel()
        {
            // Empty defaults let properties and events work before Run has loaded anything from
            // the database.
            _rules = new Rules();
            _rules.DriverRules = new List<RuleData>();

            _mdtRules = new List<MDTRule>();

            _driverPoints = new Dictionary<int, DriverPointsHistory>();
            // The placeholder history for the logged-out state.
            _driverPoints.Add(NO_DRIVER, new DriverPointsHistory(NO_DRIVER));
            _driver = NO_DRIVER;

            _graphs = new Graphs();
            _graphs.GraphDescriptions = new List<GraphDescription>();

            // The lookup below gives four reason codes per zone. A deduction counts for a zone
            // when its ReasonCode is one of them.
            _driverPointsData = new DriverPointsData();
            //1Km/h, 2Km/h, 3-9 Km/h and 10-15 Km/h
            _speedzoneReasonLookup.Add(1, new List<int>() {4845, 5101, 6381, 6637});
            _speedzoneReasonLookup.Add(2, new List<int>() {8941, 9197, 10477, 10733});
            _speedzoneReasonLookup.Add(3, new List<int>() {13037, 13293, 14573, 14829});
            _speedzoneReasonLookup.Add(4, new List<int>() {17133, 17389, 18669, 18925});
        }

        public override void Initialise(string name, IConfigSection configSection)
        {
            base.Initialise(name, configSection);
            // Reads the setting once to test it and again to use it. For example, 0 or -5 becomes
            // -1, and 20 stays 20.
            _messageTimeout = configSection["MessageTimeout", -1] > 0
                ? configSection["MessageTimeout", -1]
                : -1;
            // Defaults to 30 seconds when the setting is absent.
            _serverTimeTolerance = configSection["ServerTrackingTimeTolerance", 30];

            // Set to the start of tomorrow, so the first day-change check runs on the first
            // successful poll after midnight.
            _checkForExpiredDeductions = DateTime.Today.AddDays(1);
        }

        /// <summary>
        /// Loads everything for the current profile, using the first row of each parent table and
        /// then its child rows by foreign key. Any exception is logged and swallowed, so state
        /// loaded before the failure stays and the rest keeps its defaults.
        /// </summary>
        private async Task LoadFromDatabase()
        {
            try
            {
                var profileId = ((CurrentProfileService) ServicesList.Instance["CurrentProfile"])
                    .CurrentProfileId;
                var conn = Data.Database.GetConnection();

                var dataList =
                    await conn.Table<DriverPointsData>().Where(c => c.ProfileId == profileId)
                        .ToListAsync();
                // A new, unsaved row is used when the profile has no row yet, so it is inserted on
                // the first save.
                _driverPointsData = dataList.FirstOrDefault() ?? new DriverPointsData();

                var rulesList = await conn.Table<Rules>().Where(c => c.ProfileId == profileId).ToListAsync();
                if (rulesList.Count > 0)
                {
                    // Set once its rules are read: a rule group from the MCC saved meanwhile reads them.
                    var rules = rulesList[0];
                    rules.DriverRules =
                        await conn.Table<RuleData>().Where(c => c.RulesId == rules.Id).ToListAsync();
                    _rules = rules;
                }

                // Replaces the list whole, and each loaded rule is re-bound to this model below.
                _mdtRules =
                    await
                        conn.Table<MDTRule>()
                            .Where(c => c.ProfileId == profileId)
                            .ToListAsync();
                foreach (var rule in _mdtRules)
                {
                    rule.AddModels(this);
                }

                // Graph descriptions are found by GraphsId and their labels by GraphId, matching
                // how SaveGraphs writes them.
                var graphsList = await conn.Table<Graphs>().Where(c => c.ProfileId == profileId).ToListAsync();
                if (graphsList.Count > 0)
                {
                    _graphs = graphsList[0];
                    _graphs.GraphDescriptions =
                        await
                            conn.Table<GraphDescription>()
                                .Where(c => c.GraphsId == _graphs.Id)
                                .ToListAsync();
                    foreach (var gd in _graphs.GraphDescriptions)
                    {
                        gd.DataLabels = await conn.Table<GraphLabelDescription>().Where(c => c.GraphId == gd.Id).ToListAsync();
                    }
                }

                var deductionsList =
                    await
                        conn.Table<DriverDeductions>().Where(c => c.ProfileId == profileId).ToListAsync();
                // Rebuilds the dictionary from stored deductions, so the placeholder is added back
                // first. New histories take _mccInterface, which Run sets before awaiting this
                // load.
                _driverPoints.Clear();
                _driverPoints.Add(NO_DRIVER, new DriverPointsHistory(NO_DRIVER));
                foreach (var deductions in deductionsList)
                {
                    if (!_driverPoints.ContainsKey(deductions.DriverId))
                    {
                        _driverPoints.Add(deductions.DriverId, new DriverPointsHistory(deductions.DriverId) { MccInterface = _mccInterface });
                    }
                    deductions.Deductions =
                        await
                            conn.Table<RuleBreakData>().Where(c => c.DriverDeductionsId == deductions.Id).OrderBy(c => c.Time).ToListAsync();
                    // A row with no Date holds the driver's current deductions. For example, a
                    // dated row from 10 days ago goes into history, while one from 45 days ago is
                    // deleted.
                    if (deductions.Date == null)
                    {
                        _driverPoints[deductions.DriverId].CurrentDeductions = deductions;
                    }
                    else
                    {
                        if ((DateTime.Now - (DateTime) deductions.Date).TotalDays < 30)
                        {
                            _driverPoints[deductions.DriverId].UpdateHistory(deductions, (DateTime) deductions.Date);
                        }
                        else
                        {
                            //delete any old data
                            await conn.DeleteAsync(deductions);
                        }
                    }
                }

                // Each history, including the placeholder, loads its own data after all its
                // deductions are attached.
                foreach (var id in _driverPoints.Keys)
                {
                    await _driverPoints[id].LoadData();
                }
            }
            catch (Exception e)
            {
                _log.Error("Error loading driverpoints from database", e);
            }
        }

        /// <summary>
        /// An Id above zero marks a row that is already stored, so it is updated. Otherwise it is
        /// stamped with the current profile and inserted.
        /// </summary>
        private async Task SaveDriverPointsData()
        {
            if (_driverPointsData.Id > 0)
            {
                var conn = Data.Database.GetConnection();
                await conn.UpdateAsync(_driverPointsData);
            }
            else
            {
                _driverPointsData.ProfileId = ((CurrentProfileService) ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
                var conn = Data.Database.GetConnection();
                await conn.InsertAsync(_driverPointsData);
            }
        }

        /// <summary>
        /// Replaces the profile's rules by deleting and reinserting them. The parent is inserted
        /// first because each RuleData then takes _rules.Id as its RulesId.
        /// </summary>
        private async Task SaveRules()
        {
            var profileId = ((CurrentProfileService) ServicesList.Instance["CurrentProfile"])
                .CurrentProfileId;

            var conn = Data.Database.GetConnection();
            await conn.ExecuteAsync("DELETE FROM Rules WHERE ProfileId = ?", profileId);
            await conn.ExecuteAsync("DELETE FROM RuleData WHERE ProfileId = ?", profileId);
            _rules.ProfileId = profileId;
            await conn.InsertAsync(_rules);
            // Works on a copy of the list, so changes to DriverRules during the awaits do not
            // affect the loop.
            var rulesList = _rules.DriverRules.ToList();
            foreach (var ruleData in rulesList)
            {
                ruleData.RulesId = _rules.Id;
                ruleData.ProfileId = profileId;
            }
            await conn.InsertAllAsync(rulesList);
        }

        /// <summary>
        /// Same delete-and-reinsert pattern for MDT rules, which have no child rows.
        /// </summary>
        private async Task SaveMdtRules()
        {
            var profileId = ((CurrentProfileService) ServicesList.Instance["CurrentProfile"])
                .CurrentProfileId;

            var conn = Data.Database.GetConnection();
            await conn.ExecuteAsync("DELETE FROM MDTRule WHERE ProfileId = ?", profileId);
            var ruleList = _mdtRules.ToList();
            foreach (var ruleData in ruleList)
            {
                ruleData.ProfileId = profileId;
            }
            await conn.InsertAllAsync(ruleList);
        }

        /// <summary>
        /// Deletes all three graph tables for the profile, then reinserts parent, descriptions and
        /// labels in that order. Each description is inserted on its own so its Id is available for
        /// its labels' GraphId.
        /// </summary>
        private async Task SaveGraphs()
        {
            var profileId = ((CurrentProfileService) ServicesList.Instance["CurrentProfile"])
                .CurrentProfileId;

            var conn = Data.Database.GetConnection();
            await conn.ExecuteAsync("DELETE FROM Graphs WHERE ProfileId = ?", profileId);
            await conn.ExecuteAsync("DELETE FROM GraphDescription WHERE ProfileId = ?", profileId);
            await conn.ExecuteAsync("DELETE FROM GraphLabelDescription WHERE ProfileId = ?", profileId);
            _graphs.ProfileId = profileId;
            await conn.InsertAsync(_graphs);

            var gdList = _graphs.GraphDescriptions.ToList();
            foreach (var gd in gdList)
            {
                gd.ProfileId = profileId;
                gd.GraphsId = _graphs.Id;
                await conn.InsertAsync(gd);
                var list = gd.DataLabels.ToList();
                foreach (var dl in list)
                {
                    dl.ProfileId = profileId;
                    dl.GraphId = gd.Id;
                }
                await conn.InsertAllAsync(list);
            }
        }

        #region Implementation of ISummary

        public string Summary
        {
            get
            {
                var s = "Driver points current score {0}";

                // Shows "-" instead of a score when no driver is logged in.
                if (_driver == NO_DRIVER)
                {
                    s = string.Format(s, "-");
                }
                else
                {
                    s = string.Format(s, CurrentDriver.CurrentScore);
                }

                return s;
            }
        }

        public string SummaryName
        {
            get { return "Driver Points"; }
        }

        public event SummaryEvent OnSummaryChanged;

        #endregion

        /// <summary>
        /// Handles successful status changes from MccLoginProvider only. The old driver's handlers
        /// are removed before _driver changes, so the previous driver's deductions and graph
        /// updates stop raising events here. Logging out sets NO_DRIVER, and both paths end by
        /// firing the driver changed events.
        /// </summary>
        private async void LoginServiceLoginStatusChanged(string providerName, LoginResult result)
        {
            if (providerName.Equals("MccLoginProvider") && result.IsStatusChangeSuccessful)
            {
                if (_driverPoints.ContainsKey(_driver))
                {
                    _driverPoints[_driver].CurrentDeductions.OnDeductionsChanged -= CurrentDriverDeductionsChanged;
                    _driverPoints[_driver].OnGraphDataUpdated -= CurrentDriverGraphDataUpdated;
                }

                if (result.Status == LoginStatus.LoggedIn)
                {
                    // Passing false starts the 5 second timer for the post-login requests straight
                    // away.
                    await InitialiseNewDriver(result.User.UserName, false);
                }
                else
                {
                    _driver = NO_DRIVER;
                }

                FireDriverChangedEvents();
            }
        }

        /// <summary>
        /// Makes the user name the current driver. A non-numeric name makes int.Parse throw.
        /// Expired deductions are removed and the result saved before _loginUpdateInProgress is
        /// set. When queueRequests is true, no timer is set here;
        /// DataHandler_OnMccDataHandlerInitialised starts it once the MCC data handler is ready.
        /// </summary>
        private async Task InitialiseNewDriver(string userName, bool queueRequests)
        {
            _driver = int.Parse(userName);

            if (!_driverPoints.ContainsKey(_driver))
            {
                var dp = new DriverPointsHistory(_driver) {MccInterface = _mccInterface};
                _driverPoints.Add(_driver, dp);
            }

            _driverPoints[_driver].CurrentDeductions.OnDeductionsChanged += CurrentDriverDeductionsChanged;
            _driverPoints[_driver].OnGraphDataUpdated += CurrentDriverGraphDataUpdated;

            CurrentDriver.CheckForExpiredDeductions();
            await CurrentDriver.CurrentDeductions.SaveDeductions();

            _loginUpdateInProgress = true;
            if (!queueRequests)
            {
                Timer.SetTimer(UPDATE_DRIVER_POINTS_AFTER_LOGIN, null, 5000);
            }
        }

        /// <summary>
        /// Saves the changed deductions first, so views handling the rule broken events see stored
        /// data.
        /// </summary>
        private async void CurrentDriverDeductionsChanged(DriverDeductions deductions)
        {
            await deductions.SaveDeductions();
            FireRuleBrokenEvents();
        }

        /// <summary>
        /// Saves the driver's current deductions, then signals with label -1 and no data.
        /// InterfaceGraphDataChanged raises the same event with a real label and its data.
        /// </summary>
        private async void CurrentDriverGraphDataUpdated(DriverPointsHistory driverHistory)
        {
            await driverHistory.CurrentDeductions.SaveDeductions();
            if (OnGraphDataChanged != null)
            {
                OnGraphDataChanged(-1, null);
            }

        }

        /// <summary>
        /// Linear search by RuleId. An unknown id returns a placeholder named "Unknown Rule" with
        /// default values for everything else, so callers get a rule object back.
        /// </summary>
        private RuleData FindRule(int ruleId)
        {
            foreach (var ruleData in _rules.DriverRules)
            {
                if (ruleData.RuleId == ruleId)
                {
                    return ruleData;
                }
            }
            var res = new RuleData();
            res.RuleId = ruleId;
            res.Name = "Unknown Rule";
            return res;

        }

        /// <summary>
        /// Clears both response flags and asks the M16 for the group id and MDT rules.
        /// Timer_ResponseTimedOut checks the flags 10 seconds later.
        /// </summary>
        private void RequestRules()
        {
            _m16RuleGroupResponse = false;
            _m16MdtRuleResponse = false;
            _m16.RequestDriverPointsGroupId();
            _m16.RequestMdtRules();
            Timer.SetTimer(CHECK_RULE_GROUPS, null, 10000);
        }
        
        /// <summary>
        /// For CHECK_RULE_GROUPS, it re-requests only what has not answered and retries in 10
        /// seconds. For example, if the group id answered but the MDT rules did not, only
        /// RequestMdtRules is resent. Once both have answered, the flags are cleared and the next
        /// check is 10 minutes away. That next firing therefore re-requests both and returns to the
        /// 10 second cycle.
        /// </summary>
        private void Timer_ResponseTimedOut(object cookie, object data)
        {
            if (cookie.Equals(CHECK_RULE_GROUPS))
            {
                var keepGoing = false;
                if (!_m16RuleGroupResponse)
                {
                    _m16.RequestDriverPointsGroupId();
                    keepGoing = true;
                }

                if (!_m16MdtRuleResponse)
                {
                    _m16.RequestMdtRules();
                    keepGoing = true;
                }

                if (keepGoing)
                {
                    Timer.SetTimer(CHECK_RULE_GROUPS, null, 10000);
                }
                else
                {
                    Timer.SetTimer(CHECK_RULE_GROUPS, null, 10 * 60000);
                    _m16RuleGroupResponse = false;
                    _m16MdtRuleResponse = false;
                    //check for expired deductions
                    if (_checkForExpiredDeductions < DateTime.Now)
                    {
                        _log.Info("Day changed, check for expired deductions");
                        CurrentDriver.CheckForExpiredDeductions();
                        _checkForExpiredDeductions = DateTime.Today.AddDays(1);
                        if (OnHistoryUpdated != null)
                        {
                            OnHistoryUpdated(CurrentDriver);
                        }
                    }
                }
            }
            else if (cookie.Equals(UPDATE_DRIVER_POINTS_AFTER_LOGIN))
            {
                // Sends the stored group ids and versions, which lets the MCC reply with
                // configuration only when it differs.
                _mccInterface.RequestCurrentScore(_driver);
                _mccInterface.RequestRuleGroup(_rules.GroupId, _rules.GroupMajorVersion, _rules.GroupMinorVersion);
                _mccInterface.RequestGraphConfig(_graphs.GroupId, _graphs.GroupVersion);
                // Cleared once the requests are sent, not when their replies arrive.
                _loginUpdateInProgress = false;
                if (OnLoginFinishedChanged != null)
                {
                    OnLoginFinishedChanged(CurrentDriver);
                }
            }
        }

        private void DataHandler_OnMccDataHandlerInitialised()
        {
            // Used when a driver was already logged in at startup before the MCC unit was
            // available.
            Timer.SetTimer(UPDATE_DRIVER_POINTS_AFTER_LOGIN, null, 5000);
            
        }

        /// <summary>
        /// Count the number of rule breaks for each speed zone, work out the correct reason codes
        /// </summary>
        /// <param name="speedZone"></param>
        /// <returns></returns>
        private int SpeedZoneRuleBroken(int speedZone)
        {
            // Zone numbers outside 1 to 4 count as 0. Deductions with no ReasonCode are never
            // counted.
            if (!_speedzoneReasonLookup.ContainsKey(speedZone))
            {
                return 0;
            }

            var reasonCodes = _speedzoneReasonLookup[speedZone];
            return CurrentDriver.CurrentDeductions.Deductions.Count(n => n.ReasonCode != null && reasonCodes.Contains(n.ReasonCode.Value));
        }
        /// <summary>
        /// Order matters: driver changed handlers run before summary and points listeners.
        /// </summary>
        private void FireDriverChangedEvents()
        {
            if (OnDriverChanged != null)
            {
                OnDriverChanged(CurrentDriver);
            }

            if (OnSummaryChanged != null)
            {
                OnSummaryChanged(this);
            }
            if (OnDriverPointsChanged != null)
            {
                OnDriverPointsChanged(this);
            }
        }

        /// <summary>
        /// Same sequence as FireDriverChangedEvents, but starting with OnRuleBroken.
        /// </summary>
        private void FireRuleBrokenEvents()
        {
            if (OnRuleBroken != null)
            {
                OnRuleBroken(CurrentDriver);
            }

            if (OnSummaryChanged != null)
            {
                OnSummaryChanged(this);
            }
            if (OnDriverPointsChanged != null)
            {
                OnDriverPointsChanged(this);
            }
        }

        #region Implementation of IDriverPoints

        public int CurrentScore
        {
            get
            {
                // Returns -1 when no driver is logged in, matching the "-" shown in Summary.
                if (_driver == NO_DRIVER)
                {
                    return -1;
                }
                return _driverPoints[_driver].CurrentScore;
            }
        }

        public bool SpeedLimitRequired
        {
            get
            {
                // True when the M16 flag is set or any MDT rule is of type Speeding. For example,
                // the flag false with one Speeding rule gives true.
                var speedLimitRequired = false;
                foreach (var ruleData in _mdtRules)
                {
                    if (ruleData.RuleType == MDTRuleType.Speeding)
                    {
                        speedLimitRequired = true;
                    }
                }
                if (_driverPointsData.M16SpeedLimitRequired | speedLimitRequired)
                {
                    return true;
                }
                return false;
            }
        }

        public List<MDTRule> MdtRules
        {
            get { return _mdtRules; }
        }

        public event DriverCurrentPointsChanged OnDriverPointsChanged;
        public event SpeedLimitRequiredChanged OnSpeedLimitRequiredChanged;

        public event MdtRulesChanged OnMdtRulesChanged;

        /// <summary>
        /// Raised from a model when an output rule triggers, so needs to go to the m16 message handler
        /// for m16 to deal with the trigger
        /// </summary>
        public void MdtRuleBroken(MDTRule ruleBroken)
        {
            _log.InfoFormat("MDT rule {0} broken, points {1}, id {2}", ruleBroken.RuleType, ruleBroken.Points,
                ruleBroken.RuleId);
            // The M16 message is sent and the sequence number advanced even when no driver is
            // logged in. Only the local deduction in m16DriverPointsRuleBroken is skipped then.
            _m16.SendMdtRuleBroken(ruleBroken.RuleId, ruleBroken.Points, ruleBroken.Output1, ruleBroken.Output2,
                _mdtRuleBreakSequenceNumber);
            _mdtRuleBreakSequenceNumber++;
            m16DriverPointsRuleBroken(ruleBroken.RuleId, ruleBroken.Points);
        }

        #endregion

        private void InterfaceCurrentScoreChanged(int driver, DriverDeductions deductions)
        {
            // Scores for drivers with no history here are dropped, but OnDriverPointsChanged still
            // fires.
            if (_driverPoints.ContainsKey(driver))
            {
                _driverPoints[driver].CurrentDeductions.UpdateCurrentDeductions(deductions);
            }
            if (OnDriverPointsChanged != null)
            {
                OnDriverPointsChanged(this);
            }
        }

        private void InterfacePointsReinstated(int driver, List<RuleBreakData> reinstatedPoints)
        {
            // A null or empty list does nothing. For example, two breaks named "Speeding" worth 3
            // and 2 points give one name and a total of 5.
            if (reinstatedPoints?.Count > 0)
            {
                var distinctNames = reinstatedPoints.Select(n => n.Name).Distinct();
                var multipleNames = string.Join(", ", distinctNames);
                var totalPoints = reinstatedPoints.Sum(n => n.Points);
                var message = $"Driver Points has been reinstated for {multipleNames}. Total number of points reinstated {totalPoints}";
                var cancelButton = new Alert.Button(Alert.ButtonTypes.Cancel);
                var okButton = new Alert.Button(Alert.ButtonTypes.Ok);
                var alert = new Alert { AlertType = Alert.AlertTypes.DriverPointsReinstated, MessageMain = message };
                alert.Buttons.Add(cancelButton);
                alert.Buttons.Add(okButton);
                alert.ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.LoginRequired | Alert.AlertActionFlags.BringToFront;

               // The alert requires login, so it is tied to a logged-in session.
               var alertModel = GetModel<AlertModel>("Alert");
               alertModel.AddAlert(alert, true);
            }
        }

        private async void InterfaceRulesConfigChanged(Rules rules)
        {
            // The MCC's rule set replaces the local one whole, is saved, and then listeners get
            // it.
            _rules = rules;
            await SaveRules();
            if (OnRulesChanged != null)
            {
                OnRulesChanged(_rules);
            }
        }

        private async void InterfaceGraphsConfigChanged(Graphs graphs)
        {
            // Captures the old group and version before replacing _graphs, so it can tell whether
            // the configuration identity changed.
            var currentGroupId = _graphs.GroupId;
            var currentGroupVersion = _graphs.GroupVersion;
            _graphs = graphs;
            //clear all graph data if the group or group version changed
            if (currentGroupId != _graphs.GroupId || currentGroupVersion != _graphs.GroupVersion)
            {
                // A new group or version re-requests the config and clears stored graph data for
                // every driver, because label data from the old layout no longer applies.
                _mccInterface.RequestGraphConfig(_graphs.GroupId, _graphs.GroupVersion);
                foreach (var driverPointsHistory in _driverPoints.Values)
                {
                    await driverPointsHistory.ClearGraphData();
                }
            }

            await SaveGraphs();
            if (OnGraphsChanged != null)
            {
                OnGraphsChanged(_graphs);
            }

        }

        private async void InterfaceGraphDataChanged(int driver, int labelId, LabelDataForWeek data)
        {
            // Data for drivers without a history here is ignored, and no event is raised for it.
            if (_driverPoints.ContainsKey(driver))
            {
                var labelType = FindLabelType(labelId);
                await _driverPoints[driver].SaveLabelData(labelId, labelType, data);
                if (OnGraphDataChanged != null)
                {
                    OnGraphDataChanged(labelId, data);
                }
            }
        }

        private async void InterfaceHistoryChanged(int driver, DriverDeductions deductions, DateTime date)
        {
            if (_driverPoints.ContainsKey(driver))
            {
                // Updates the named driver, but the event always passes CurrentDriver, which may
                // be a different driver.
                _driverPoints[driver].UpdateHistory(deductions, date);
                await deductions.SaveDeductions();
                if (OnHistoryUpdated != null)
                {
                    OnHistoryUpdated(CurrentDriver);
                }
            }
        }


        /// <summary>
        /// Searches every graph's labels for the id. An unknown label falls back to LabelTypes.Day.
        /// </summary>
        private LabelTypes FindLabelType(int labelId)
        {
            foreach (var graph in _graphs.GraphDescriptions)
            {
                foreach (var label in graph.DataLabels)
                {
                    if (label.Id == labelId)
                    {
                        return label.LabelType;
                    }
                }
            }
            return LabelTypes.Day;
        }

        private async void m16SpeedLimitRequired(bool required)
        {
            // Saves and notifies only on an actual change. The event carries the combined
            // SpeedLimitRequired value, not just the M16 flag.
            if (_driverPointsData.M16SpeedLimitRequired != required)
            {
                _driverPointsData.M16SpeedLimitRequired = required;
                await SaveDriverPointsData();
                if (OnSpeedLimitRequiredChanged != null)
                {
                    OnSpeedLimitRequiredChanged(SpeedLimitRequired);
                }
            }
        }

        //m16 interface has changed the mdt rules
        private async void m16MdtRulesChanged(List<MDTRule> mdtRules)
        {
            //ignore all lists that are the same length and have the same Id's as they will have the same rules
            var hasChanged = false;
            // Null on exactly one side counts as a change. Null on both sides does not.
            if (mdtRules == null && _mdtRules != null || mdtRules != null && _mdtRules == null)
            {
                hasChanged = true;
            }
            else if (mdtRules == null && _mdtRules == null)
            {
                hasChanged = false;
            }

            // Counts are compared only when both lists exist.
            else if (mdtRules.Count != _mdtRules.Count)
            {
                hasChanged = true;
            }
            else
            {
                //same count, so check the actual elements now
                foreach (var rule1 in mdtRules)
                {
                    var rule2 = _mdtRules.Find(r => r.RuleId == rule1.RuleId);
                    if (rule2 == null)
                    {
                        hasChanged = true;
                        break;
                    }
                }
            }

            // Marked as answered even when nothing changed, so the retry cycle stops requesting
            // rules.
            _m16MdtRuleResponse = true;
            if (!hasChanged)
            {
                return;
            }

            // A null list from the M16 becomes empty, so SpeedLimitRequired and MdtRules can
            // always iterate it.
            _mdtRules = mdtRules ?? new List<MDTRule>();
            foreach (var mdtRule in _mdtRules)
            {
                mdtRule.AddModels(this);
            }
            await SaveMdtRules();

            if (OnMdtRulesChanged != null)
            {
                OnMdtRulesChanged(_mdtRules);
            }
            // Replacing MDT rules can add or remove Speeding rules, so the combined speed limit
            // value is re-announced.
            if (OnSpeedLimitRequiredChanged != null)
            {
                OnSpeedLimitRequiredChanged(SpeedLimitRequired);
            }

        }

        //m16 interface has detected a driver points change, so we need to request
        //all the driver points model rules
        private void m16DriverPointVersionChanged(int groupId, int major, int minor)
        {
            // Marks the group id as answered. If the M16's group or version differs from the
            // stored rules, it asks the MCC for that group and refreshes the MDT rules. _rules
            // itself changes only when the MCC's reply reaches InterfaceRulesConfigChanged.
            _m16RuleGroupResponse = true;
            if (_rules.GroupId != groupId ||
                _rules.GroupMajorVersion != major ||
                _rules.GroupMinorVersion != minor)
            {
                _mccInterface.RequestRuleGroup(groupId, major, minor);
                _m16MdtRuleResponse = false;
                _m16.RequestMdtRules();
                Timer.SetTimer(CHECK_RULE_GROUPS, null, 10000);
            }
        }

        private void m16DriverPointsRuleBroken(int ruleId, int points)
        {
            // No deduction or alert is made while logged out.
            if (_driver == NO_DRIVER)
            {
                return;
            }
            var rule = FindRule(ruleId);
            // Expiry is one second before tomorrow's midnight, plus ExpiresIn days when that is
            // positive. For example, ExpiresIn 2 gives 23:59:59 two days after today.
            var expires = DateTime.Today.AddDays(1);
            expires = expires.AddSeconds(-1);

            if (rule.ExpiresIn > 0)
            {
                expires = expires.AddDays(rule.ExpiresIn);
            }

            // Location starts as "Unknown". AddressFound later overwrites it on this same object.
            _lastRuleBroken = new RuleBreakData
            {
                RuleId = ruleId,
                Points = points,
                Name = rule.Name,
                Time = DateTime.Now,
                Location = "Unknown",
                Expires = expires,
                ReasonCode = rule.ReasonCode
            };

            //look up the address for this 
            var addressLookUp = ServiceContainer.Resolve<IAddressLookUp>();
            // The lookup runs only when the lookup service, the GPS service and a last location
            // all exist. The break is passed as state, so the callback updates the same object
            // added to the deductions below.
            if (addressLookUp != null)
            {
                var gpsService = (IGpsService) ServicesList.Instance["GPS"];
                if (gpsService != null)
                {
                    var gpsLocation = gpsService.LastLocation;
                    if (gpsLocation != null)
                    {
                        addressLookUp.GetAddress(gpsLocation.Latitude, gpsLocation.Longitude,
                            AddressFound, _lastRuleBroken);
                    }
                }
            }


            CurrentDriver.CurrentDeductions.AddNewDeduction(_lastRuleBroken);

            FireAlert();
        }

        /// <summary>
        /// Starts from a generic message and the configured timeout, then takes the rule's own
        /// message, auto-dismiss time and audio settings when it has them.
        /// </summary>
        private void FireAlert()
        {
            var messageText = "You have broken a rule";
            var dismissTimeout = _messageTimeout;
            var audioAlert = true;
            var audioMessage = string.Empty;

            if (_lastRuleBroken != null)
            {
                //bug 2127, check if we have a message and timeout, 
                var rule = FindRule(_lastRuleBroken.RuleId);
                if (rule != null)
                {
                    if (!string.IsNullOrEmpty(rule.AlertMessage))
                    {
                        messageText = rule.AlertMessage;
                    }
                    if (rule.AutoDismissAfter > 0)
                    {
                        dismissTimeout = rule.AutoDismissAfter;
                    }
                    audioAlert = rule.AudioAlert;
                    audioMessage = rule.AudioMessage;
                }
                else if (_lastRuleBroken.Points > 0)
                {
                    messageText = $"You have broken rule {_lastRuleBroken.Name} and have lost {_lastRuleBroken.Points} points";
                }
                else
                {
                    messageText = $"You have broken rule {_lastRuleBroken.Name}";
                }
            }

            var cancelButton = new Alert.Button(Alert.ButtonTypes.Cancel);
            var okButton = new Alert.Button(Alert.ButtonTypes.Ok);
            var alert = new Alert { AlertType = Alert.AlertTypes.DriverPointsRuleBroken, MessageMain = messageText };
            alert.Buttons.Add(cancelButton);
            alert.Buttons.Add(okButton);
            alert.ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.LoginRequired | Alert.AlertActionFlags.BringToFront;

            // Speech uses the rule's AudioMessage when set, otherwise the displayed text.
            if (audioAlert)
            {
                alert.ActionFlags |= Alert.AlertActionFlags.PlaySpeech;
                alert.Speech = string.IsNullOrEmpty(audioMessage) ? messageText : audioMessage;
            }

            // On timeout the alert acts as if Cancel was pressed.
            if (dismissTimeout > 0)
            {
                alert.MessageScreenTimeoutDefaultButton = Alert.ButtonTypes.Cancel;
                alert.MessageScreenTimeoutSeconds = dismissTimeout;
                alert.MessageScreenTimedout = true;
            }

            var alertModel = GetModel<AlertModel>("Alert");
            alertModel.AddAlert(alert, true);

        }

        /// <summary>
        /// The deduction is always recorded, using the server's GPS time and location. The alert,
        /// the _lastRuleBroken update and the M16 output happen only when the break is recent. For
        /// example, with a tolerance of 30, a GPS time 20 seconds ago alerts, while 45 seconds ago
        /// is only recorded.
        /// </summary>
        private void m16DriverPointsServerRuleBroken(int ruleId, int points, DateTime gpsTime, string location, int output1, int output2)
        {
            if (_driver == NO_DRIVER)
            {
                return;
            }
            _log.InfoFormat("Received server rule broken {0}", ruleId);
            var rule = FindRule(ruleId);
            _log.InfoFormat("Found rule {0}", rule.Name);
            var expires = DateTime.Today.AddDays(1);
            expires = expires.AddSeconds(-1);

            if (rule.ExpiresIn > 0)
            {
                expires = expires.AddDays(rule.ExpiresIn);
            }

            var ruleBreakData = new RuleBreakData
            {
                RuleId = ruleId,
                Points = points,
                Name = rule.Name,
                Time = gpsTime,
                Location = location,
                Expires = expires,
                ReasonCode = rule.ReasonCode
            };

            CurrentDriver.CurrentDeductions.AddNewServerDeduction(ruleBreakData);

            if (gpsTime.AddSeconds(_serverTimeTolerance) > DateTime.Now)
            {
                _log.InfoFormat("server rule break within time limit");
                _lastRuleBroken = ruleBreakData;
                FireAlert();
                if (_m16 != null)
                {
                    _log.InfoFormat("send output message to m16");
                    _m16.SendServerRuleBroken(output1, output2, _mdtRuleBreakSequenceNumber);
                    _mdtRuleBreakSequenceNumber++;
                }
            }
        }

        public async void Run()
        {
            // Subscribes to the timer before RequestRules so the first CHECK_RULE_GROUPS timeout
            // is handled.
            Timer.ResponseTimedOut += Timer_ResponseTimedOut;
            //since the loading of these from the database is asynchronous, on startup may be trying to get at driver points values before the values are loaded
            var mccInterface = ServicesList.Instance["Mcc"] as InterfaceCommsService;
            // _mccInterface is set before LoadFromDatabase, so the histories created there are
            // given it.
            _mccInterface =
                mccInterface.GetInterface("DriverPoints") as DriverPointsMcc;
            _mccInterface.OnCurrentScoreChanged += InterfaceCurrentScoreChanged;
            _mccInterface.OnPointsReinstated += InterfacePointsReinstated;
            _mccInterface.OnRulesConfigChanged += InterfaceRulesConfigChanged;
            _mccInterface.OnGraphsConfigChanged += InterfaceGraphsConfigChanged;
            _mccInterface.OnHistoryChanged += InterfaceHistoryChanged;
            _mccInterface.OnGraphDataChanged += InterfaceGraphDataChanged;

            _m16 = ServicesList.Instance["M16"] as IM16Service;
            _m16.OnDriverPointsRuleBroken += m16DriverPointsRuleBroken;
            _m16.OnDriverPointVersionChanged += m16DriverPointVersionChanged;
            _m16.OnMdtRulesChanged += m16MdtRulesChanged;
            _m16.OnSpeedLimitRequired += m16SpeedLimitRequired;
            _m16.OnDriverPointsServerRuleBroken += m16DriverPointsServerRuleBroken;

            // Rules are requested before the database load finishes. Replies that arrive meanwhile
            // act on the defaults from the constructor.
            RequestRules();
            await LoadFromDatabase();

            var loginService = ServicesList.Instance["LoginService"] as LoginService;
            // Login events are subscribed only after loading, so a login handled here finds the
            // loaded histories.
            loginService.OnLoginStatusChanged += LoginServiceLoginStatusChanged;

            var users = loginService.UsersLoggedIn("MccLoginProvider");
            // Picks up a driver who was already logged in. A missing MCC unit defers the
            // post-login requests until the data handler reports it is initialised.
            if (users.Length > 0)
            {
                var queueRequests = false;
                if (mccInterface.Unit == null)
                {
                    queueRequests = true;
                    mccInterface.DataHandler.OnMccDataHandlerInitialised += DataHandler_OnMccDataHandlerInitialised;
                }
                await InitialiseNewDriver(users[0].UserName, queueRequests);
            }

            // Announces the loaded MDT rules once, even if they did not change.
            if (OnMdtRulesChanged != null)
            {
                OnMdtRulesChanged(_mdtRules);
            }
        }

        private void AddressFound(string address, object addressFor)
        {
            var ruleBreakData = addressFor as RuleBreakData;
            if (ruleBreakData != null)
            {
                // Takes the second line when the address has more than two lines, otherwise the
                // whole string. For example, "a\nb\nc" gives "b", while "a\nb" is kept whole.
                var splitAddress = address.Split('\n');
                if (splitAddress.Length > 2)
                {
                    ruleBreakData.Location = splitAddress[1];
                }
                else
                {
                    ruleBreakData.Location = address;
                }
                
                // Writes the new location to the stored row, then tells listeners that points data
                // changed.
                Data.Database.GetConnection().UpdateAsync(ruleBreakData);
                if (OnDriverPointsChanged != null)
                {
                    OnDriverPointsChanged(this);
                }

            }
        }
    }
}
