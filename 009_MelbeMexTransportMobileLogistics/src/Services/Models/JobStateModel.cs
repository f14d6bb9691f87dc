/*
 * Keeps the current job state of the vehicle terminal and keeps the M16 device and the database in
 * step with it. Initialise builds the list of states from the custom XML of its config section,
 * adds a built-in "No State", picks the logoff state and restores the saved state for the current
 * profile, falling back to DefaultState. Run must come after Initialise. It wires up the M16
 * service, the Status model and the login service, then either switches to the logoff state or
 * pushes the current value to the M16. Every assignment to CurrentState sends the configured
 * messages and reports, re-requests the M16 state, saves the state and raises OnJobStateChanged.
 * Login, ignition and M16 handlers all read or replace the shared _currentState.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using System.Linq;
using System.Drawing;
using log4net;

using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;

using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public class JobStateModel : BaseModel, IJobStateModel, IRunnable
    {
        private readonly object _syncLockSaveJobState = new object();
        private readonly object _syncLockSaveJobStateThread = new object();

        private List<JobState> _jobStates;
        private JobState _currentState;
        /// <summary>
        /// StateValue used when no saved state can be restored and whenever a user logs in.
        /// </summary>
        private int _defaultState;
        private string _title;
        private string _jobStateFileName;
        private IM16Service _m16;
        private string _changeStateLabel;
        private string _changeStateQuestion;
        /// <summary>
        /// Read from the CurrentProfile service on every access, so each new state and each query
        /// uses whichever profile is current at that moment.
        /// </summary>
        private int currentProfileId { get { return ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId; } }
        private string _jobStateScreenName;
        private IStatusModel _statusModel;
        private LoginService _loginService;
        private bool _alertLoginIgnition;
        /// <summary>
        /// Built-in state with StateValue 0, kept outside _jobStates. FindStateWithValue returns it
        /// for 0 only when no configured state already uses 0.
        /// </summary>
        private JobState _noState;
        /// <summary>
        /// Applied on logout, and in Run when nobody is logged in. Falls back to _noState when
        /// LogoffState matches no configured state.
        /// </summary>
        private JobState _logoffState;

        public List<JobState> JobStates { get { return _jobStates; } }
        public string Title { get { return _title; } }
        
        /// <summary>
        /// Timer cookie that Timer_ResponseTimedOut compares against before it re-requests the M16
        /// state.
        /// </summary>
        private static string REQUEST_MDT_STATE = "REQUEST_MDT_STATE";
        public string ChangeStateLabel { get { return _changeStateLabel; } }
        public string ChangeStateQuestion { get { return _changeStateQuestion; } }
        public string JobStateScreenName { get { return _jobStateScreenName; } }

        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(JobStateModel));

        /// <summary>
        /// read from the config file the job states available
        /// </summary>
        public override void Initialise(string name, IConfigSection configSection)
        {
            base.Initialise(name, configSection);

            // Each lookup passes a fallback as its second argument.
            _title = configSection["Title", "JobState"];
            _changeStateLabel = configSection["ChangeStateLabel", "Change State"];
            _changeStateQuestion = configSection["ChangeStateQuestion", "Please select the new job state?"];
            _defaultState = configSection["DefaultState", 0];
            _jobStateFileName = configSection["JobStateFileName", "jobState.dat"];
            _jobStateScreenName = configSection["JobStateScreenName", "JobState"];

            _jobStates = new List<JobState>();

            // add the Default State, which provider app does not control and is not configurable
            _noState = new JobState()
            {
                ProfileId = currentProfileId,
                Name = "No State",
                Colour = string.Empty,
                StateValue = 0,
                SendMessage = false,
                SendMdtStatusReport = true,
                ReportType = MdtStatusReportType.None,
                SendStatusReport = false,
                ReasonCode = 0,
                InputNumber = 0
            };

            _alertLoginIgnition = configSection["AlertLoginIgnition", false];

            // With no custom node, _jobStates stays empty. Only a DefaultState of 0 then finds a
            // state, namely _noState.
            if (configSection.CustomNode != null && configSection.CustomNode.HasChildNodes)
            {
                // Each child node defines one state. A missing name, colour, value, sendMessage,
                // sendMdtStatusReport or reportType attribute makes the indexer return null, and
                // reading .Value then throws, which stops Initialise.
                foreach (XmlNode node in configSection.CustomNode.ChildNodes)
                {
                    string stateName = (string)node.Attributes["name"].Value;
                    Color stateColor = System.Drawing.Color.FromName((string)node.Attributes["colour"].Value);
                    int stateValue = Convert.ToInt32(node.Attributes["value"].Value);
                    bool sendMessage = Convert.ToBoolean(node.Attributes["sendMessage"].Value);
                    bool sendMdtStatusReport = Convert.ToBoolean(node.Attributes["sendMdtStatusReport"].Value);

                    XmlNode lockScreenOption = node.Attributes["lockScreenUponEnteringState"];
                    if (lockScreenOption != null)
                    {
                        Convert.ToBoolean(lockScreenOption.Value);
                    }

                    lockScreenOption = node.Attributes["startStateWhenScreenUnlocked"];

                    // The integer is cast straight to the enum with no range check, so any number
                    // is accepted.
                    MdtStatusReportType reportType = (MdtStatusReportType)Convert.ToInt32(node.Attributes["reportType"].Value);
                    
                    //
                    // load up 'optional' vales
                    //

                    // get whether we should send status report
                    bool sendStatusReport = false;
                    byte reasonCode = 0;        // init to 0 (ie no optional fields)
                    byte inputNumber = 0;

                    // sendStatusReport is optional and stays false when the attribute is absent.
                    lockScreenOption = node.Attributes["sendStatusReport"];
                    if (lockScreenOption != null)
                    {
                        sendStatusReport = Convert.ToBoolean(lockScreenOption.Value);

                        // if we're sending a report, use see what the optional vals are
                        if (sendStatusReport)
                        {
                            // If reasonCode or inputNumber is missing or not numeric, the catch
                            // switches the status report off for this state instead of failing the
                            // whole load.
                            try
                            {
                                reasonCode = (byte)Convert.ToInt32(node.Attributes["reasonCode"].Value);
                                inputNumber = (byte)Convert.ToInt32(node.Attributes["inputNumber"].Value);
                            }
                            catch
                            {
                                sendStatusReport = false;
                            }
                        }
                    }

                    // Colour keeps the raw attribute text rather than the parsed Color.
                    JobState state = new JobState()
                    {
                        ProfileId = currentProfileId,
                        Name = stateName,
                        Colour = node.Attributes["colour"].Value,
                        StateValue = stateValue,
                        SendMessage = sendMessage,
                        SendMdtStatusReport = sendMdtStatusReport,
                        ReportType = reportType,
                        SendStatusReport = sendStatusReport,
                        ReasonCode = reasonCode,
                        InputNumber = inputNumber
                    };

                    // Each child describes an extra question whose answer is stored with the
                    // state. questionType is matched case-insensitively, and an unknown name makes
                    // Enum.Parse throw.
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        string lbl = (string)child.Attributes["label"].Value;
                        string qText = (string)child.Attributes["questionText"].Value;
                        QuestionTypes qType = (QuestionTypes)Enum.Parse(typeof(QuestionTypes), child.Attributes["questionType"].Value, true);
                        state.AdditionalInfo.Add(new JobStateAdditionalInfo() { JobStateId = state.Id, ProfileId = currentProfileId, Label = lbl, QuestionText = qText, QuestionType = qType });
                    }

                    _jobStates.Add(state);
                }
            }

            // load the logoff state
            int logoffStateValue = configSection["LogoffState", 0];
            // The first configured state whose value matches wins. For example, LogoffState 5 with
            // no state valued 5 leaves _noState, whose value is 0.
            _logoffState = _noState;
            foreach (JobState state in _jobStates)
            {
                if (state.StateValue == logoffStateValue)
                {
                    _logoffState = state;
                    break;
                }
            }

            // now read the saved state
            LoadJobState();
            // Null means either that no row is saved for this profile or that the saved value no
            // longer matches any state. DefaultState must match a configured value or be 0 for the
            // save that follows to have a state to work on.
            if (_currentState == null)
            {
                // failed to read the saved state so use default state
                _currentState = FindStateWithValue(_defaultState);
                SaveJobState();
            }
        
        }

        public JobState CurrentState
        {
            get { return _currentState; }
            // Every assignment resends everything, even if the value is unchanged, so callers
            // compare values first. The order is: message through Mcc, new value to the M16,
            // optional MDT report, optional status report, re-request, save, then the event. The
            // M16 calls rely on _m16, which is only assigned in Run.
            set
            {
                _currentState = value;

                // see if we need to send a message
                if (_currentState.SendMessage)
                {
                    // For example, label "Change State", state "On Job" and one info with Label
                    // "Ref" and Value "123" give "Change State changed to On Job\nRef = 123".
                    string msg = string.Format("{0} changed to {1}", _changeStateLabel, _currentState.Name);
                    foreach (JobStateAdditionalInfo info in _currentState.AdditionalInfo)
                    {
                        msg = string.Format("{0}\n{1} = {2}", msg, info.Label, info.Value);
                    }
                    ((InterfaceCommsService)ServicesList.Instance["Mcc"]).DataHandler.SendMessage(msg);
                }

                _log.InfoFormat("mdt state {0} changed sending to m16", _currentState.StateValue);

                // let the mdt update its display
                _m16.SendJobStateChanged(_currentState.StateValue);

                if (_currentState.SendMdtStatusReport)
                {
                    _m16.SendMDTStatusReport(_currentState.ReportType);
                }

                if (_currentState.SendStatusReport)
                {
                    _m16.SendStatusReport(_currentState.ReasonCode, _currentState.InputNumber);
                }

                // m16_OnJobStateChanged, subscribed in Run, compares whatever value the M16
                // reports back with the one just sent.
                _m16.RequestJobState();

                // save it
                SaveJobState();

                // fire state changed event
                if (OnJobStateChanged != null)
                {
                    OnJobStateChanged(_currentState);
                }
            }
        }
        public event CurrentJobStateChanged OnJobStateChanged;

        /// <summary>
        /// Subscribed only when AlertLoginIgnition is set. The argument is ignored and
        /// _statusModel.Ignition is read instead. The alert fires when the ignition is on and a
        /// user is logged in through MccLoginProvider.
        /// </summary>
        private void IgnitionChanged(TriStateStatus ignition)
        {
            // check for login required alert
            if (_alertLoginIgnition && _statusModel.Ignition == TriStateStatus.Connected_On)
            {
                // see if someone is logged in
                if (_loginService.AnyUserLoggedIn("MccLoginProvider"))
                {
                    FireAlert();
                }
            }
        }

        /// <summary>
        /// Linear search. Configured states take precedence over _noState, and an unknown value
        /// returns null.
        /// </summary>
        private JobState FindStateWithValue(int value)
        {
            foreach (JobState state in _jobStates)
            {
                if (state.StateValue == value)
                {
                    return state;
                }
            }

            //
            // is it the default (no) state?
            //
            if (value == _noState.StateValue)
            {
                return _noState;
            }

            return null;
        }

        /// <summary>
        /// The M16 is treated as a follower. When it reports a different value, the local state is
        /// pushed back to it and requested again rather than adopted, so the exchange repeats until
        /// the two agree. Nothing is saved and no event is raised here.
        /// </summary>
        void m16_OnJobStateChanged(int currentState)
        {
            // see if it needs updating
            _log.DebugFormat("Received mdt state {0} from m16, current state is {1}", currentState, _currentState.StateValue);
            if (_currentState.StateValue != currentState)
            {
                _log.InfoFormat("mdt state {0} different on m16, so updating it", _currentState.StateValue);

                _m16.SendJobStateChanged(_currentState.StateValue);
                _m16.RequestJobState();
            }
        }

        /// <summary>
        /// Only successful status changes from MccLoginProvider count. A login moves to the default
        /// state and may raise the alert, and any other status moves to the logoff state. Assigning
        /// only when the value differs avoids resending an unchanged state, and a null target
        /// leaves the state as it is.
        /// </summary>
        private void OnLoginStatusChanged(string providerName, LoginResult result)
        {
            if (providerName.Equals("MccLoginProvider") && result.IsStatusChangeSuccessful)
            {
              JobState defaultOrOffState = null;
              if (result.Status == LoginStatus.LoggedIn)
              {
              defaultOrOffState = FindStateWithValue(_defaultState);
                _log.DebugFormat("alert login {0}, ignition {1}", _alertLoginIgnition, _statusModel.Ignition);
                if (_alertLoginIgnition && _statusModel.Ignition == TriStateStatus.Connected_On)
                {
                    FireAlert();
                }
                  
              }
              else
              {
              defaultOrOffState = _logoffState;	                
              }
              
              
                if (defaultOrOffState != null)
                {
                    if (_currentState.StateValue != defaultOrOffState.StateValue)
                    {
                        CurrentState = defaultOrOffState;
                    }
                }        
            }
        }

        /// <summary>
        /// Any cookie other than REQUEST_MDT_STATE is ignored.
        /// </summary>
        private void Timer_ResponseTimedOut(object cookie, object data)
        {
            if (cookie.Equals(REQUEST_MDT_STATE))
            {
                _log.Debug("requesting mdt state from m16");
                _m16.RequestJobState();
            }
        }

        #region AlertHelpers
        private void FireAlert()
        {
            // If the "Alert" model is missing or is not an AlertModel, no alert is raised.
            AlertModel _alertModel = GetModel("Alert") as AlertModel;
            if (_alertModel != null)
            {
                // set the actions and play buttons
                Alert.AlertActionFlags actions = Alert.AlertActionFlags.PlaySpeech | Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.LoginRequired;

                Alert alert = new Alert();
                alert.AlertType = Alert.AlertTypes.JobState;
                alert.NotificationContent = "Change Job State";
                alert.NotificationTitle = "Change Job State";
                alert.MessageMain = "Would you like to change <b>Job State</b>?";
                alert.Buttons.Add(new Alert.Button(Alert.ButtonTypes.Yes));
                alert.Buttons.Add(new Alert.Button(Alert.ButtonTypes.No));
                alert.ActionFlags = actions;
                alert.Speech = "Change Job State";

                _alertModel.AddAlert(alert, true);
            }
        }
        #endregion

        #region FileHandling
        /// <summary>
        /// Blocks on each query with Wait. Only the first JobState row for the profile is used, and
        /// its value is resolved to the configured state object. Saved answers are then copied onto
        /// that state by label, and labels that are no longer configured are skipped.
        /// </summary>
        private void LoadJobState()
        {
            // retrieve a list of jobState for the profile
            Task<List<JobState>> task = Database.GetConnection().Table<JobState>().Where(c => c.ProfileId == currentProfileId).ToListAsync();
            task.Wait();
            if (task.Result.Count > 0)
            {
                _currentState = FindStateWithValue(task.Result[0].StateValue);
	            if (_currentState != null)
	            {
	                Task<List<JobStateAdditionalInfo>> task2 = Database.GetConnection().Table<JobStateAdditionalInfo>().Where(c => c.ProfileId == currentProfileId && c.JobStateId == _currentState.Id).ToListAsync();
	                task2.Wait();
	                if (task2.Result.Count > 0)
	                {
	                    // set the values
	                    foreach (JobStateAdditionalInfo addInfo in task2.Result)
	                    {
	                        if (_currentState[addInfo.Label] != null)
	                        {
	                            _currentState[addInfo.Label].Value = addInfo.Value;
	                        }
	                    }
	                }
	            }
            }
        }

        private void SaveJobState()
        {
            // An Id of 0 marks a state object that has not been stored yet. All rows for the
            // profile are removed from both tables before the insert, so the profile ends up with
            // a single saved state, while a stored state is updated in place.
            if (_currentState.Id == 0)
            {
                _currentState.ProfileId = currentProfileId;

                // there was no job state for this profile before
                Database.GetConnection().ExecuteAsync("DELETE FROM JobState WHERE ProfileId = ?", currentProfileId);
                // Waited on so that it cannot run after the info inserts below.
                Database.GetConnection().ExecuteAsync("DELETE FROM JobStateAdditionalInfo WHERE ProfileId = ?", currentProfileId).Wait();
                Database.GetConnection().InsertAsync(_currentState);
            }
            else
            {
                Database.GetConnection().UpdateAsync(_currentState);
            }

            // Each answer is saved through SaveJobStateAdditionalInfo, which chooses between
            // insert and update.
            if (_currentState.AdditionalInfo != null)
            {
                foreach (JobStateAdditionalInfo addInfo in _currentState.AdditionalInfo)
                {
                    SaveJobStateAdditionalInfo(addInfo);
                }
            }
        }

        private void SaveJobStateAdditionalInfo(JobStateAdditionalInfo addInfo)
        {
            // Follows the owning state's Id rather than the info's own, so answers are inserted
            // alongside a new state row and updated otherwise.
            if (_currentState.Id == 0)
            {
                addInfo.ProfileId = currentProfileId;

                Database.GetConnection().InsertAsync(addInfo);
            }
            else
            {
                Database.GetConnection().UpdateAsync(addInfo);
            }
        }
        #endregion

        #region IRunnable Members

        public void Run()
        {
            // Subscribing before the first request means the reply reaches m16_OnJobStateChanged.
            _m16 = ServicesList.Instance["M16"] as IM16Service;
            if (_m16 != null)
            {
                _m16.OnJobStateChanged += new JobStateChanged(m16_OnJobStateChanged);
                _m16.RequestJobState();
            }

            // listen to ignition state
            IModelList _modelList = ServicesList.Instance["Models"] as IModelList;
            // Assumes a "Models" list exists and that it holds a "Status" model, since both are
            // dereferenced without a check.
            _statusModel = _modelList.GetModel("Status") as IStatusModel;

            if (_alertLoginIgnition)
            {
              _statusModel.OnIgnitionChanged += IgnitionChanged;
            }
            

            // look for login changes 
            _loginService = (LoginService)ServicesList.Instance["LoginService"];
            _loginService.OnLoginStatusChanged += new LoginStatusChanged(OnLoginStatusChanged);

            // see if we need to set the current state
            if (_loginService.UsersLoggedIn("MccLoginProvider").Length == 0 && _currentState.StateValue != _logoffState.StateValue)
            {
                CurrentState = _logoffState;
            }
            else
            {

                // Otherwise only the value is pushed to the M16. Nothing is saved and no event is
                // raised.
                _log.InfoFormat("initialise mdt state {0} on m16", _currentState.StateValue);
                _m16.SendJobStateChanged(_currentState.StateValue);
            }

        }

        #endregion

    }
}
