/*
 * Tracks a passenger job on the device while it runs. It decides the current stop, keeps the list
 * of passengers on board, and turns scanned barcodes into board and disembark actions on stop
 * legs. When a scan falls outside every known stop, it either creates a stop at the device
 * position or picks the nearest existing leg. On manifest jobs it counts Board and Attend records
 * per passenger action instead of tracking who is on board. Passenger and organisation lists are
 * gathered by id in GetLists and swapped in as GenericListAdded delivers them. Job state is saved
 * to and loaded from the local database next to the base job data.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs
{
    /// <summary>
    /// Works with the JobsModel in both directions. It subscribes to its current-job event to add
    /// or remove waypoints, takes new item ids from it, fires alerts through it, and hands each
    /// scanned barcode back to it through BarCodeUsed once the scan is handled.
    /// </summary>
    public class ShellPassengerJob : ShellJob
    {
        #region Variables

        /// <summary>
        /// Shared by every instance. It only writes debug, info and error traces.
        /// </summary>
        private static ILog _log = LogManager.GetLogger(typeof(ShellPassengerJob));
        /// <summary>
        /// Passenger lists keyed by the ListId the job asked for. A key may hold version -1 and
        /// then take a list of any version for that id. The value is whatever FindList returned
        /// until GenericListAdded replaces it, so readers skip null values.
        /// </summary>
        private Dictionary<ListId, IList> _passengerLists;
        /// <summary>
        /// Organisation lists, keyed and filled the same way as the passenger lists but with no
        /// passenger matching.
        /// </summary>
        private Dictionary<ListId, IList> _organisationLists;
        /// <summary>
        /// Passengers boarded but not yet disembarked on a non-manifest job. Each entry holds the
        /// leg it boarded on and the external reference used to find it again on a later scan.
        /// </summary>
        private List<CurrentPassenger> _currentPassengers;
        /// <summary>
        /// The open stop that scans and actions go to. It is assigned only through the CurrentStop
        /// setter, except in UpdateJobState, which also rebuilds the area.
        /// </summary>
        private PassengerStopLeg _currentStop;
        /// <summary>
        /// The most recently closed stop. A scan within range of it reopens that stop instead of
        /// creating a new one.
        /// </summary>
        private PassengerStopLeg _lastCompletedStop;
        /// <summary>
        /// Circle around the current stop used to decide whether a scan happened there. It is null
        /// whenever there is no current stop.
        /// </summary>
        private Area _currentStopsArea;
        /// <summary>
        /// Owner of this job. It gives the current job, new item ids, barcode length limits and
        /// alert delivery.
        /// </summary>
        private JobsModel _jobsModel;
        /// <summary>
        /// Persisted per-job counters. PassengerNumber is used to name unlisted passengers.
        /// </summary>
        private PassengerJobData _passengerJobData;
        /// <summary>
        /// A scan kept while the driver is asked to pick a stop. DriverSelectedLeg adds it to the
        /// chosen leg and clears it.
        /// </summary>
        private BarCode _unusedBarCode;
        /// <summary>
        /// Extra waypoint added when a stop is reopened or manually arrived at. It is removed when
        /// a leg completes.
        /// </summary>
        private StopWaypoint _stopWaypoint;
        /// <summary>
        /// Stop list delivered for PassengerStopListId. Its id is stamped onto each completed
        /// action, or (-1, -1) when it is absent.
        /// </summary>
        private IList _stopsList;
        /// <summary>
        /// Ids of legs created on the device. SaveJob persists them, and IsLegUserCreated reads
        /// them.
        /// </summary>
        private List<UserCreatedLegsData> _userCreatedLegs;
        /// <summary>
        /// Set by ManualArriveAtLeg. The CurrentStop setter reads it once and clears it.
        /// </summary>
        private bool _manualArrive;
        /// <summary>
        /// LegActionIds with a Board or Attend record on manifest jobs. Entries are kept unique, so
        /// AttendanceComplete can compare the count against the number of passenger actions.
        /// </summary>
        private List<int> _attendanceRecorded;
        /// <summary>
        /// Scan waiting for the driver to answer the repeat prompt raised by BarCodeRepeated.
        /// </summary>
        private BarCode _repeatBarCode;
        /// <summary>
        /// Completed action that matched the repeated scan. Its action type decides whether
        /// UseRepeatBarCode disembarks or boards.
        /// </summary>
        private PassengerStopCompletedLegAction _repeatPassenger;

        #endregion // Variables

        #region Delegates

        /// <summary>
        /// Signature shared by the job-change events below. The job itself is passed so listeners
        /// can read its properties.
        /// </summary>
        public delegate void PassengerJobChanged(ShellPassengerJob job);
        /// <summary>
        /// Raised by GetLists and again when the stop list arrives.
        /// </summary>
        public event PassengerJobChanged OnStopListUpdated;
        public event PassengerJobChanged OnPassengerListUpdated;
        public event PassengerJobChanged OnOrganisationListUpdated;
        public event PassengerJobChanged OnCurrentStopChanged;
        public event PassengerJobChanged OnDriverSelectStop;
        public event PassengerJobChanged OnPassengerAdded;
        /// <summary>
        /// Raised when a scan matches a Board or Disembark already recorded at the current stop.
        /// </summary>
        public event PassengerJobChanged OnBarCodeRepeat;

        /// <summary>
        /// Raised after an address for a device-created stop has been stored and sent.
        /// </summary>
        public delegate void LegAddressLookupFinished(ILeg leg);
        public event LegAddressLookupFinished OnAddressLookupFinished;

        #endregion // Delegates

        #region Constructor

        /// <summary>
        /// should only ever be called by the jobsmodel , a seperate viewmodel should
        /// not create this object
        /// </summary>
        public ShellPassengerJob(JobsModel jobsModel)
        {
            _passengerLists = new Dictionary<ListId, IList>();
            _organisationLists = new Dictionary<ListId, IList>();
            _currentPassengers = new List<CurrentPassenger>();
            _userCreatedLegs = new List<UserCreatedLegsData>();

            _jobsModel = jobsModel;
            // The handler adds or removes this job's waypoints whenever the current job changes.
            // RemoveJobEvents and job completion unhook it.
            _jobsModel.OnCurrentJobChanged += new JobsModel.JobsModelEvent(CurrentJobChanged);

            _attendanceRecorded = new List<int>();

            _passengerJobData = new PassengerJobData();
        }

        /// <summary>
        /// should only ever be called by the jobsmodel , a seperate viewmodel should
        /// not create this object
        /// </summary>
        public ShellPassengerJob(IJob job, JobsModel jobsModel)
            : base(job)
        {
            _passengerLists = new Dictionary<ListId, IList>();
            _organisationLists = new Dictionary<ListId, IList>();
            _currentPassengers = new List<CurrentPassenger>();
            _userCreatedLegs = new List<UserCreatedLegsData>();
			
            _jobsModel = jobsModel;
            _jobsModel.OnCurrentJobChanged += new JobsModel.JobsModelEvent(CurrentJobChanged);
            _attendanceRecorded = new List<int>();
            _passengerJobData = new PassengerJobData();
				
			// Waypoints are only added while a user is logged in. Later current-job changes add
			// them through CurrentJobChanged.
			if (IsUserLoggedIn())
			{
                AddLegsToWaypointsModel();
			}

            // Runs before the manifest or passenger setup so CurrentStop and LastStop are known
            // first.
            FindNextCurrentLeg();

            if (PassengerManifestJob)
            {
                // Rebuilds the attendance set from each leg's ProcessJob action, or from the leg's
                // first action when there is none. It also hooks status changes so later Represent
                // states are sent to base.
                foreach (ILeg leg in Job)
                {
                    ILegAction process = ShellJob.GetLegActionOfType(leg, LegActionTypes.ProcessJob);
                    if(process == null)
                    {
                        process = leg[0];
                    }
                    
                    // Only finished actions have a completed record to read. Completed and
                    // Represent both count as finished here.
                    if (process.Status == LegActionStatus.Completed || process.Status == LegActionStatus.Represent)
			        {
				        PassengerStopCompletedLegAction action = leg.GetCompletedLegActionWithId(process.LegActionId) as PassengerStopCompletedLegAction;
				        if (action != null)
				        {
					        if (action.PassengerStopAction == PassengerStopAction.Attend || action.PassengerStopAction == PassengerStopAction.Board)
					        {
                                if (_attendanceRecorded.Contains(process.LegActionId) == false)
						        {
                                    _attendanceRecorded.Add(process.LegActionId);
						        }
					        }
				        }
			        }

                    process.OnLegActionStatusChanged += new LegActionEvent(ManifestLegActionStatusChanged);
                }
            }
            else
            {
                // Non-manifest jobs rebuild who is on board by replaying recorded Board and
                // Disembark actions.
                InitialisePassengers();
            }
        }


        #endregion // Constructor

        #region Properties

        public IList StopsList
        {
            get { return _stopsList; }
        }

        /// <summary>
        /// Passenger jobs always take scans. BarCodeReceived applies the length limits and stop
        /// matching.
        /// </summary>
        public override bool AcceptBarCode
        {
            get { return true; }
        }

        public PassengerStopLeg CurrentStop
        {
            get
            {
                return _currentStop;
            }
            // On a change of stop, the old stop becomes LastStop and is marked Completed if it is
            // still open. The area radius is the larger of the job's minimum stop distance and the
            // stop's own radius. For example, a minimum of 50 and a radius of 80 give an 80
            // circle. Setting the same leg again leaves LastStop alone but still rebuilds the area
            // and raises OnCurrentStopChanged.
            private set
            {
                if(_currentStop != null)
                {
                    // Reassigning the same leg, matched by LegId, must not close it. Only a
                    // different leg or null retires the old stop.
                    if (value == null || (value != null && _currentStop.LegId != value.LegId))
                    {
                        _lastCompletedStop = _currentStop;
                        if(_currentStop.IsLegComplete == false)
                        {
                            _currentStop.Status = LegStatus.Completed;
                        }
                    }
                }
                
                _currentStop = value;

                if (_currentStop != null)
                {
                    _log.DebugFormat("Leg {0} set as current stop", _currentStop.LegId);

                    // The cast assumes Job is a PassengerJob. Every job-level setting in this
                    // class is read the same way.
                    int stopMinDistance = ((PassengerJob)Job).MinDistanceBetweenStops;
                    if (stopMinDistance < _currentStop.Location.Radius)
                    {
                        stopMinDistance = _currentStop.Location.Radius;
                    }

                    // After a manual arrive, the area is centred on the device's last GPS fix
                    // instead of the stored stop location, and an extra waypoint is added. If
                    // there is no GPS fix yet, the stored stop location is used.
                    if (_manualArrive == true)
                    {
                        _manualArrive = false;
                        GpsLocation currentGpsPosition = GetCurrentGpsPosition();

                        if (currentGpsPosition != null)
                        {
                            _currentStopsArea = new Area(Utility.CreateCircleLocation(stopMinDistance, currentGpsPosition.Latitude, currentGpsPosition.Longitude), _currentStop);
                        }
                        else
                        {
                            _currentStopsArea = new Area(Utility.CreateCircleLocation(stopMinDistance, _currentStop.Location.Latitude, _currentStop.Location.Longitude), _currentStop);
                        }
                        // The waypoint is built around the GPS-centred area chosen just above, so
                        // the stop can be reached where the driver actually is.
                        _stopWaypoint = new StopWaypoint(_currentStop, _currentStopsArea);
                        AddWaypoint(_stopWaypoint);
                    }
                    else
                    {
                        _currentStopsArea = new Area(Utility.CreateCircleLocation(stopMinDistance, _currentStop.Location.Latitude, _currentStop.Location.Longitude), _currentStop);
                    }
                }
                else
                {
                    _log.Debug("no current stop");
                    _currentStopsArea = null;
                }

                if (OnCurrentStopChanged != null)
                {
                    OnCurrentStopChanged(this);
                }
            }
        }

        public bool CanCreateStops
        {
            get
            {
                // When false, scans outside every stop are assigned to the nearest existing leg
                // instead of creating a new stop.
                return ((PassengerJob)Job).CreateManualStops;
            }
        }

        public List<CurrentPassenger> CurrentPassengers
        {
            get { return _currentPassengers; }
        }

        /// <summary>
        /// Reading this property changes state. It returns the stored number and then increments
        /// it, so a stored 4 yields 4 and leaves 5. SaveJob persists the new value.
        /// </summary>
        public int GetNextPassengerNumber
        {
            get { return _passengerJobData.PassengerNumber++; }
        }

        /// <summary>
        /// True if either the current stop or the job as a whole names at least one passenger list.
        /// </summary>
        public bool CurrentStopHasPassengerList
        {
            get
            {
                if (CurrentStop != null && CurrentStop.PassengerLists.Count > 0)
                {
                    return true;
                }

                if (((PassengerJob)Job).PassengerLists.Count > 0)
                {
                    return true;
                }

                return false;
            }
        }

        public PassengerStopLeg LastStop
        {
            get { return _lastCompletedStop; }
        }

        /// <summary>
        /// Compares unique recorded Board/Attend action ids with the number of passenger actions on
        /// the summary legs. For example, 3 recorded out of 5 actions gives false.
        /// </summary>
        public bool AttendanceComplete
        {
            get { return _attendanceRecorded.Count == GetManifestPassengerCount(); }
        }

        public bool PassengerManifestJob
        {
            get { return ((PassengerJob)Job).PassengerManifestJob; }
        }

        #endregion // Properties

        #region Methods

        /// <summary>
        /// Runs the base load, then reads the passenger counters and the user-created leg rows
        /// filtered by profile and job id. It blocks on each query. Only the first counter row is
        /// used, and the defaults stay when none exists.
        /// </summary>
        public override void LoadJob(JobData jobData)
        {
            base.LoadJob(jobData);

            Task<List<PassengerJobData>> passengerJob = Database.GetConnection().Table<PassengerJobData>().Where(c => c.ProfileId == ProfileId && c.JobId == jobData.Id).ToListAsync();
            passengerJob.Wait();
            if (passengerJob.Result.Count > 0)
            {
                _passengerJobData = passengerJob.Result[0];
            }

            Task<List<UserCreatedLegsData>> userCreatedLegs = Database.GetConnection().Table<UserCreatedLegsData>().Where(c => c.ProfileId == ProfileId && c.JobId == jobData.Id).ToListAsync();
            userCreatedLegs.Wait();
            // Replaces the in-memory list wholesale, so legs added before loading are not kept.
            _userCreatedLegs = userCreatedLegs.Result;

            FindNextCurrentLeg();

            // Unlike the constructor, this pass looks at every PassengerStopLegAction on each leg,
            // not just the ProcessJob action. Any finished Board or Attend is recorded once, and
            // each action is hooked for status changes.
            if (PassengerManifestJob)
            {
                foreach (ILeg leg in Job)
                {
                    foreach (ILegAction legAction in leg)
                    {
                        if (legAction is PassengerStopLegAction)
                        {
                            PassengerStopLegAction action = legAction as PassengerStopLegAction;
                            if (action != null)
                            {
                                if (action.Status == LegActionStatus.Completed || action.Status == LegActionStatus.Represent)
                                {
                                    PassengerStopCompletedLegAction completedAction = leg.GetCompletedLegActionWithId(action.LegActionId) as PassengerStopCompletedLegAction;
                                    if (completedAction != null)
                                    {
                                        if (completedAction.PassengerStopAction == PassengerStopAction.Board || completedAction.PassengerStopAction == PassengerStopAction.Attend)
                                        {
                                            if (_attendanceRecorded.Contains(action.LegActionId) == false)
                                            {
                                                _attendanceRecorded.Add(action.LegActionId);
                                            }
                                        }
                                    }
                                }

                                action.OnLegActionStatusChanged += new LegActionEvent(ManifestLegActionStatusChanged);
                            }
                        }
                    }
                }
            }
            else
            {
                InitialisePassengers();
            }
        }

        /// <summary>
        /// Updates are started but not awaited. A user-created leg row not stored yet is inserted
        /// and waited on, so its row id is set before the next save updates it.
        /// </summary>
        public override void SaveJob()
        {
            base.SaveJob();

            // Profile and job ids are stamped on every save, so the rows always follow the job's
            // current ids.
            int profileId = ProfileId;
            foreach (UserCreatedLegsData legsData in _userCreatedLegs)
            {
                legsData.ProfileId = profileId;
                legsData.JobId = JobDataId;
                if (legsData.Id > 0)
                {
                    Database.GetConnection().UpdateAsync(legsData);
                }
                else
                {
                    // The insert is waited on so the row gets its id. The next save then takes the
                    // update branch instead of inserting a duplicate row.
                    Database.GetConnection().InsertAsync(legsData).Wait();
                }
            }

            _passengerJobData.ProfileId = profileId;
            _passengerJobData.JobId = JobDataId;
            if (_passengerJobData.Id <= 0)
            {
                Database.GetConnection().InsertAsync(_passengerJobData);
            }
            else
            {
                Database.GetConnection().UpdateAsync(_passengerJobData);
            }
        }

		/// <summary>
		/// Clears both list maps and asks FindList for the stop list and every passenger and
		/// organisation list the job mentions. Lists can be named at job level, on stop legs, and
		/// on individual stop actions. Each id is requested once. GenericListAdded is the callback
		/// that later fills or refreshes entries. The three update events fire at the end, even if
		/// some lists are still missing.
		/// </summary>
		public override void GetLists()
        {
            _log.Debug("Finding Generic lists");
			
			_passengerLists.Clear();
            _organisationLists.Clear();
            PassengerJob job = (PassengerJob)Job;
            _stopsList = FindList(job.PassengerStopListId, GenericListAdded);
            foreach (PassengerListItem listItem in job.PassengerLists)
            {
                if (_passengerLists.ContainsKey(listItem.PassengerListId) == false)
                {
                    IList theList = FindList(listItem.PassengerListId, GenericListAdded);
                    _log.DebugFormat("Add passenger list {0} v{1}", listItem.PassengerListId.Id, listItem.PassengerListId.Version);
                    _passengerLists.Add(listItem.PassengerListId, theList);
                }
                if (_organisationLists.ContainsKey(listItem.OrganisationListId) == false)
                {
                    IList theirList = FindList(listItem.OrganisationListId, GenericListAdded);
                    _organisationLists.Add(listItem.OrganisationListId, theirList);
                }
            }
            // Leg-level and action-level ids are added only when the job-level pass has not
            // already seen them, so the first source to name an id wins the log message.
            foreach (ILeg leg in (Job)job)
            {
                PassengerStopLeg stopLeg = leg as PassengerStopLeg;
                if (stopLeg != null)
                {
                    foreach (PassengerListItem listItem in stopLeg.PassengerLists)
                    {
                        if (_passengerLists.ContainsKey(listItem.PassengerListId) == false)
                        {
                            IList theList = FindList(listItem.PassengerListId, GenericListAdded);
                            _log.DebugFormat("Add passenger list from leg {0} v{1}", listItem.PassengerListId.Id, listItem.PassengerListId.Version);
                            _passengerLists.Add(listItem.PassengerListId, theList);
                        }
                        if (_organisationLists.ContainsKey(listItem.OrganisationListId) == false)
                        {
                            IList theirList = FindList(listItem.OrganisationListId, GenericListAdded);
                            _organisationLists.Add(listItem.OrganisationListId, theirList);
                        }
                    }
                }
                foreach(ILegAction action in leg)
                {
                    PassengerStopLegAction stopAction = action as PassengerStopLegAction;
                    if (stopAction != null)
                    {
                        if (_passengerLists.ContainsKey(stopAction.PassengerListId) == false)
                        {
                            IList theList = FindList(stopAction.PassengerListId, GenericListAdded);
                            _log.DebugFormat("Add passenger list from legAction {0} v{1}", stopAction.PassengerListId.Id, stopAction.PassengerListId.Version);
                            _passengerLists.Add(stopAction.PassengerListId, theList);
                        }
                        if (_organisationLists.ContainsKey(stopAction.OrganisationListId) == false)
                        {
                            IList theirList = FindList(stopAction.OrganisationListId, GenericListAdded);
                            _organisationLists.Add(stopAction.OrganisationListId, theirList);
                        }
                    }
                }
            }

            if (OnStopListUpdated != null)
            {
                OnStopListUpdated(this);
            }
            if (OnPassengerListUpdated != null)
            {
                OnPassengerListUpdated(this);
            }
            if (OnOrganisationListUpdated != null)
            {
                OnOrganisationListUpdated(this);
            }
        }
        
        /// <summary>
        /// Works as a running check across many jobs through the ref flag. If an earlier job
        /// already set it, this returns at once. Otherwise it sets the flag when the id is the stop
        /// list or any passenger or organisation list named by the job, a stop leg or a stop
        /// action.
        /// </summary>
        public override void IsListUsed(ListId listId, ref bool isBeingUsed)
        {
            if (isBeingUsed == true)
            {
                return;
            }

            PassengerJob job = (PassengerJob)Job;
            if (job.PassengerStopListId.Equals(listId))
            {
                isBeingUsed = true;
                return;
            }
            foreach (PassengerListItem listItem in job.PassengerLists)
            {
                if (listItem.PassengerListId.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
                if (listItem.OrganisationListId.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
            }
            foreach (ILeg leg in (Job)job)
            {
                PassengerStopLeg stopLeg = leg as PassengerStopLeg;
                if (stopLeg != null)
                {
                    foreach (PassengerListItem listItem in stopLeg.PassengerLists)
                    {
                        if (listItem.PassengerListId.Equals(listId))
                        {
                            isBeingUsed = true;
                            return;
                        }
                        if (listItem.OrganisationListId.Equals(listId))
                        {
                            isBeingUsed = true;
                            return;
                        }
                    }
                }
                foreach (ILegAction action in leg)
                {
                    PassengerStopLegAction stopAction = action as PassengerStopLegAction;
                    if (stopAction != null)
                    {
                        if (stopAction.PassengerListId.Equals(listId))
                        {
                            isBeingUsed = true;
                            return;
                        }
                        if (stopAction.OrganisationListId.Equals(listId))
                        {
                            isBeingUsed = true;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A completed leg drops the extra stop waypoint and the next open leg is chosen. A leg
        /// becoming Active makes this the current job if none is set, makes the leg the current
        /// stop and creates its completion actions through the base class.
        /// </summary>
        protected override void LegStatusChanged(ILeg leg)
        {
            base.LegStatusChanged(leg);

            if (leg.IsLegComplete == true)
            {
                if (_stopWaypoint != null)
                {
                    RemoveWaypoint(_stopWaypoint);
                    _stopWaypoint = null;
                }

                FindNextCurrentLeg();

                // After FindNextCurrentLeg, this records the leg as LastStop only when it is still
                // the current stop.
                if (CurrentStop != null &&
                    CurrentStop.LegId == leg.LegId)
                {
                    _lastCompletedStop = CurrentStop;
                }
            }
            else if(leg.Status == LegStatus.Active)
            {
                if (_jobsModel != null && _jobsModel.CurrentJob == null)
                {
                    _jobsModel.CurrentJob = this;
                }
                CurrentStop = leg as PassengerStopLeg;
                CreateCompleteActions(leg);
            }
        }

        /// <summary>
        /// Waypoints are only added while this job is the current job or no job is current.
        /// Completed legs are skipped so finished stops are not offered again.
        /// </summary>
        protected override void AddLegToWaypointsModel(ILeg leg)
        {
            if (_jobsModel != null)
            {
                if (_jobsModel.CurrentJob == null ||
                    (_jobsModel.CurrentJob != null && _jobsModel.CurrentJob.Job.DispatchId == Job.DispatchId))
                {
                    if (leg.Status == LegStatus.Completed)
                    {
                        return;
                    }
                    base.AddLegToWaypointsModel(leg);
                }
            }
        }

        /// <summary>
        /// Any leg can be started regardless of earlier legs, so stops can be served in any order.
        /// </summary>
        protected override bool IsAllPreviousLegsCompleted(ILeg leg)
        {
            return true;
        }

        /// <summary>
        /// Rejects scans that break the configured length limits, where -1 turns off a limit. For
        /// example, with a minimum of 6, a five-character code is released and reported. The scan
        /// is then placed at a stop: inside the current stop's area, inside range of the last
        /// closed stop (which reopens it), at a new stop created at the device position, or at the
        /// nearest leg when stops cannot be created. Finally the scan is added to that stop.
        /// </summary>
        public override void BarCodeReceived(BarCode barCode)
        {
            _log.DebugFormat("job {0} received bar code {1}", Job.DispatchId, barCode.BarCodeString);

            if (_jobsModel.PassengerBarcodeLengthMin > -1 && barCode.BarCodeString.Length < _jobsModel.PassengerBarcodeLengthMin)
            {
                _log.Info(string.Format("Barcode {0} is invalid and will be ignored. " +
                    "Barcode length for a passenger cannot be less than {1}.",
                    barCode.BarCodeString, _jobsModel.PassengerBarcodeLengthMin));
                ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText(string.Format("Invalid Barcode - Length < {0}", _jobsModel.PassengerBarcodeLengthMin), true);
                _jobsModel.BarCodeUsed(barCode);
                return;
            }

            if (_jobsModel.PassengerBarcodeLengthMax > -1 && barCode.BarCodeString.Length > _jobsModel.PassengerBarcodeLengthMax)
            {
                _log.Info(string.Format("Barcode {0} is invalid and will be ignored. " +
                    "Barcode length for a passenger cannot be greater than {1}.",
                    barCode.BarCodeString, _jobsModel.PassengerBarcodeLengthMax));
                ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText(string.Format("Invalid Barcode - Length > {0}", _jobsModel.PassengerBarcodeLengthMax), true);
                _jobsModel.BarCodeUsed(barCode);
                return;
            }

            bool outsideCurrentStop = true;
            if (CurrentStop != null)
            {
                // The scan's own recorded position is tested, not the device's latest fix.
                outsideCurrentStop = _currentStopsArea.InArea(barCode.GpsPosition.Latitude, barCode.GpsPosition.Longitude) == false;
            }
            else
            {
                if (_lastCompletedStop != null)
                {
                    // This range uses only the job's minimum stop distance, not the larger of that
                    // and the stop radius as the CurrentStop setter does.
                    Area lastStopArea = new Area(Utility.CreateCircleLocation(((PassengerJob)Job).MinDistanceBetweenStops, _lastCompletedStop.Location.Latitude, _lastCompletedStop.Location.Longitude), _lastCompletedStop);
                    outsideCurrentStop = lastStopArea.InArea(barCode.GpsPosition.Latitude, barCode.GpsPosition.Longitude) == false;
                    if (outsideCurrentStop == false)
                    {
                        _stopWaypoint = new StopWaypoint(_lastCompletedStop, lastStopArea);
                        AddWaypoint(_stopWaypoint);
                        // Reopening makes the stop current again, so the scan is added to it
                        // below.
                        ReUseStop(_lastCompletedStop);
                        _lastCompletedStop = null;
                    }
                }
            }

            if (outsideCurrentStop == true)
            {
                if (((PassengerJob)Job).CreateManualStops == true)
                {
                    _log.Debug("Creating a new leg");
                    // The new stop is placed at the device's latest fix, while the area checks
                    // above used the position stored with the scan.
                    GpsLocation gpsPosition = GetCurrentGpsPosition();
                    // With no GPS fix, no stop is created. The scan goes to the open stop, or is
                    // rejected if there is none.
                    if (gpsPosition != null)
                    {
                        CreateNewStop(gpsPosition);
                    }
                    else if (CurrentStop == null)
                    {
                        PassengerError(barCode, "Unable to use barcode as no GPS position is available, Please try again.");
                        return;
                    }
                }
                else
                {
                    if (Job.LegsCount == 0)
                    {
                        _log.Debug("manual create = false, and no legs to select, fire error");
                        string errorMessage = "Unable to use barcode as job template has been setup incorrectly, Please contact base.";
                        PassengerError(barCode, errorMessage);
                        // The scan is released and the alert is fired before the exception is
                        // thrown, so the barcode does not stay pending.
                        throw new Exception(errorMessage);
                    }
                    else
                    {
                        _log.Debug("Passenger scan occurred outside stop waypoints. Manual create disabled so assume scan occurred at the closest stop");
                        // The scan is parked here so DriverSelectedLeg can add it after it opens
                        // the chosen leg.
                        _unusedBarCode = barCode;
                        GpsLocation gpsPosition = barCode.GpsPosition;
                        PassengerStopLeg closestLeg = null;
                        double closestDistance = 0.0;
                        // Linear nearest-leg search from the scan position. For example, distances
                        // of 120, 40 and 300 pick the second leg. Ties keep the earlier leg, and
                        // each leg is cast to PassengerStopLeg.
                        foreach (PassengerStopLeg leg in Job)
                        {
                            if (closestLeg == null)
                            {
                                closestLeg = leg;
                                closestDistance = Utility.DistanceBetweenPoints(gpsPosition.Latitude, gpsPosition.Longitude, leg.Location.Latitude, leg.Location.Longitude);
                            }
                            else
                            {
                                double dist = Utility.DistanceBetweenPoints(gpsPosition.Latitude, gpsPosition.Longitude, leg.Location.Latitude, leg.Location.Longitude);
                                if (dist < closestDistance)
                                {
                                    closestLeg = leg;
                                    closestDistance = dist;
                                }
                            }
                        }
                        _log.Debug(string.Format("Barcode assigned to leg number {0}", closestLeg.LegNumber));
                        DriverSelectedLeg(closestLeg);
                        return;
                    }
                }
            }

            AddBarCodeToLeg(barCode);
        }

        /// <summary>
        /// On completion, stops listening for current-job changes and reports the new job status to
        /// the "Mcc" comms service.
        /// </summary>
        protected override void JobStatusChanged(IJob job)
        {
            base.JobStatusChanged(job);
            if (job.Status == JobStatus.Completed)
            {
                _jobsModel.OnCurrentJobChanged -= new JobsModel.JobsModelEvent(CurrentJobChanged);
                ((InterfaceCommsService)ServicesList.Instance["Mcc"]).DataHandler.SendJobStatusChanged(job.DispatchId, job.Status);
            }
        }

        /// <summary>
        /// Moves records from a temporary leg id to the id now assigned. The user-created record is
        /// renamed or, if absent, created, and on-board passengers that boarded on the old id
        /// follow it.
        /// </summary>
        public override void UpdateLegId(int oldId, ILeg leg)
        {
            base.UpdateLegId(oldId, leg);

            UserCreatedLegsData ucld = _userCreatedLegs.FirstOrDefault(ucl => ucl.UserCreatedLegId == oldId);
            if (ucld != null)
            {
                ucld.UserCreatedLegId = leg.LegId;
            }
            else
            {
                _userCreatedLegs.Add(new UserCreatedLegsData()
                {
                    UserCreatedLegId = leg.LegId
                });
            }

            foreach (CurrentPassenger passenger in _currentPassengers)
            {
                if (passenger.LegId == oldId)
                {
                    passenger.LegId = leg.LegId;
                }
            }
        }

        /// <summary>
        /// Carries runtime state from the instance being replaced onto this one. Legs are looked up
        /// again by id in the new Job, so stored references point at the new leg objects. Areas are
        /// rebuilt from the old locations. Counters, the parked scan, the user-created leg list and
        /// the manual-arrive flag are taken over as the same objects.
        /// </summary>
        public override void UpdateJobState(ShellJob oldJob)
        {
            base.UpdateJobState(oldJob);
            ShellPassengerJob oldPassengerJob = oldJob as ShellPassengerJob;
            if (oldPassengerJob != null)
            {
                // Non-manifest jobs rebuild the on-board list from the new job's recorded actions.
                if (oldPassengerJob.PassengerManifestJob == false)
                {
                    InitialisePassengers();
                }
                if (oldPassengerJob._currentStop != null)
                {
                    _currentStop = Job.GetLegWithId(oldPassengerJob._currentStop.LegId) as PassengerStopLeg;
                    _currentStopsArea = new Area(oldPassengerJob._currentStopsArea.Location, _currentStop);
                }
                if (oldPassengerJob._lastCompletedStop != null)
                {
                    _lastCompletedStop = Job.GetLegWithId(oldPassengerJob._lastCompletedStop.LegId) as PassengerStopLeg;
                }
                _passengerJobData = oldPassengerJob._passengerJobData;
                _unusedBarCode = oldPassengerJob._unusedBarCode;
                _userCreatedLegs = oldPassengerJob._userCreatedLegs;
                _manualArrive = oldPassengerJob._manualArrive;
                if (oldPassengerJob._stopWaypoint != null)
                {
                    ILeg leg = Job.GetLegWithId(oldPassengerJob._stopWaypoint.Leg.LegId);
                    Area area = new Area(oldPassengerJob._stopWaypoint.ArrivedArea.Location, leg);
                    _stopWaypoint = new StopWaypoint(leg, area);
                }
                // Lists already held may now match passengers that were boarded by barcode alone.
                foreach (List list in _passengerLists.Values)
                {
                    if (list != null)
                    {
                        // check if any passenger info needs updating from new list
                        UpdatePassengerFromList(list);
                    }
                }
            }

        }

        public override void RemoveJobEvents()
        {
            base.RemoveJobEvents();
            // Detaches the handler added in the constructor. Delegate equality lets a new delegate
            // built on the same method remove it.
            _jobsModel.OnCurrentJobChanged -= new JobsModel.JobsModelEvent(CurrentJobChanged);
        }

        #endregion // Methods

        #region UIMethods

        /// <summary>
        /// Exact lookup on id and version, with no fallback to a version -1 placeholder key.
        /// </summary>
        public IList GetPassengerList(ListId listId)
        {
            if (_passengerLists.ContainsKey(listId))
            {
                return _passengerLists[listId];
            }
            return null;
        }

        public IList GetPassengerList(int listId)
        {
            // Matches on id only and ignores the version. Null entries in the dictionary are
            // skipped.
            return _passengerLists.Values.FirstOrDefault(p => p != null && p.Id.Id == listId);
        }

        public IList GetOrganisationList(ListId listId)
        {
            if (_organisationLists.ContainsKey(listId))
            {
                return _organisationLists[listId];
            }
            return null;
        }

        /// <summary>
        /// Closes any open stop first, so it becomes LastStop. The new leg is numbered with the leg
        /// count before it is added, so a job with 3 legs gets "Stop 3". The address stays
        /// "Unknown" until the lookup calls AddressFound. The leg is recorded as user-created so
        /// SaveJob stores it. It becomes the current stop last, so its area is built from the
        /// location set here.
        /// </summary>
        public void CreateNewStop(GpsLocation gpsPosition)
        {
            if (CurrentStop != null)
            {
                CompleteCurrentStop();
            }

            PassengerStopLeg newStop = new PassengerStopLeg();
            newStop.DispatchId = Job.DispatchId;
            newStop.LegId = _jobsModel.NewJobItemId;
            newStop.LegNumber = Job.LegsCount;
            // The new leg starts Active, since the driver is at it when it is created.
            newStop.Status = LegStatus.Active;
            newStop.PassengerStopId = -1;

            LegLocation location = new LegLocation();
            location.Name = string.Format("Stop {0}", newStop.LegNumber);
            location.Address = "Unknown";
            IAddressLookUp addressLookup = ServiceContainer.Resolve<IAddressLookUp>();
            if (addressLookup != null)
            {
                addressLookup.GetAddress(gpsPosition.Latitude, gpsPosition.Longitude, AddressFound, newStop);
            }

            location.Latitude = gpsPosition.Latitude;
            location.Longitude = gpsPosition.Longitude;
            location.Radius = ((PassengerJob)Job).DefaultRadiusForStop;
            newStop.Location = location;
            
            newStop.Title = location.Name;

            _userCreatedLegs.Add(new UserCreatedLegsData() { UserCreatedLegId = newStop.LegId });

            AddUserCreatedLeg(newStop);
         
            CurrentStop = newStop;
        }

        /// <summary>
        /// Sets LastStop before the status change, so code reacting to the status sees the stop
        /// already recorded as last.
        /// </summary>
        public void CompleteCurrentStop()
        {
            if (CurrentStop != null)
            {
                _lastCompletedStop = CurrentStop;
                CurrentStop.Status = LegStatus.Completed;
            }
        }

        /// <summary>
        /// Marks the stop Represent before adding the action. The empty barcode means the passenger
        /// is keyed by the manual reference.
        /// </summary>
        public void CreateManualBoardAction(string name, string manualRef, string organisationName)
        {
            if (CurrentStop.Status == LegStatus.Active)
            {
                CurrentStop.Status = LegStatus.Represent;
            }
            CreateManualBoardAction(string.Empty, name, manualRef, organisationName);
        }

        public void CreateBoardAction(PersonItem passenger, IList passengerList)
        {
            CreateBoardAction(passenger.Name, passenger.ExternalRef, passenger.ItemId, passengerList.Id);
        }

        /// <summary>
        /// With no open stop, reopens LastStop using the same radius rule as the CurrentStop
        /// setter, and needs LastStop to be set. It then adds a completed Board action at the next
        /// action number. The action is flagged by whether its passenger list belongs to this stop
        /// and to the job, and the passenger is added to the on-board list under the scanned code.
        /// </summary>
        public void CreateBoardAction(string passengerName, string barCode, int passengerId, ListId passengerListId)
        {
            if (CurrentStop == null)
            {
                int stopMinDistance = ((PassengerJob)Job).MinDistanceBetweenStops;
                if (stopMinDistance < _lastCompletedStop.Location.Radius)
                {
                    stopMinDistance = _lastCompletedStop.Location.Radius;
                }
                Area lastStopArea = new Area(Utility.CreateCircleLocation(stopMinDistance, _lastCompletedStop.Location.Latitude, _lastCompletedStop.Location.Longitude), _lastCompletedStop);
                _stopWaypoint = new StopWaypoint(_lastCompletedStop, lastStopArea);
                AddWaypoint(_stopWaypoint);
                ReUseStop(_lastCompletedStop);
                _lastCompletedStop = null;
            }

            if (CurrentStop.Status == LegStatus.Active)
            {
                CurrentStop.Status = LegStatus.Represent;
            }

            _log.DebugFormat("create board action for passenger {0},{1} on leg {2}", passengerName, barCode, _currentStop.LegId);
            // Counts every listed passenger boarded, in addition to the unlisted names drawn
            // through GetNextPassengerNumber.
            _passengerJobData.PassengerNumber++;
            PassengerStopLegAction action = new PassengerStopLegAction();
            action.LegActionId = _jobsModel.NewJobItemId;
            action.LegActionNumber = CurrentStop.ActionsCount;
            action.LegId = CurrentStop.LegId;
            action.PassengerId = passengerId;
            action.PassengerListId = passengerListId;
            action.PassengerStopAction = PassengerStopAction.Board;
            action.Status = LegActionStatus.Completed;
            action.Title = passengerName;
            SetOrganisiationOnAction(action, CurrentStop);

            PassengerStopCompletedLegAction completedAction = new PassengerStopCompletedLegAction();
            completedAction.AutoExternalRef = barCode;
            // These two flags use the current stop's lists and the job's lists, so a passenger
            // from any other list is marked invalid for both.
            completedAction.IsValidPassengerForStop = IsPassengerValidForStop(passengerListId);
            completedAction.IsValidPassengerForStopList = IsPassengerValidForJob(passengerListId);
            completedAction.LegActionId = action.LegActionId;
            completedAction.OrganisationId = action.OrganisationId;
            completedAction.OrganisationListId = action.OrganisationListId;
            completedAction.PassengerId = action.PassengerId;
            completedAction.PassengerListId = action.PassengerListId;
            completedAction.PassengerStopAction = PassengerStopAction.Board;
            completedAction.PassengerStopId = CurrentStop.PassengerStopId;
            if (_stopsList != null)
            {
                completedAction.PassengerStopListId = _stopsList.Id;
            }
            else
            {
                completedAction.PassengerStopListId = new ListId(-1, -1);
            }

            _currentPassengers.Add(new CurrentPassenger(action.LegId, completedAction, completedAction.AutoExternalRef));

            AddUserCreatedLegAction(_currentStop, action, completedAction);

            if (OnPassengerAdded != null)
            {
                OnPassengerAdded(this);
            }
        }

        /// <summary>
        /// Manifest attendance adds only a completed record for an existing planned action, then
        /// saves. It does not create a leg action and does not change the attendance set.
        /// RecordAttendace does that.
        /// </summary>
        public void CreateAttendanceAction(string passengerName, PassengerStopLeg passengerStopLeg,
                                    PassengerStopLegAction passengerStopLegAction,
                                    PassengerStopAction passengerStopAction)
        {
            PassengerStopCompletedLegAction completedAction = new PassengerStopCompletedLegAction();
            completedAction.LegActionId = passengerStopLegAction.LegActionId;
            completedAction.OrganisationId = passengerStopLegAction.OrganisationId;
            completedAction.OrganisationListId = passengerStopLegAction.OrganisationListId;
            completedAction.PassengerId = passengerStopLegAction.PassengerId;
            completedAction.PassengerListId = passengerStopLegAction.PassengerListId;
            completedAction.PassengerStopAction = passengerStopAction;
            completedAction.PassengerStopId = passengerStopLeg.PassengerStopId;
            completedAction.ManualExternalRef = passengerStopLegAction.ExternalReference;
            if (_stopsList != null)
            {
                completedAction.PassengerStopListId = _stopsList.Id;
            }
            else
            {
                completedAction.PassengerStopListId = new ListId(-1, -1);
            }

            passengerStopLeg.CompletedActions.Add(completedAction);

            SaveJob();
        }

        /// <summary>
        /// Reopens LastStop if needed, then finds the first on-board passenger whose external
        /// reference equals the given string. An unknown reference leaves the list unchanged,
        /// although the stop may still be reopened and marked Represent.
        /// </summary>
        public void DisembarkPassenger(string passenger)
        {
            if (CurrentStop == null)
            {
                int stopMinDistance = ((PassengerJob)Job).MinDistanceBetweenStops;
                if (stopMinDistance < _lastCompletedStop.Location.Radius)
                {
                    stopMinDistance = _lastCompletedStop.Location.Radius;
                }

                Area lastStopArea = new Area(Utility.CreateCircleLocation(stopMinDistance, _lastCompletedStop.Location.Latitude, _lastCompletedStop.Location.Longitude), _lastCompletedStop);
                _stopWaypoint = new StopWaypoint(_lastCompletedStop, lastStopArea);
                AddWaypoint(_stopWaypoint);
                ReUseStop(_lastCompletedStop);
                _lastCompletedStop = null;
            }

            if (CurrentStop.Status == LegStatus.Active)
            {
                CurrentStop.Status = LegStatus.Represent;
            }

            CurrentPassenger cp = _currentPassengers.FirstOrDefault(p => p.ExternalRef.Equals(passenger));
            if (cp != null)
            {
                CreateDisembarkAction(cp);
                _currentPassengers.Remove(cp);
            }
        }

        /// <summary>
        /// Any passengers still aboard are disembarked at a stop chosen as follows. With stop
        /// creation on, the last stop is reused if the device is within range, otherwise a new stop
        /// is made; with no GPS fix, no stop is opened. With stop creation off, the last stop is
        /// reopened. The final stop is then closed and the job marked Completed.
        /// </summary>
        public void CompleteJob()
        {
            _log.Debug("Start Complete Job");

            if (_currentPassengers.Count > 0)
            {
                if (CurrentStop == null)
                {
                    if (((PassengerJob)Job).CreateManualStops == true)
                    {
                        _log.Debug("Creating new stop to disembark remaining passengers");
                        GpsLocation gpsPosition = GetCurrentGpsPosition();
                        if (gpsPosition != null)
                        {
                            bool outsideLastStop = true;
                            if (_lastCompletedStop != null)
                            {
                                var lastArea = Utility.CreateCircleLocation(((PassengerJob)Job).MinDistanceBetweenStops, _lastCompletedStop.Location.Latitude, _lastCompletedStop.Location.Longitude);
                                outsideLastStop = lastArea.IsInArea(gpsPosition.Latitude, gpsPosition.Longitude) == false;
                                if (outsideLastStop == false)
                                {
                                    ReUseStop(_lastCompletedStop);
                                    _lastCompletedStop = null;
                                }
                            }

                            if(outsideLastStop == true)
                            {
                                CreateNewStop(gpsPosition);
                            }
                        }
                    }
                    else
                    {
                        _log.Debug("reuse last stop to disembark remaining passengers");
                        ReUseStop(_lastCompletedStop);
                    }
                }

                _log.Debug("start disembark remaining passengers");
                // CreateDisembarkAction leaves _currentPassengers unchanged, so the list is
                // cleared once after the loop.
                foreach (CurrentPassenger cp in _currentPassengers)
                {
                    CreateDisembarkAction(cp);
                }
                _currentPassengers.Clear();
            }

            _log.Debug("Complete last stop");
            CompleteCurrentStop();

            _log.Debug("complete job");
            ((Job)Job).Status = JobStatus.Completed;
        }

        /// <summary>
        /// Manifest jobs track attendance rather than who is on board, so only the last stop is
        /// closed.
        /// </summary>
        public void CompleteManifestJob()
        {
            _log.Debug("Start Complete Passenger Manifest Job");
            
            _log.Debug("Complete last stop");
            CompleteCurrentStop();

            _log.Debug("complete job");
            ((Job)Job).Status = JobStatus.Completed;
        }

        /// <summary>
        /// A completed leg is reopened with a new waypoint. The waypoint is centred on the parked
        /// scan's position using the leg radius if one exists, otherwise it uses the leg's stored
        /// location. An open leg becomes the current stop and is activated if it has not started.
        /// Any parked scan is then cleared before it is added, so a nested call cannot add it
        /// twice.
        /// </summary>
        public void DriverSelectedLeg(PassengerStopLeg leg)
        {
            if (leg.IsLegComplete == true)
            {
                if (_unusedBarCode != null)
                {
                    _stopWaypoint = new StopWaypoint(leg, new Area(Utility.CreateCircleLocation(leg.Location.Radius, _unusedBarCode.GpsPosition.Latitude, _unusedBarCode.GpsPosition.Longitude), this));
                }
                else
                {
                    _stopWaypoint = new StopWaypoint(leg, new Area(leg.Location.Location, this));
                }
                AddWaypoint(_stopWaypoint);

                ReUseStop(leg);
            }
            else
            {
                CurrentStop = leg;
                if (CurrentStop.Status == LegStatus.New || CurrentStop.Status == LegStatus.Unknown)
                {
                    CurrentStop.Status = LegStatus.Active;
                }
            }

            if (_unusedBarCode != null)
            {
                BarCode barCode = _unusedBarCode;
                _unusedBarCode = null;
                AddBarCodeToLeg(barCode);
            }
        }

        /// <summary>
        /// Besides answering the question, this reopens LastStop when the position is within range
        /// of it, so callers change the current stop by asking.
        /// </summary>
        public bool IsWithinStopsArea(GpsLocation gps)
        {
            if (CurrentStop != null)
            {
                return _currentStopsArea.InArea(gps.Latitude, gps.Longitude);
            }
            else if(_lastCompletedStop != null)
            {
                var lastStopArea = Utility.CreateCircleLocation(((PassengerJob)Job).MinDistanceBetweenStops, _lastCompletedStop.Location.Latitude, _lastCompletedStop.Location.Longitude);
                if (lastStopArea.IsInArea(gps.Latitude, gps.Longitude) == true)
                {
                    ReUseStop(_lastCompletedStop);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the leg id has a user-created record, whether it came from CreateNewStop or
        /// UpdateLegId.
        /// </summary>
        public bool IsLegUserCreated(int legId)
        {
            UserCreatedLegsData ucld = _userCreatedLegs.FirstOrDefault(l => l.UserCreatedLegId == legId);
            if (ucld == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the changed leg to base before saving locally.
        /// </summary>
        public void SaveUpdatedLegInfo(ILeg leg)
        {
            ((InterfaceCommsService)ServicesList.Instance["Mcc"]).DataHandler.SendUpdateLegInfo(leg);
            SaveJob();
        }

        public void SaveUpdatedPassengerInfo()
        {
            SaveJob();
        }

        /// <summary>
        /// The flag must be set before arrival, because the CurrentStop setter reads it to centre
        /// the stop area on the device fix.
        /// </summary>
        public void ManualArriveAtLeg(ILeg leg)
        {
            _manualArrive = true;
            ArrivedAtLeg(leg, ArriveTypes.Manual);
        }

        /// <summary>
        /// Ids are added only once, so AttendanceComplete can compare counts directly.
        /// </summary>
        public void RecordAttendace(int legActionId)
        {
            if (_attendanceRecorded.Contains(legActionId) == false)
            {
                _attendanceRecorded.Add(legActionId);
            }
        }

        /// <summary>
        /// Removes the id if present. Unknown ids are ignored.
        /// </summary>
        public void RemoveAttendance(int legActionId)
        {
            _attendanceRecorded.Remove(legActionId);
        }

        /// <summary>
        /// Expects BarCodeRepeated to have set the pending scan and action. A repeat of a Board
        /// means the passenger is aboard, so they are disembarked. A repeat of a Disembark boards
        /// them again, taking the name from the original action on the current stop, or on LastStop
        /// when no stop is open. The scan is released at the end.
        /// </summary>
        public void UseRepeatBarCode()
        {
            BarCode code = _repeatBarCode;
            _repeatBarCode = null;

            if (_repeatPassenger.PassengerStopAction == PassengerStopAction.Board)
            {
                DisembarkPassenger(code.BarCodeString);
            }
            else
            {
                string passengerName = _repeatPassenger.AutoExternalRef;
                if (CurrentStop != null)
                {
                    passengerName = CurrentStop.GetLegActionWithId(_repeatPassenger.LegActionId).Title;
                }
                else
                {
                    passengerName = LastStop.GetLegActionWithId(_repeatPassenger.LegActionId).Title;
                }
                CreateBoardAction(passengerName, _repeatPassenger.AutoExternalRef, _repeatPassenger.PassengerId, _repeatPassenger.PassengerListId);
            }
            _repeatPassenger = null;
            _jobsModel.BarCodeUsed(code);
        }

        /// <summary>
        /// Releases the pending scan without acting on it. A second call does nothing.
        /// </summary>
        public void CancelRepeatBarCode()
        {
            if (_repeatBarCode != null)
            {
                BarCode code = _repeatBarCode;
                _repeatBarCode = null;
                _jobsModel.BarCodeUsed(code);
            }
        }

        #endregion // UIMethods

        #region Logic

        /// <summary>
        /// Callback for each delivered list. A matching stop-list id replaces StopsList. A
        /// passenger list replaces the entry with the exact id, or else a version -1 entry for the
        /// same id, and boarded passengers are then re-matched against it. For example, a list (12,
        /// 4) arriving while only (12, -1) is held is stored under (12, -1). Organisation lists
        /// follow the same rule, but the version -1 path raises no event.
        /// </summary>
        private void GenericListAdded(IList list)
        {
            if (((PassengerJob)Job).PassengerStopListId.Equals(list.Id))
            {
                _stopsList = list;
                if (OnStopListUpdated != null)
                {
                    OnStopListUpdated(this);
                }
            }
            if (_passengerLists.ContainsKey(list.Id) == true)
            {
                _log.DebugFormat("Updating passenger list {0} v{1}", list.Id.Id, list.Id.Version);
                _passengerLists[list.Id] = list;
                UpdatePassengerFromList(list as List);
                if (OnPassengerListUpdated != null)
                {
                    OnPassengerListUpdated(this);
                }
            }
            else
            {
                ListId listId = new ListId(list.Id.Id, -1);
                if (_passengerLists.ContainsKey(listId))
                {
                    _log.DebugFormat("Updating passenger list {0} v-1 with v{1}", list.Id.Id, list.Id.Version);
                    _passengerLists[listId] = list;
                    UpdatePassengerFromList(list as List);
                    if (OnPassengerListUpdated != null)
                    {
                        OnPassengerListUpdated(this);
                    }
                }
            }

            if (_organisationLists.ContainsKey(list.Id) == true)
            {
                _organisationLists[list.Id] = list;
                if (OnOrganisationListUpdated != null)
                {
                    OnOrganisationListUpdated(this);
                }
            }
	        else
	        {
                ListId listId = new ListId(list.Id.Id, -1);
                if (_organisationLists.ContainsKey(listId))
                {
                    _organisationLists[listId] = list;
                }
	        }
        }

        /// <summary>
        /// Sorts the legs, then walks them in order. The first incomplete leg becomes current, and
        /// each completed leg before it becomes LastStop. For example, legs 1 and 2 done and 3 open
        /// give LastStop 2 and current 3. The setter may then overwrite LastStop with the previous
        /// current stop.
        /// </summary>
        private void FindNextCurrentLeg()
        {
            Job.SortLegsOnLegNumber();
            PassengerStopLeg nextCurrentStop = null;
            foreach (PassengerStopLeg leg in Job)
            {
                if (leg.IsLegComplete == false)
                {
                    nextCurrentStop = leg;
                    break;
                }
                _lastCompletedStop = leg;
            }
            CurrentStop = nextCurrentStop;
        }

        /// <summary>
        /// Adds this job's leg waypoints when it is the current job or none is current, and removes
        /// them otherwise. Errors are only logged so the event raiser is not interrupted.
        /// </summary>
        private void CurrentJobChanged(JobsModel jobsModel)
        {
            try
            {
                if (_jobsModel.CurrentJob == null ||
                   (_jobsModel.CurrentJob != null && _jobsModel.CurrentJob.Job.DispatchId == Job.DispatchId))
                {
                    foreach (ILeg leg in Job)
                    {
                        AddLegToWaypointsModel(leg);
                    }
                }
                else
                {
                    RemoveLegsFromWaypointsModel();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        /// <summary>
        /// Replays finished actions leg by leg in stored order. A Board adds a passenger keyed by
        /// the auto reference, or by the manual reference when the auto one is empty. A Disembark
        /// removes the first passenger matching either reference. For example, A boards at leg 1
        /// and leaves at leg 2, so A is not aboard afterwards.
        /// </summary>
        private void InitialisePassengers()
        {
            _currentPassengers.Clear();
            foreach (ILeg leg in Job)
            {
                foreach (ILegAction legAction in leg)
                {
                    if (legAction.Status == LegActionStatus.Completed ||
                        legAction.Status == LegActionStatus.Represent)
                    {
                        PassengerStopCompletedLegAction action = leg.GetCompletedLegActionWithId(legAction.LegActionId) as PassengerStopCompletedLegAction;
                        if (action != null)
                        {
                            if (action.PassengerStopAction == PassengerStopAction.Board)
                            {
                                if (action.AutoExternalRef != null && action.AutoExternalRef.Length > 0)
                                {
                                    _currentPassengers.Add(new CurrentPassenger(leg.LegId, action, action.AutoExternalRef));
                                }
                                else
                                {
                                    _currentPassengers.Add(new CurrentPassenger(leg.LegId, action, action.ManualExternalRef));
                                }
                            }
                            else if (action.PassengerStopAction == PassengerStopAction.Disembark)
                            {
                                CurrentPassenger cp = _currentPassengers.FirstOrDefault(p => p.ExternalRef.Equals(action.AutoExternalRef) || p.ExternalRef.Equals(action.ManualExternalRef));
                                if (cp != null)
                                {
                                    _currentPassengers.Remove(cp);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a Board for a passenger not found in any list. The passenger, list and
        /// organisation ids are -1, and both validity flags are false. The on-board key is the
        /// barcode when given, else the manual reference.
        /// </summary>
        private void CreateManualBoardAction(string barCode, string name, string manualRef, string organisationName)
        {
            _log.DebugFormat("create manual board action for passenger {0},{1} on leg {2}", name, manualRef, _currentStop.LegId);
            PassengerStopLegAction action = new PassengerStopLegAction();
            action.LegActionId = _jobsModel.NewJobItemId;
            action.LegActionNumber = CurrentStop.ActionsCount;
            action.LegId = CurrentStop.LegId;
            action.OrganisationId = -1;
            action.OrganisationListId = new ListId(-1, -1);
            action.PassengerId = -1;
            action.PassengerListId = new ListId(-1, -1);
            action.PassengerStopAction = PassengerStopAction.Board;
            action.Status = LegActionStatus.Completed;
            action.Title = name;

            PassengerStopCompletedLegAction completedAction = new PassengerStopCompletedLegAction();
            completedAction.AutoExternalRef = barCode;
            completedAction.IsValidPassengerForStop = false;
            completedAction.IsValidPassengerForStopList = false;
            completedAction.LegActionId = action.LegActionId;
            completedAction.ManualExternalRef = manualRef;
            completedAction.ManualOrganisationName = organisationName;
            completedAction.ManualPassengerName = action.Title;
            completedAction.OrganisationId = action.OrganisationId;
            completedAction.OrganisationListId = action.OrganisationListId;
            completedAction.PassengerId = action.PassengerId;
            completedAction.PassengerListId = action.PassengerListId;
            completedAction.PassengerStopAction = PassengerStopAction.Board;
            completedAction.PassengerStopId = CurrentStop.PassengerStopId;
            if (_stopsList != null)
            {
                completedAction.PassengerStopListId = _stopsList.Id;
            }
            else
            {
                completedAction.PassengerStopListId = new ListId(-1, -1);
            }

            if (completedAction.AutoExternalRef != null && completedAction.AutoExternalRef.Length > 0)
            {
                _currentPassengers.Add(new CurrentPassenger(action.LegId, completedAction, completedAction.AutoExternalRef));
            }
            else
            {
                _currentPassengers.Add(new CurrentPassenger(action.LegId, completedAction, completedAction.ManualExternalRef));
            }

            AddUserCreatedLegAction(_currentStop, action, completedAction);

            if (OnPassengerAdded != null)
            {
                OnPassengerAdded(this);
            }
        }

        /// <summary>
        /// Mirrors the passenger's Board action into a Disembark at the current stop, copying ids,
        /// references and manual details. It adds to the leg only and does not remove the passenger
        /// from _currentPassengers. Callers do that.
        /// </summary>
        private void CreateDisembarkAction(CurrentPassenger passenger)
        {
            _log.DebugFormat("create disembark action for passenger {0},{2} on leg {1}", passenger.Action.AutoExternalRef, _currentStop.LegId, passenger.Action.ManualExternalRef);
            PassengerStopCompletedLegAction action = passenger.Action;
            PassengerStopLegAction la = new PassengerStopLegAction();
            la.LegActionId = _jobsModel.NewJobItemId;
            la.LegActionNumber = CurrentStop.ActionsCount;
            la.LegId = CurrentStop.LegId;
            la.OrganisationId = action.OrganisationId;
            la.OrganisationListId = action.OrganisationListId;
            la.PassengerId = action.PassengerId;
            la.PassengerListId = action.PassengerListId;
            la.PassengerStopAction = PassengerStopAction.Disembark;
            la.Status = LegActionStatus.Completed;
            // Reuses the Board action's title. If looking it up on the boarding leg throws, the
            // title falls back to the auto reference or the manual name.
            try
            {
                // return the same title as the board action title
                ILeg leg = Job.GetLegWithId(passenger.LegId);
                la.Title = leg.GetLegActionWithId(action.LegActionId).Title;
            }
            catch
            {
                if (action.AutoExternalRef != null && action.AutoExternalRef.Length > 0)
                {
                    la.Title = action.AutoExternalRef;
                }
                else
                {
                    la.Title = action.ManualPassengerName;
                }
            }

            PassengerStopCompletedLegAction ca = new PassengerStopCompletedLegAction();
            ca.AutoExternalRef = action.AutoExternalRef;
            ca.IsValidPassengerForStop = IsPassengerValidForStop(la.PassengerListId);
            ca.IsValidPassengerForStopList = IsPassengerValidForJob(la.PassengerListId);
            ca.LegActionId = la.LegActionId;
            ca.ManualExternalRef = action.ManualExternalRef;
            ca.ManualOrganisationName = action.ManualOrganisationName;
            ca.ManualPassengerName = action.ManualPassengerName;
            ca.OrganisationId = action.OrganisationId;
            ca.OrganisationListId = action.OrganisationListId;
            ca.PassengerId = action.PassengerId;
            ca.PassengerListId = action.PassengerListId;
            ca.PassengerStopAction = PassengerStopAction.Disembark;
            ca.PassengerStopId = CurrentStop.PassengerStopId;
            if (_stopsList != null)
            {
                ca.PassengerStopListId = _stopsList.Id;
            }
            else
            {
                ca.PassengerStopListId = new ListId(-1, -1);
            }

            AddUserCreatedLegAction(_currentStop, la, ca);

            if (OnPassengerAdded != null)
            {
                OnPassengerAdded(this);
            }
        }

        /// <summary>
        /// Reads CurrentStop's lists, so it needs an open stop.
        /// </summary>
        private bool IsPassengerValidForStop(ListId passengerListId)
        {
            foreach (PassengerListItem list in CurrentStop.PassengerLists)
            {
                if (passengerListId.Equals(list.PassengerListId))
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsPassengerValidForJob(ListId passengerListId)
        {
            foreach (PassengerListItem list in ((PassengerJob)Job).PassengerLists)
            {
                if (passengerListId.Equals(list.PassengerListId))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// First checks the current stop's completed actions for the same code. If the passenger is
        /// aboard and already boarded here, or not aboard and already left here, the driver is
        /// asked instead of acting. Otherwise an aboard passenger is disembarked. A new one is
        /// boarded from the first passenger list holding that reference, or as an unlisted
        /// passenger. An alert is then raised and the scan is released.
        /// </summary>
        private void AddBarCodeToLeg(BarCode barCode)
        {
            _log.DebugFormat("Adding bar code {0} to leg {1}", barCode.BarCodeString, CurrentStop.LegId);
            CurrentPassenger cp = _currentPassengers.FirstOrDefault(p => p.ExternalRef.Equals(barCode.BarCodeString));
            foreach (PassengerStopCompletedLegAction action in CurrentStop.CompletedActions)
            {
                if (barCode.BarCodeString.Equals(action.AutoExternalRef))
                {
                    // passenger has already swiped their card on the current stop
                    if (cp != null && action.PassengerStopAction == PassengerStopAction.Board)
                    {
                        _log.DebugFormat("repeat bar code {0} on leg {1} fire event to check if disembark required", barCode.BarCodeString, CurrentStop.LegId);
                        BarCodeRepeated(barCode, action);
                        return;
                    }
                    if (cp == null && action.PassengerStopAction == PassengerStopAction.Disembark)
                    {
                        _log.DebugFormat("repeat bar code {0} on leg {1} fire event to check if disembark required", barCode.BarCodeString, CurrentStop.LegId);
                        BarCodeRepeated(barCode, action);
                        return;
                    }
                }
            }

            // The stop is marked Represent before any action is added.
            if (CurrentStop.Status == LegStatus.Active)
            {
                CurrentStop.Status = LegStatus.Represent;
            }

            if (cp != null)
            {
                // disembark passenger
                DisembarkPassenger(barCode.BarCodeString);
            }
            else
            {
                // passenger board
                // check passenger list to find passenger
                PersonItem passenger = null;
                List passengerList = null;
                _log.DebugFormat("passenger list count {0}", _passengerLists.Count);
                // Null list entries are lists not yet delivered and are skipped. The first list
                // containing the reference wins.
                foreach (List list in _passengerLists.Values)
                {
                    if (list != null)
                    {
                        _log.DebugFormat("checking list {0} vers {1} for bar code - item count {2}", list.Id.Id, list.Id.Version, list.ListItems.Count);
                        foreach (PersonItem pi in list)
                        {
                            if (barCode.BarCodeString.Equals(pi.ExternalRef))
                            {
                                passenger = pi;
                                passengerList = list;
                                break;
                            }
                        }
                        if (passenger != null)
                        {
                            break;
                        }
                    }
                }
                if (passenger != null)
                {
                    CreateBoardAction(passenger, passengerList);
                }
                else
                {
                    // Draws the next number, so a stored 7 gives "Ref 7". The scanned code is
                    // passed as both the barcode and the name, and the "Ref" text as the manual
                    // reference.
                    int passengerNumber = GetNextPassengerNumber;
                    string passengerName = string.Format("Ref {0}", passengerNumber);
                    CreateManualBoardAction(barCode.BarCodeString, barCode.BarCodeString, passengerName, string.Empty);
                }
            }
            Alert alert;
            alert = new Alert()
            {
                AlertType = Alert.AlertTypes.PassengerBarCodePassengerAdded,
                ActionFlags = Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.LoginRequired | Alert.AlertActionFlags.ShowAppScreen | Alert.AlertActionFlags.BringToFront
            };
            _jobsModel.FireAlert(alert);
            _jobsModel.BarCodeUsed(barCode);
        }

        /// <summary>
        /// Marks the leg Represent, reports the status to base, and makes it current. Through the
        /// setter, any different open stop is closed and becomes LastStop.
        /// </summary>
        private void ReUseStop(PassengerStopLeg leg)
        {
            leg.Status = LegStatus.Represent;
            ((InterfaceCommsService)ServicesList.Instance["Mcc"]).DataHandler.SendLegStatusChanged(leg);
            CurrentStop = leg;
        }

        /// <summary>
        /// Returns null when the GPS service is not registered or has no last fix yet. Callers must
        /// handle that.
        /// </summary>
        private GpsLocation GetCurrentGpsPosition()
        {
            IGpsService gpsProvider = (IGpsService)ServicesList.Instance["GPS"];
            GpsLocation loc = null;
            if (gpsProvider != null)
            {
                loc = gpsProvider.LastLocation;
            }
            return loc;
        }

        /// <summary>
        /// Looks for actions with no passenger id (-1) that have a scanned reference. If the
        /// reference is in this list, it fills in the passenger, list, title and organisation, and
        /// clears the manual fields. On completed legs the change is also sent to base.
        /// OnPassengerAdded fires even when nothing matched.
        /// </summary>
        private void UpdatePassengerFromList(List list)
        {
            _log.Debug("Check if any Update passenger info need updating");
            foreach (PassengerStopLeg leg in Job)
            {
                foreach (PassengerStopLegAction pa in leg)
                {
                    if (pa.PassengerId == -1)
                    {
                        _log.DebugFormat("No passenger set on leg {0}, legAction {1}, legStatus {2}", leg.LegId, pa.LegActionId, leg.Status);
                        PassengerStopCompletedLegAction ca = leg.GetCompletedLegActionWithId(pa.LegActionId) as PassengerStopCompletedLegAction;
                        if (ca != null && ca.AutoExternalRef != null && ca.AutoExternalRef.Length > 0)
                        {
                            PersonItem foundPerson = null;
                            List foundGenericList = null;
                            foreach (PersonItem person in list)
                            {
                                if (ca.AutoExternalRef.Equals(person.ExternalRef))
                                {
                                    foundPerson = person;
                                    foundGenericList = list;
                                    break;
                                }
                            }
                            if (foundPerson != null)
                            {
                                _log.DebugFormat("matched to passenger {0}, id {1}", foundPerson.Name, foundPerson.ItemId);
                                pa.PassengerId = foundPerson.ItemId;
                                pa.PassengerListId = foundGenericList.Id;
                                pa.Title = foundPerson.Name;
                                SetOrganisiationOnAction(pa, leg);
                                ca.OrganisationId = pa.OrganisationId;
                                ca.OrganisationListId = pa.OrganisationListId;
                                ca.PassengerId = pa.PassengerId;
                                ca.PassengerListId = pa.PassengerListId;
                                ca.ManualPassengerName = string.Empty;
                                ca.ManualExternalRef = string.Empty;
                                ca.ManualOrganisationName = string.Empty;
                                if (leg.IsLegComplete == true)
                                {
                                    _log.Debug("sending Update to base");
                                    ((InterfaceCommsService)ServicesList.Instance["Mcc"]).DataHandler.SendUpdateLegAction(Job.DispatchId, pa, ca);
                                }
                            }
                        }
                    }
                }
            }
            if (OnPassengerAdded != null)
            {
                OnPassengerAdded(this);
            }
        }

        /// <summary>
        /// Takes the organisation from the leg's list entries that match the action's passenger
        /// list, and falls back to the job's entries. The loops do not break, so the last match
        /// wins. With no match, the action keeps its existing organisation values.
        /// </summary>
        private void SetOrganisiationOnAction(PassengerStopLegAction action, PassengerStopLeg leg)
        {
            bool foundOrgListId = false;
            foreach (PassengerListItem pli in leg.PassengerLists)
            {
                if (action.PassengerListId.Equals(pli.PassengerListId))
                {
                    foundOrgListId = true;
                    action.OrganisationId = pli.OrganisationId;
                    action.OrganisationListId = pli.OrganisationListId;
                }
            }
            if (foundOrgListId == false)
            {
                foreach (PassengerListItem pli in ((PassengerJob)Job).PassengerLists)
                {
                    if (action.PassengerListId.Equals(pli.PassengerListId))
                    {
                        foundOrgListId = true;
                        action.OrganisationId = pli.OrganisationId;
                        action.OrganisationListId = pli.OrganisationListId;
                    }
                }
            }
        }

        /// <summary>
        /// When a manifest action reaches Represent, its completed record is sent to base with -1
        /// as the last argument. The base status handling then runs. Failures are logged at debug
        /// level and not rethrown.
        /// </summary>
        private void ManifestLegActionStatusChanged(ILegAction legAction)
        {
            try
            {
                if (legAction.Status == LegActionStatus.Represent)
                {
                    IMccDataHandler dataHandler = ((InterfaceCommsService)ServicesList.Instance["Mcc"]).DataHandler;
                    ICompetedAction completeAction = Job.GetLegWithId(legAction.LegId).GetCompletedLegActionWithId(legAction.LegActionId);

                    dataHandler.SendLegActionCompleted(completeAction, Job.DispatchId, -1);
                }

                LegActionStatusChanged();
            }
            catch (Exception e)
            {
                _log.Debug("Failed to change passenger job leg action status", e);
            }
        }

        /// <summary>
        /// Counts unique passenger action ids across the summary stop legs, so an action listed
        /// twice counts once.
        /// </summary>
        private int GetManifestPassengerCount()
        {
            // Attendance is marked per passenger action, so a passenger appearing at several
            // stops counts once at each.
            List<int> passengers = new List<int>();
            foreach (ILeg leg in SummaryLegs)
            {
                PassengerStopLeg passengerStopLeg = leg as PassengerStopLeg;
                if (passengerStopLeg != null)
                {
                    foreach (PassengerStopLegAction passengerAction in passengerStopLeg)
                    {
                        if (passengers.Contains(passengerAction.LegActionId) == false)
                        {
                            passengers.Add(passengerAction.LegActionId);
                        }
                    }
                }
            }

            return passengers.Count;
        }

        /// <summary>
        /// Stores the looked-up address on the leg, saves it, sends it to base and notifies
        /// listeners. Addresses with more than two lines are cut to the first two joined by a
        /// comma, so "1 High St\nTown\nRegion" becomes "1 High St, Town". Shorter ones are kept
        /// whole.
        /// </summary>
        private void AddressFound(string address, object addressFor)
        {
            Leg leg = addressFor as Leg;
            if (leg != null)
            {
                string[] addrLines = address.Split('\n');
                if (addrLines.Length > 2)
                {
                    ((LegLocation)leg.Location).Address = string.Format("{0}, {1}", addrLines[0], addrLines[1]);
                }
                else
                {
                    ((LegLocation)leg.Location).Address = address;
                }

                SaveUpdatedLegInfo(leg);

                if (OnAddressLookupFinished != null)
                {
                    OnAddressLookupFinished(leg);
                }
            }
        }

        /// <summary>
        /// Parks the scan and matched action until UseRepeatBarCode or CancelRepeatBarCode. It
        /// raises OnBarCodeRepeat and shows a Yes/No prompt, worded as disembark for a repeated
        /// Board and board otherwise. The name is read from the current stop, so it needs an open
        /// stop.
        /// </summary>
        private void BarCodeRepeated(BarCode barCode, PassengerStopCompletedLegAction action)
        {
            _repeatBarCode = barCode;
            _repeatPassenger = action;

            if (OnBarCodeRepeat != null)
            {
                OnBarCodeRepeat(this);
            }

            string name = CurrentStop.GetLegActionWithId(action.LegActionId).Title;
            string message = action.PassengerStopAction == PassengerStopAction.Board
                ? string.Format("Passenger {0} has already swiped their card at this stop.\nDo you wish to disembark them?", name)
                : string.Format("Passenger {0} has already swiped their card at this stop.\nDo you wish to board them?", name);

            Alert alert;
            alert = new Alert()
            {
                AlertType = Alert.AlertTypes.RepeatBarCode,
                MessageMain = message,
                Buttons = { new Alert.Button(Alert.ButtonTypes.No), new Alert.Button(Alert.ButtonTypes.Yes) },
                AlertData = null,
                ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.LoginRequired | Alert.AlertActionFlags.BringToFront
            };
            _jobsModel.FireAlert(alert);
        }

        /// <summary>
        /// Releases the scan before showing an OK-only error alert, so the barcode does not stay
        /// pending while the message is shown.
        /// </summary>
        private void PassengerError(BarCode barCode, string errorMessage)
        {
            _jobsModel.BarCodeUsed(barCode);
            Alert alert = new Alert()
            {
                AlertType = Alert.AlertTypes.BusPassengerError,
                MessageMain = errorMessage,
                Buttons = { new Alert.Button(Alert.ButtonTypes.Ok) },
                AlertData = null,
                ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.LoginRequired | Alert.AlertActionFlags.BringToFront
            };
            _jobsModel.FireAlert(alert);
        }

        #endregion // Logic
    }
}
