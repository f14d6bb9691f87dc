/*
 * Tracks a bus job's passenger flow: which stop the vehicle is at, which stop was last completed,
 * and how each scanned barcode or manual fare becomes a boarded-passenger action on that stop. The
 * CurrentStop setter is the hub. LegStatusChanged, ReUseStop, CreateNewStop and DriverSelectedLeg
 * all go through it, and it completes the outgoing stop, rebuilds the circular area used to test
 * scan positions, and raises OnCurrentStopChanged. BarCodeReceived uses that area to add a scan to
 * the current stop, reuse the last completed stop, create a new stop, or park the barcode until
 * DriverSelectedLeg is called. Legs created on the device are recorded in _userCreatedLegs,
 * persisted by LoadJob and SaveJob, and re-keyed by UpdateLegId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using SQLite;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Sys.Services;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs
{
    public class ShellBusJob : ShellJob
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ShellBusJob));

        /// <summary>
        /// Handlers receive this job so subscribers can read StopsList, TicketsList or CurrentStop
        /// after the change.
        /// </summary>
        public delegate void BusJobChanged(ShellBusJob job);
        public delegate void PassengerAdded(ShellBusJob job, TicketTypes ticketType, string ticketIdRef, float fare);
        public delegate void LegAddressLookupFinished(ILeg leg);
        public delegate void BusJobDispatchIDChanged(ShellBusJob oldjob, ShellBusJob newJob);

        public event BusJobChanged OnStopListUpdated;
        public event BusJobChanged OnTicketsListUpdated;
        public event BusJobChanged OnCurrentStopChanged;
        public event BusJobChanged OnDriverSelectStop;
        public event PassengerAdded OnPassengerAdded;
        public event LegAddressLookupFinished OnAddressLookupFinished;
        public event BusJobDispatchIDChanged OnBusJobDispatchIDChanged;

        /// <summary>
        /// Filled by GetLists and replaced by GenericListAdded when a matching list arrives later,
        /// so it can be null until then.
        /// </summary>
        private IList _stopsList;
        public IList StopsList { get { return _stopsList;} }

        /// <summary>
        /// Searched by ExternalRef in AddBarCodeToLeg to classify a scan, and by item id when
        /// building tickets and leg actions.
        /// </summary>
        private IList _ticketsList;
        public IList TicketsList { get { return _ticketsList; } }

        #region IActionsProvider
        public override bool AcceptBarCode
        {
            // Always true, so every bar code read can reach BarCodeReceived while this job handles
            // actions.
            get { return true;}
        }

        #endregion
        

        private StopLeg _currentStop;
        /// <summary>
        /// The stop that can be reopened by a scan or position check within MinDistanceBetweenStops
        /// of it. It is cleared once reused from BarCodeReceived.
        /// </summary>
        private StopLeg _lastCompletedStop;

        public StopLeg CurrentStop
        {
            get { return _currentStop; }
            // Private so that every change of stop runs this logic. UpdateJobState writes the
            // fields directly to copy state without completing anything or raising events.
            private set
            {
                if (_currentStop != null)
                {
                    // Only a change to a different leg or to null retires the old stop.
                    // Reassigning the same leg keeps it open and does not overwrite the last
                    // completed stop.
                    if ((value == null) || (_currentStop.LegId != value.LegId))
                    {
                        _lastCompletedStop = _currentStop;
                        if (!_currentStop.IsLegComplete)
                        {
                            _currentStop.Status = LegStatus.Complete;
                        }
                    }
                }
                _currentStop = value;
                if (_currentStop != null)
                {
                    _log.DebugFormat("Leg {0} set as current stop", _currentStop.LegId);
                    
                    // work out area for terminal, but also need to take into account a radius for the stop, if a stop radius
                    // is greater than the min distance then use that instead.
                    int checkRange = ((BusJob)Job).MinDistanceBetweenStops;
                    if (checkRange < _currentStop.Location.Radius)
                    {
                        checkRange = _currentStop.Location.Radius;
                    }

                    // Set by ManualArriveAtLeg and consumed by the first assignment to a non-null
                    // stop. The area is then centred on the live GPS fix, or the stop's
                    // coordinates if none, and a waypoint is added.
                    if (_manualArrive)
                    {
                        _manualArrive = false;
                        GpsLocation gpsPosition = GetCurrentGpsPosition();
                        _currentStopsArea = new Area(Utility.CreateCircleLocation(checkRange, gpsPosition != null ? gpsPosition.Latitude : _currentStop.Location.Latitude, gpsPosition != null ? gpsPosition.Longitude : _currentStop.Location.Longitude), _currentStop);
                        _stopWaypoint = new StopWaypoint(_currentStop, _currentStopsArea);
                        AddWaypoint(_stopWaypoint);
                    }
                    else
                    {
                        // Normal case: the area is centred on the stop's own coordinates, with no
                        // waypoint.
                        _currentStopsArea = new Area(Utility.CreateCircleLocation(checkRange, _currentStop.Location.Latitude, _currentStop.Location.Longitude), _currentStop);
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
            get { return ((BusJob)Job).CreateManualStops; }
        }

        public StopLeg LastStop
        {
            get { return _lastCompletedStop; }
        }

        /// <summary>
        /// Circle that BarCodeReceived and IsWithinStopsArea test positions against. It is null
        /// whenever there is no current stop.
        /// </summary>
        private Area _currentStopsArea;
        private JobsModel _jobsModel;
        /// <summary>
        /// A scan waiting for the driver to choose a leg. It is set in BarCodeReceived and consumed
        /// in DriverSelectedLeg.
        /// </summary>
        private BarCode _unusedBarCode;
        /// <summary>
        /// The single extra navigation waypoint shown for a stop that was reused, selected or
        /// manually arrived at. It is removed when any leg completes.
        /// </summary>
        private StopWaypoint _stopWaypoint;
        /// <summary>
        /// Records the ids of legs created on this device. IsLegUserCreated queries it, and SaveJob
        /// writes each record with the current profile and job ids.
        /// </summary>
        private List<UserCreatedLegsData> _userCreatedLegs;

        #region - Creation Methods -

        /// <summary>
        /// Builds a shell with no job yet. The subscription lets the job add or drop its waypoints
        /// when the current job changes.
        /// </summary>
        public ShellBusJob(JobsModel jobsModel)
        {
            _userCreatedLegs = new List<UserCreatedLegsData>();
            _jobsModel = jobsModel;
            _jobsModel.OnCurrentJobChanged += CurrentJobChanged;
        }

        public ShellBusJob(IJob job, JobsModel jobsModel)
            : base(job)
        {
            _userCreatedLegs = new List<UserCreatedLegsData>();
            _jobsModel = jobsModel;
            _jobsModel.OnCurrentJobChanged += CurrentJobChanged;
            // Waypoints are only pushed when a user is logged in. CurrentJobChanged adds them
            // later otherwise.
            if (IsUserLoggedIn())
            {
                AddLegsToWaypointsModel();
            }
            // Chooses the first incomplete leg as the current stop, which also computes its area.
            FindNextCurrentLeg();
        }

        #endregion - Creation Methods -

        #region - Data Methods -

        public override void LoadJob(JobData jobData)
        {
            // Base loading runs first so that ProfileId and Job are in place for the query and for
            // FindNextCurrentLeg.
            base.LoadJob(jobData);


            // load user created legs
            Task<List<UserCreatedLegsData>> task = Database.GetConnection().Table<UserCreatedLegsData>().Where(c => c.ProfileId == ProfileId && c.JobId == jobData.Id).ToListAsync();
            // Blocks until the query finishes, so the user-created leg list is complete before the
            // current leg is recomputed.
            task.Wait();
            _userCreatedLegs = task.Result;

            FindNextCurrentLeg();
        }

        /// <summary>
        /// Persists the job through the base class, then every user-created leg record, stamping
        /// each with the current profile and job data ids.
        /// </summary>
        public override void SaveJob()
        {
            // save job
            base.SaveJob();

            // save legs
            int profileId = ProfileId;
            foreach (UserCreatedLegsData userCreatedLeg in _userCreatedLegs)
            {
                userCreatedLeg.ProfileId = profileId;
                userCreatedLeg.JobId = JobDataId;
                // A positive Id means the row already exists and is updated. Zero or less means it
                // has not been stored yet and is inserted.
                if (userCreatedLeg.Id > 0)
                {
                    Database.GetConnection().UpdateAsync(userCreatedLeg);
                }
                else
                {
                    Database.GetConnection().InsertAsync(userCreatedLeg).Wait();
                }
            }
        }
      

        #endregion - Data Methods - 

        #region - Generic List Methods -

        public override void GetLists()
        {
            BusJob job = (BusJob)Job;

            _log.DebugFormat("Finding Generic lists - stops {0}v{1}, tickets {2}v{3}", job.StopListId.Id, job.StopListId.Version, job.TicketListId.Id, job.TicketListId.Version);
            // GenericListAdded is passed as the callback so that a list found later replaces the
            // value returned here.
            _stopsList = FindList(job.StopListId, GenericListAdded);
            _ticketsList = FindList(job.TicketListId, GenericListAdded);

            // Both events are raised even if either list is still null, so subscribers must cope
            // with missing lists.
            if (OnStopListUpdated != null)
            {
                OnStopListUpdated(this);
            }
            if (OnTicketsListUpdated != null)
            {
                OnTicketsListUpdated(this);
            }
        }

        /// <summary>
        /// Only ever sets the flag to true and returns at once if it is already true, so one flag
        /// can be passed across many jobs to ask whether any uses the list.
        /// </summary>
        public override void IsListUsed(ListId listId, ref bool isBeingUsed)
        {
            if (isBeingUsed)
            {
                return;
            }

            try
            {
                BusJob job = (BusJob)Job;
                if ((job.StopListId).Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
                if ((job.TicketListId).Equals(listId))
                {
                    isBeingUsed = true;
                }
            }
            catch { }
        }

        #endregion - Generic List Methods -

        #region - Event Methods -

        /// <summary>
        /// Reacts to leg status changes. Completion moves on to the next leg, and Loading makes
        /// that leg the current stop.
        /// </summary>
        protected override void LegStatusChanged(ILeg leg)
        {
            base.LegStatusChanged(leg);
            if (leg.IsLegComplete)
            {
                // remove waypoint if set
                if (_stopWaypoint != null)
                {
                    // The extra waypoint belongs to a visit that has now ended, so it is dropped
                    // before the next leg is chosen.
                    RemoveWaypoint(_stopWaypoint);
                    _stopWaypoint = null;
                }
                
                // leg completed, so find the next leg to go to.
                FindNextCurrentLeg();
               
                // After FindNextCurrentLeg this only matches if the completed leg is still
                // current.
                if ((CurrentStop != null) && (CurrentStop.LegId == leg.LegId))
                {
                    // this was the current stop, as it is complete, set as last stop
                    _lastCompletedStop = CurrentStop;
                }
            }
            else if (leg.Status == LegStatus.Loading)
            {
                if (_jobsModel != null)
                {
                    // A leg starting to load claims the current job slot when no job holds it.
                    if (_jobsModel.CurrentJob == null)
                    {
                        _jobsModel.CurrentJob = this;
                    }
                }
                // A leg that is not a StopLeg gives null, which clears the current stop.
                CurrentStop = leg as StopLeg;
            }
        }

        #endregion - Event Methods -

        #region - Waypoint Methods -

        /// <summary>
        /// Adds a leg's waypoint only when no job is current or the current job has this job's
        /// dispatch id. Completed legs are skipped.
        /// </summary>
        protected override void AddLegToWaypointsModel(ILeg leg)
        {
            if (_jobsModel != null)
            {
                if ((_jobsModel.CurrentJob == null) ||
                    ((_jobsModel.CurrentJob != null) && (_jobsModel.CurrentJob.Job.DispatchId == Job.DispatchId)))
                {
                    // ignore completed leg
                    if (leg.Status == LegStatus.Complete)
                    {
                        return; 
                    }
                    base.AddLegToWaypointsModel(leg);
                }
            }
        }

        /// <summary>
        /// Always true, so a leg can be treated as reachable whatever the state of earlier legs,
        /// and the driver may take stops in any order.
        /// </summary>
        protected override bool IsAllPreviousLegsCompleted(ILeg leg)
        {
            return true;
        }
        #endregion

        #region - IActionsProvider Methods -

        /// <summary>
        /// Chooses where a scanned ticket goes. Inside the current stop's area it goes to that
        /// stop. Within MinDistanceBetweenStops of the last completed stop it reopens that stop.
        /// Otherwise it needs a new or driver-selected stop.
        /// </summary>
        public override void BarCodeReceived(BarCode barCode)
        {
            _log.DebugFormat("job {0} received bar code {1}", Job.DispatchId, barCode.BarCodeString);

            bool createNewStop = true;
            // current stop
            if (CurrentStop != null)
            {
                // The test uses the position carried by the barcode, while a new stop is placed at
                // the GPS service's latest fix.
                createNewStop = !_currentStopsArea.InArea(barCode.GpsPosition.Latitude, barCode.GpsPosition.Longitude);
            }
            else if (_lastCompletedStop != null)
            {
                // A fresh circle with radius MinDistanceBetweenStops is used rather than the
                // stop's own radius, because no current area exists once the stop is complete.
                Area tempArea = new Area(Utility.CreateCircleLocation(((BusJob)Job).MinDistanceBetweenStops, _lastCompletedStop.Location.Latitude, _lastCompletedStop.Location.Longitude), _lastCompletedStop);
                createNewStop = !tempArea.InArea(barCode.GpsPosition.Latitude, barCode.GpsPosition.Longitude);
                if (!createNewStop)
                {
                    // but add a waypoint so driver can see where they went to.
                    _stopWaypoint = new StopWaypoint(_lastCompletedStop, tempArea);
                    AddWaypoint(_stopWaypoint);

                    // Reopens the stop and makes it current, so the scan below is added to it.
                    ReUseStop(_lastCompletedStop);

                    // reset last completed stop
                    _lastCompletedStop = null;
                }
            }

            if (createNewStop)
            {
                if (((BusJob)Job).CreateManualStops)
                {
                    _log.Debug("Creating a new leg");
                    GpsLocation gpsPosition = GetCurrentGpsPosition();
                    if (gpsPosition != null)
                    {
                        CreateNewStop(gpsPosition);
                    }
                    else if (CurrentStop == null)
                    {
                        PassengerError(barCode, "Unable to create a stop as no GPS position is available");
                        return;
                    }
                }
                else
                {
                    // Without manual stop creation the driver must pick an existing leg. With no
                    // legs at all, the barcode is consumed with an error alert and an exception is
                    // thrown to the caller.
                    if (Job.LegsCount == 0)
                    {
                        _log.Debug("manual create = false, and no legs to select, fire error");
                        string error = "Unable to use barcode as job template has been setup incorrectly, Please contact base.";
                        PassengerError(barCode, error);
                        throw new Exception(error);
                    }

                    _log.Debug("fire event for driver to select a leg");
                    // Kept until DriverSelectedLeg is called, which then adds it to the chosen
                    // leg.
                    _unusedBarCode = barCode;
                    if (OnDriverSelectStop != null)
                    {
                        OnDriverSelectStop(this);
                    }
                    Alert alert = new Alert()
                    {
                        AlertType = Alert.AlertTypes.DriverSelectLeg,
                        MessageMain = "New Passenger boarded, please select a leg for this event",
                        Buttons = { new Alert.Button(Alert.ButtonTypes.No), new Alert.Button(Alert.ButtonTypes.Yes) },
                        AlertData = null,
                        ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.LoginRequired | Alert.AlertActionFlags.BringToFront,
                    };
                    _jobsModel.FireAlert(alert);
                    return;
                }
            }

            AddBarCodeToLeg(barCode);
        }

        #endregion

        #region - Stuff -



        /// <summary>
        /// When the job completes it stops following current-job changes and reports the new status
        /// through the "Mcc" comms service.
        /// </summary>
        protected override void JobStatusChanged(IJob job)
        {
            base.JobStatusChanged(job);
            if (job.Status == JobStatus.Completed)
            {
                _jobsModel.OnCurrentJobChanged -= CurrentJobChanged;
                InterfaceCommsService comms = ServicesList.Instance["Mcc"] as InterfaceCommsService;
                comms.DataHandler.SendJobStatusChanged(job.DispatchId, job.Status);
            }
        }

        /// <summary>
        /// Keeps the user-created record in step when a leg's id is replaced. If no record has the
        /// old id, a new one is added, so the leg then counts as user created.
        /// </summary>
        public override void UpdateLegId(int oldId, ILeg leg)
        {
            base.UpdateLegId(oldId, leg);

            // check if user created, and update the id
            UserCreatedLegsData ucl = _userCreatedLegs.FirstOrDefault(l => l.UserCreatedLegId == oldId);
            if (ucl != null)
            {
                ucl.UserCreatedLegId = leg.LegId;
            }
            else
            {
                _userCreatedLegs.Add(new UserCreatedLegsData() { UserCreatedLegId = leg.LegId });
            }
        }

        /// <summary>
        /// Copies runtime state from the shell that wrapped an earlier instance of this job. Stops
        /// and the waypoint leg are re-resolved by leg id so they refer to legs in the new Job.
        /// </summary>
        public override void UpdateJobState(ShellJob oldJob)
        {
            base.UpdateJobState(oldJob);
            
             ShellBusJob oj = oldJob as ShellBusJob;
            if (oj != null)
            {
                // update stops
                if (oj._currentStop != null)
                {
                    _currentStop = Job.GetLegWithId(oj._currentStop.LegId) as StopLeg;
                    // Keeps the old area's circle, and so any manual-arrive centre, but binds it
                    // to the re-resolved leg.
                    _currentStopsArea = new Area(oj._currentStopsArea.Location, _currentStop);
                }
                if (oj._lastCompletedStop != null)
                {
                    _lastCompletedStop = Job.GetLegWithId(oj._lastCompletedStop.LegId) as StopLeg;
                }

                _unusedBarCode = oj._unusedBarCode;
                // The list object is shared with the old shell rather than copied.
                _userCreatedLegs = oj._userCreatedLegs;

                _manualArrive = oj._manualArrive;
                if (oj._stopWaypoint != null)
                {
                    ILeg leg = Job.GetLegWithId(oj._stopWaypoint.Leg.LegId);
                    Area tempArea = new Area(oj._stopWaypoint.ArrivedArea.Location, leg);
                    // The waypoint is rebuilt but not added here, so it is not re-registered
                    // through AddWaypoint.
                    _stopWaypoint = new StopWaypoint(leg, tempArea);
                }
            }
           
        }

        /// <summary>
        /// Also drops the current-job subscription, so the shell stops reacting once its events are
        /// removed.
        /// </summary>
        public override void RemoveJobEvents()
        {
            base.RemoveJobEvents();
            _jobsModel.OnCurrentJobChanged -= CurrentJobChanged;
        }


        #endregion - Stuff -

        #region - bus methods -

        /// <summary>
        /// Called when the driver creates a new stop.
        /// </summary>
        /// <param name="gpsPosition">GPS location of stop.</param>
        public void CreateNewStop(GpsLocation gpsPosition)
        {
            if (CurrentStop != null)
            {
                // if a current stop is already active, then set it to complete
                CompleteCurrentStop();
            }

            // A new stop starts as Arrived and takes the next free item id from the jobs model.
            StopLeg stop = new StopLeg();
            stop.DispatchId = Job.DispatchId;
            stop.LegId = _jobsModel.NewJobItemId;
            // Leg numbers count from zero, so a job with 3 legs gives the new stop number 3 and
            // the name "Stop 3".
            stop.LegNumber = Job.LegsCount;
            stop.Status = LegStatus.Arrived;
            // id's start from 1, so when localy created, it will have a -ve id
            stop.StopId = -1;

            LegLocation stopLocation = new LegLocation();
            stopLocation.Name = string.Format("Stop {0}", stop.LegNumber);
            stopLocation.Address = "Unknown";
            IAddressLookUp addressLookup = ServiceContainer.Resolve<IAddressLookUp>();
            if (addressLookup != null)
            {
                // The lookup runs with the stop as state. AddressFound later replaces "Unknown"
                // and saves the leg.
                addressLookup.GetAddress(gpsPosition.Latitude, gpsPosition.Longitude, AddressFound, stop);
            }
            stopLocation.Latitude = gpsPosition.Latitude;
            stopLocation.Longitude = gpsPosition.Longitude;
            stopLocation.Radius = ((BusJob)Job).DefaultRadiusForStop;
         
            stop.Location = stopLocation;
            stop.Title = stopLocation.Name;
            // Recorded before the leg is added so that IsLegUserCreated already reports true for
            // it.
            _userCreatedLegs.Add(new UserCreatedLegsData() { UserCreatedLegId = stop.LegId });
            AddUserCreatedLeg(stop);

            // Makes the stop current last, which builds its area from the larger of
            // MinDistanceBetweenStops and DefaultRadiusForStop.
            CurrentStop = stop;
        }

        /// <summary>
        /// Marks the current stop complete and remembers it as last completed. The current stop
        /// field itself is not cleared here.
        /// </summary>
        public void CompleteCurrentStop()
        {
            if (CurrentStop != null)
            {
                _lastCompletedStop = CurrentStop;
                CurrentStop.Status = LegStatus.Complete;
            }
        }

        /// <summary>
        /// Completes the active stop before the job so that its final leg status is set first.
        /// </summary>
        public void CompleteJob()
        {
            _log.Debug("Complete last stop");
            CompleteCurrentStop();

            _log.Debug("complete job");
            ((Job)Job).Status = JobStatus.Completed;
        }

        /// <summary>
        /// Finishes a scan that was parked by BarCodeReceived, or handles a driver's manual leg
        /// choice.
        /// </summary>
        public void DriverSelectedLeg(StopLeg leg)
        {
            // A completed leg is reopened. Its waypoint is centred on the parked scan's position
            // with the leg's radius when a scan is waiting, and on the leg's own location
            // otherwise.
            if (leg.IsLegComplete)
            {
                // not an arrived leg, so we have to add a waypoint to the nav
                if (_unusedBarCode != null)
                {
                    _stopWaypoint = new StopWaypoint(leg, new Area(Utility.CreateCircleLocation(leg.Location.Radius, _unusedBarCode.GpsPosition.Latitude, _unusedBarCode.GpsPosition.Longitude), this));
                }
                else
                {
                    _stopWaypoint = new StopWaypoint(leg, new Area(leg.Location.Location, this));
                }
                AddWaypoint(_stopWaypoint);

                // but actually it's just like the last stop was re-used
                ReUseStop(leg);
            }
            else
            {
                CurrentStop = leg;
                // Only Planned or OnRoute legs are moved to Arrived. A leg already further on
                // keeps its status.
                if ((CurrentStop.Status == LegStatus.Planned) ||
                    (CurrentStop.Status == LegStatus.OnRoute))
                {
                    CurrentStop.Status = LegStatus.Arrived;
                }
            }

            if (_unusedBarCode != null)
            {
                BarCode barCode = _unusedBarCode;
                // Cleared before use so the same scan is not applied twice if AddBarCodeToLeg
                // fails.
                _unusedBarCode = null;
                AddBarCodeToLeg(barCode);
            }
        }

        /// <summary>
        /// Answers whether a position belongs to a stop. It may reopen the last completed stop,
        /// within MinDistanceBetweenStops, as a side effect that sends a status change and sets the
        /// current stop.
        /// </summary>
        public bool IsWithinStopsArea(GpsLocation gps)
        {
            if ((CurrentStop != null))
            {
                return _currentStopsArea.InArea(gps.Latitude, gps.Longitude);
            }
            else if ((_lastCompletedStop != null))
            {
                // we do not have a current stop, lets check if the last stop was set to complete
                if (Utility.CreateCircleLocation(((BusJob)Job).MinDistanceBetweenStops, _lastCompletedStop.Location.Latitude, _lastCompletedStop.Location.Longitude).IsInArea(gps.Latitude, gps.Longitude))
                {
                    ReUseStop(_lastCompletedStop);
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Linear search of the user-created records by leg id.
        /// </summary>
        public bool IsLegUserCreated(int legId)
        {
            if (_userCreatedLegs.FirstOrDefault(l => l.UserCreatedLegId == legId) == null)
            {
                return false;
            }
            return true;
        }
       
        /// <summary>
        /// Sends the leg's new details through the "Mcc" comms service, then persists the whole
        /// job.
        /// </summary>
        public void SaveUpdatedLegInfo(ILeg leg)
        {
            InterfaceCommsService comms = ServicesList.Instance["Mcc"] as InterfaceCommsService;
            comms.DataHandler.SendUpdateLegInfo(leg);
            SaveJob();
        }

        public void SaveUpdatedPassengerInfo()
        {
            SaveJob();
        }

        private bool _manualArrive;
        public void ManualArriveAtLeg(ILeg leg)
        {
            // Must be set before ArrivedAtLeg so that the next current-stop assignment centres its
            // area on the live GPS fix.
            _manualArrive = true;
            ArrivedAtLeg(leg, ArriveTypes.ManualArrive);
        }

        /// <summary>
        /// Records a cash passenger as a Single ticket on the current stop, then prints a ticket.
        /// Printing failures are logged and do not undo the passenger.
        /// </summary>
        public void AddManualPassenger(int ticketId, float fare)
        {
            _log.DebugFormat("Adding manual passenger. TicketID: {0}, Fare: {1:0.00}", ticketId, fare);

            // The first passenger moves an Arrived stop to ProgressOpen. Later passengers leave
            // the status alone.
            if (CurrentStop.Status == LegStatus.Arrived)
            {
                CurrentStop.Status = LegStatus.ProgressOpen;
            }

            AddPassenger(ticketId, fare, TicketTypes.Single);
            _log.DebugFormat("passenger added");

            // print ticket
            _log.DebugFormat("print task started. TicketID: {0}, Fare: {1:0.00}", ticketId, fare);

            // build ticket
            PrintDocument printDocument = new PrintDocument();
            BusJob busJob = Job as BusJob;
            if (busJob == null)
            {
                _log.Error("Failed to cast ShellJob to BusJob");
            }

            printDocument.PrintCommands.Add(new LeftAlignOnPrintCommand());
            printDocument.PrintCommands.Add(new NewLinePrintCommand());
            printDocument.PrintCommands.Add(new NewLinePrintCommand());
            printDocument.PrintCommands.Add(new BoldOnPrintCommand());
            printDocument.PrintCommands.Add(new TextPrintCommand(busJob.SingleTicketHeader));
            printDocument.PrintCommands.Add(new BoldOffPrintCommand());
            printDocument.PrintCommands.Add(new NewLinePrintCommand());
            printDocument.PrintCommands.Add(new NewLinePrintCommand());
            // The ticket shows the local time of printing as hours:minutes and day/month/year.
            string time = DateTime.Now.ToString("HH:mm dd/MM/yyyy");
            printDocument.PrintCommands.Add(new TextPrintCommand(time));
            printDocument.PrintCommands.Add(new NewLinePrintCommand());
            
            object model = (ServicesList.Instance["Models"] as IModelList);
            if (model == null)
            {
                _log.Error("Failed to retrieve Models service");
            }

            object status = ((IModelList)model).GetModel("Status") as IStatusModel;
            if (status == null)
            {
                _log.Error("Failed to retrieve Status model");
            }

            string currencyLabel = CurrencyLabel.GetCurrencyLabel(((IStatusModel)status).CurrencySetting);

            // The currency label is prefixed to a two-decimal fare, so a fare of 2.5 prints the
            // label followed by 2.50.
            string fareString = String.Format("{0}{1:0.00}", currencyLabel, fare);
            printDocument.PrintCommands.Add(new TextPrintCommand(fareString));
            printDocument.PrintCommands.Add(new NewLinePrintCommand());

            IListItem item = GetListItem(_ticketsList, ticketId);
            // Falls back to "Unknown" when the ticket id is not in the tickets list or the list
            // has no item for it.
            string short_name = "Unknown";
            if (item != null)
            {
                short_name = item.Name;
            }
            printDocument.PrintCommands.Add(new TextPrintCommand(short_name));

            // The trailing blank lines feed the paper past the printed text.
            printDocument.PrintCommands.Add(new NewLinePrintCommand());
            printDocument.PrintCommands.Add(new NewLinePrintCommand());
            printDocument.PrintCommands.Add(new NewLinePrintCommand());
            printDocument.PrintCommands.Add(new NewLinePrintCommand());
            printDocument.PrintCommands.Add(new NewLinePrintCommand());
            printDocument.PrintCommands.Add(new NewLinePrintCommand());

            try
            {
                printDocument.Print();
            }
            catch (Exception exception)
            {
                _log.Error(String.Format("Failed to print {0} passenger ticket. Fare: {1}", short_name, fareString), exception);
            }
        }

        /// <summary>
        /// Callback from FindList. Lists are matched by list id only, not version, and one list can
        /// match both the stop and ticket ids.
        /// </summary>
        private void GenericListAdded(IList list)
        {
            _log.DebugFormat("List {0}v{1} found", list.Id.Id, list.Id.Version);
            BusJob job = (BusJob)Job;
            if ((job.StopListId).Id.Equals(list.Id.Id))
            {
                _log.Debug("setting list as stops list");
                _stopsList = list;
                if (OnStopListUpdated != null)
                {
                    OnStopListUpdated(this);
                }
            }
            if ((job.TicketListId).Id.Equals(list.Id.Id))
            {
                _log.Debug("setting list as tickets list");
                _ticketsList = list;
                if (OnTicketsListUpdated != null)
                {
                    OnTicketsListUpdated(this);
                }
            }

        }

        /// <summary>
        /// Sorts legs by number and makes the first incomplete one the current stop. Each completed
        /// leg before it becomes last completed, so with legs 0 and 1 complete and leg 2 open, leg
        /// 1 is last completed and leg 2 is current.
        /// </summary>
        private void FindNextCurrentLeg()
        {
            // find the next stop to go to
            StopLeg leg = null;
            Job.SortLegsOnLegNumber();
            // Every leg is cast to StopLeg, so the job is expected to hold only stop legs.
            foreach (StopLeg stop in Job)
            {
                if (!stop.IsLegComplete)
                {
                    leg = stop;
                    break;
                }
                _lastCompletedStop = stop;
            }
            // With every leg complete this is null, which clears the area and raises
            // OnCurrentStopChanged.
            CurrentStop = leg;
        }

        /// <summary>
        /// Shows this job's waypoints while it is, or may become, the current job, and removes them
        /// when another job takes over. Errors are logged, not thrown.
        /// </summary>
        private void CurrentJobChanged(JobsModel jobsModel)
        {
            try
            {
                if ((_jobsModel.CurrentJob == null) ||
                ((_jobsModel.CurrentJob != null) && (_jobsModel.CurrentJob.Job.DispatchId == Job.DispatchId)))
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
        /// Turns a scanned code into a boarded passenger on the current stop. The first 3
        /// characters must equal a ticket item's ExternalRef. Any further characters must be an
        /// 8-character ddMMyyyy start date followed by a count of valid days.
        /// </summary>
        private void AddBarCodeToLeg(BarCode barCode)
        {
            _log.DebugFormat("Adding bar code {0} to leg {1}", barCode.BarCodeString, _currentStop.LegId);
            if (CurrentStop.Status == LegStatus.Arrived)
            {
                CurrentStop.Status = LegStatus.ProgressOpen;
            }

            // first, try to find ticket type
            string ticketTypeString = barCode.BarCodeString.Substring(0, 3);
            IListItem ticketType = null;
            TicketTypes type = TicketTypes.NotSet;

            // ticket type exists
            if (_ticketsList != null)
            {
                foreach (IListItem item in _ticketsList)
                {
                    if (item.ExternalRef.Equals(ticketTypeString))
                    {
                        ticketType = item;
                        // A code of exactly 3 characters stays Prepaid. Longer codes must decode
                        // as a time-period ticket.
                        type = TicketTypes.Prepaid;
                        break;
                    }
                }
            }

            // ticket type not found
            if (ticketType == null)
            {
                PassengerError(barCode, String.Format("Unknown ticket type '{0}'", ticketTypeString));
                return;
            }

            // break string to find date
            if (barCode.BarCodeString.Length > 3)
            {
                // look for start on time period ticket
                try
                {
                    string date = barCode.BarCodeString.Substring(3, 8);
                    // Everything after character 11 is the day count, e.g. a 14-character code
                    // ending in "030" is valid for 30 days from its start date.
                    int validDays = int.Parse(barCode.BarCodeString.Substring(11));
                    DateTime startDate = DateTime.ParseExact(date, "ddMMyyyy", null);
                    DateTime endDate = startDate.AddDays(validDays);
                    DateTime today = DateTime.Today;

                    // check if ticket is valid today
                    if (startDate > today)
                    {
                        PassengerError(barCode, String.Format("Ticket does not start until {0}", startDate.ToString("dd/MM/yy")));
                        return;
                    }
                    // Valid through the end date inclusive, because only a later day is rejected.
                    if (today > endDate)
                    {
                        PassengerError(barCode, String.Format("Ticket expired on {0}", endDate.ToString("dd/MM/yy")));
                        return;
                    }

                    type = TicketTypes.TimePeriod;
                }
                catch 
                {
                    // Too short a date part, a non-numeric day count or an unparseable date all
                    // end here.
                    PassengerError(barCode, "Unable to decode valid period");
                    return;
                }
            }

            // Scanned passengers are recorded with a zero fare.
            AddPassenger(ticketType.ItemId, 0, type);
            _jobsModel.BarCodeUsed(barCode);
            // Confirmation that closes itself with Ok after 2 seconds.
            Alert alert = new Alert()
            {
                AlertType = Alert.AlertTypes.BusBarCodePassengerAdded,
                MessageMain = "Passenger Added",
                Buttons = { new Alert.Button(Alert.ButtonTypes.Ok) },
                AlertData = null,
                MessageScreenTimeoutSeconds = 2,
                MessageScreenTimedout = true,
                MessageScreenTimeoutDefaultButton = Alert.ButtonTypes.Ok,
                ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.LoginRequired | Alert.AlertActionFlags.BringToFront,
            };
            _jobsModel.FireAlert(alert);
        }

        /// <summary>
        /// Reopens a stop as ProgressOpen, reports the change through the "Mcc" comms service, and
        /// makes it current. Through the setter, any different current stop is completed first.
        /// </summary>
        private void ReUseStop(StopLeg leg)
        {
            leg.Status = LegStatus.ProgressOpen;
            InterfaceCommsService comms = ServicesList.Instance["Mcc"] as InterfaceCommsService;
            comms.DataHandler.SendLegStatusChanged(leg);
            CurrentStop = leg;
        }

        /// <summary>
        /// Returns null when the GPS service is not registered or has no last location.
        /// </summary>
        private GpsLocation GetCurrentGpsPosition()
        {
            IGpsService gps = ServicesList.Instance["GPS"] as IGpsService;
            GpsLocation position = null;
            if (gps != null)
            {
                position = gps.LastLocation;
            }
            return position;
        }

        /// <summary>
        /// Adds a completed PassengerBoarded action to the current stop, numbered after its
        /// existing actions. When no ticket list is loaded, the ticket list id is (-1, -1) and the
        /// reference is empty.
        /// </summary>
        private void AddPassenger(int ticketId, float fare, TicketTypes ticketType)
        {
            try
            {
                _log.DebugFormat("AddPassenger {0}, {1}, {2}", ticketId, fare, ticketType);
                LegAction legAction = new LegAction();
                legAction.LegActionId = _jobsModel.NewJobItemId;
                legAction.LegActionNumber = CurrentStop.ActionsCount;
                legAction.LegActionType = LegActionTypes.PassengerBoarded;
                legAction.LegId = CurrentStop.LegId;
                legAction.Status = LegActionStatus.Completed;

                TicketCompletedLegAction completedLegAction = new TicketCompletedLegAction();
                completedLegAction.Fare = fare;
                completedLegAction.LegActionId = legAction.LegActionId;
                completedLegAction.TicketId = ticketId;
                string ticketRef = "";
                if (_ticketsList != null)
                {
                    completedLegAction.TicketListId = _ticketsList.Id;
                    IListItem item = GetListItem(_ticketsList, ticketId);
                    if (item != null)
                    {
                        ticketRef = item.ExternalRef;
                    }
                }
                else
                {
                    completedLegAction.TicketListId = new ListId(-1, -1);
                }
                completedLegAction.TicketType = ticketType;
                _log.Debug("Start add leg action created");
                AddUserCreatedLegAction(_currentStop, legAction, completedLegAction);
                _log.Debug("End add leg action created");

                if (OnPassengerAdded != null)
                {
                    OnPassengerAdded(this, ticketType, ticketRef, fare);
                }

                _log.Debug("Add Passenger event finished");
             }
             catch (Exception ex)
            {
                _log.Error(ex.Message, ex);
                // Logged and rethrown so callers see the failure and no passenger event is raised.
                throw;
            }

        }

        /// <summary>
        /// Callback from the address lookup started in CreateNewStop. The state object is the leg
        /// whose address is being resolved.
        /// </summary>
        private void AddressFound(String address, Object addressFor)
        {
            Leg leg = addressFor as Leg;
            if (leg != null)
            {
                string[] temp = address.Split('\n');
                // Multi-line results are shortened to their first two lines, so "A\nB\nC" becomes
                // "A, B". One or two lines are stored unchanged.
                if (temp.Length > 2)
                {
                    ((LegLocation)leg.Location).Address = string.Format("{0}, {1}", temp[0], temp[1]);
                }
                else
                {
                    ((LegLocation)leg.Location).Address = address;
                }

                // save user created data
                SaveUpdatedLegInfo(leg);
                
                if (OnAddressLookupFinished != null)
                {
                    OnAddressLookupFinished(leg);
                }
            }
        }

        /// <summary>
        /// Marks the barcode as used even on failure, so the same scan is not processed again, then
        /// shows the error to the driver.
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
                ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.LoginRequired | Alert.AlertActionFlags.BringToFront,
            };
            _jobsModel.FireAlert(alert);
        }

        #endregion - bus methods -

        /// <summary>
        /// Only raises OnBusJobDispatchIDChanged with the two shells supplied by the caller.
        /// </summary>
        internal void UpdateJobDispatchID(ShellBusJob oldJob, ShellBusJob newJob)
        {
            if (OnBusJobDispatchIDChanged != null)
            {
                OnBusJobDispatchIDChanged(oldJob, newJob);
            }
        }

    }
}
