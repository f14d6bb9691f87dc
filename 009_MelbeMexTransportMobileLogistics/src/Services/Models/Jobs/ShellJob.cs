using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bin;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Recovery;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Service;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Concrete;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus;
using SQLite;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using IList = MelbeMex.Transport.GenericProtocol.Logistics.Lists.IList;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs
{
    /// <summary>
    /// Wraps a normal job with functionality other than simply parsing a job
    /// </summary>
    public class ShellJob : IEnumerable
    {
        /// <summary>
        /// A shell job event
        /// </summary>
        /// <param name="job">the job that triggered the event</param>
        public delegate void ShellJobEvent(ShellJob job);

        /// <summary>
        /// A shell job event to handle leg events
        /// </summary>
        /// <param name="job">the job that triggered the event</param>
        /// <param name="legId">the leg id</param>
        /// <param name="added">if the leg is new</param>
        public delegate void ShellJobLegEvent(ShellJob job, int legId, bool added);

        /// <summary>
        /// Event fires when a leg is added or deleted from job
        /// </summary>
        public event ShellJobLegEvent OnLegChanged;

        /// <summary>
        /// Event fires when job status changes
        /// </summary>
        public event ShellJobEvent OnJobStatusChanged;

        /// <summary>
        /// Event fires when a leg's status changes
        /// </summary>
        public event ShellJobEvent OnLegStatusChanged;

        /// <summary>
        /// Event fires when the job has been read for the first time by a driver
        /// </summary>
        public event ShellJobEvent OnJobReadByDriver;

        /// <summary>
        /// Event fires when cell coverage changes for this job. This is typically when one of it's
        /// legs are in/out of cell coverage
        /// </summary>
        public event ShellJobEvent OnJobCellChanged;

        /// <summary>
        /// Event fires when the jobs summary legs change. This is typically when a leg status changes
        /// </summary>
        public event ShellJobEvent OnJobSummaryLegsChanged;

        /// <summary>
        /// Event that triggers when a question is answered
        /// </summary>
        public event ShellJobEvent OnQuestionAnswersUpdated;

        private JobData _jobData;
        private IJob _job;
        private ICheckWaypointModel _checkWaypointModel;
        private Dictionary<int, LegWayPoint> _checkWaypoints;
        private bool _jobReadByDriver;
        private bool _signatureStarted;
        private QuestionGroupResultTypes _validationOutput;
        private bool _awaitingNewLeg;
        private List<ILeg> _summaryLegs;
        private IListModel _listModel;
        private Dictionary<string, string> _jobSummaryAdditionalInfo;

        private Dictionary<int, List<Answer>> _legAnswers = new Dictionary<int, List<Answer>>();
        private Dictionary<int, List<PhotoImage>> _legPhotos = new Dictionary<int, List<PhotoImage>>();

        /// <summary>
        /// Create a blank shell job
        /// </summary>
        public ShellJob()
        {
            InitialiseModels();
        }

        /// <summary>
        /// Wrap a job in a shell job
        /// </summary>
        /// <param name="job"></param>
        public ShellJob(IJob job)
        {
            InitialiseModels();

            _job = job;
            _job.OnJobStatusChanged += JobStatusChanged;

            foreach (ILeg leg in _job)
            {
                leg.OnLegStatusChanged += LegStatusChanged;
                _checkWaypoints.Add(leg.LegId, new LegWayPoint(leg));
            }

            // Waypoints are only registered while a user is logged in. LoggedStatusChanged adds or
            // removes them when that changes.
            if (IsUserLoggedIn())
            {
                AddLegsToWaypointsModel();
            }

            UpdateSummaryLegs();
        }

        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ShellJob));

        /// <summary>
        /// Get the models used by the job and hook up their events
        /// </summary>
        private void InitialiseModels()
        {
            IModelList models = ServicesList.Instance["Models"] as IModelList;
            _listModel = models.GetModel("Lists") as IListModel;
            // The list model keeps a reference to this job through this handler until
            // RemoveListModelEvents is called. The timer handler below is never detached.
            _listModel.CheckListBeingUsed += IsListUsed;
            _checkWaypointModel = models.GetModel("CheckWaypoint") as ICheckWaypointModel;
            _checkWaypoints = new Dictionary<int, LegWayPoint>();
            _summaryLegs = new List<ILeg>();
            _jobSummaryAdditionalInfo = new Dictionary<string, string>();
            _legPhotos = new Dictionary<int, List<PhotoImage>>();
            ((BaseModel)_listModel).Timer.ResponseTimedOut += Timer_ResponseTimedOut;
        }

        /// <summary>
        /// Add a leg to the job. If the leg already exists it will be replaced
        /// </summary>
        /// <param name="leg">the leg to add</param>
        public virtual void AddLeg(ILeg leg)
        {
            if (leg.DispatchId == _job.DispatchId)
            {
                ILeg oldLeg = _job.GetLegWithId(leg.LegId);

                // A return rejected items leg replaces the one created on the device
                if (oldLeg == null && leg.LegType == LegTypes.Deliver && ((PalletsDeliveryLeg)leg).IsReturnRejectedItemsLeg)
                {
                    // A return-rejected-items leg made on the device is stored with leg id -1
                    // until the server assigns a real id. When the server copy arrives it replaces
                    // that temporary leg, but only if the -1 leg is also a return-rejected-items
                    // delivery leg.
                    oldLeg = _job.GetLegWithId(-1);

                    if (oldLeg != null)
                    {
                        if (oldLeg.LegType != LegTypes.Deliver || !((PalletsDeliveryLeg)oldLeg).IsReturnRejectedItemsLeg)
                        {
                            oldLeg = null;
                        }
                    }
                }

                if (oldLeg != null)
                {
                    // Set while the old leg is removed and the new one is added, so listeners can
                    // tell a replacement from a real deletion.
                    _awaitingNewLeg = true;
                    oldLeg.OnLegStatusChanged -= LegStatusChanged;
                    // The old leg's waypoint and status handler are detached first, so the
                    // replaced leg raises no more events and leaves no geofence behind.
                    _job.DeleteLeg(oldLeg.LegId);

                    if (_checkWaypoints.ContainsKey(oldLeg.LegId))
                    {
                        _checkWaypointModel.RemoveCheckWaypoint(_checkWaypoints[oldLeg.LegId]);
                        _checkWaypoints.Remove(oldLeg.LegId);
                    }
                }

                _job.AddLeg(leg);
                _awaitingNewLeg = false;

                // Dictionary.Add throws if the id is still present. This holds only because any
                // existing leg with this id was removed above.
                _checkWaypoints.Add(leg.LegId, new LegWayPoint(leg));
                if (IsUserLoggedIn() && !JobNotStarted)
                {
                    AddLegToWaypointsModel(leg);
                }
                leg.OnLegStatusChanged += LegStatusChanged;

                _log.DebugFormat("Adding leg {0} to job {1}", leg.LegId, _job.DispatchId);

                UpdateSummaryLegs();
                SafeLegChanged(leg.LegId, true);
            }
            else
            {
                // The format arguments are swapped so the text reads in order. LegNumber, not
                // LegId, is logged.
                _log.ErrorFormat("Received Add leg for unknown leg {1} in job {0}", _job.DispatchId, leg.LegNumber);
            }
        }

        /// <summary>
        /// Delete a leg from the job. The legs after it are renumbered
        /// </summary>
        /// <param name="legId">the id of the leg to delete</param>
        /// <returns>true if the leg was found and deleted</returns>
        public virtual bool DeleteLeg(int legId)
        {
            ILeg leg = _job.GetLegWithId(legId);

            if (leg != null)
            {
                leg.OnLegStatusChanged -= LegStatusChanged;

                if (_checkWaypoints.ContainsKey(legId))
                {
                    _checkWaypointModel.RemoveCheckWaypoint(_checkWaypoints[legId]);
                    _checkWaypoints.Remove(legId);
                }

                _log.DebugFormat("Deleting leg {0} from job {1}", legId, _job.DispatchId);
                _job.DeleteLeg(legId);

                // Leg numbers stay contiguous after a delete. For example, deleting leg 2 of 1..4
                // turns 3 and 4 into 2 and 3.
                foreach (Leg other in _job)
                {
                    if (other.LegNumber > leg.LegNumber)
                    {
                        other.LegNumber--;
                    }
                }

                UpdateSummaryLegs();
                SafeLegChanged(legId, false);
                return true;
            }

            _log.ErrorFormat("Received delete leg for unknown leg {1} in job {0}", _job.DispatchId, legId);
            return false;
        }

        /// <summary>
        /// Called when a barcode has been scanned with a lens. This will only return barcodes if the
        /// AcceptBarCode property is set to true
        /// </summary>
        /// <param name="barCode">the bar code object that was scanned</param>
        public virtual void BarCodeReceived(BarCode barCode)
        {
        }

        /// <summary>
        /// Update the id of a leg. This will happen when a leg gets an id from the server when created offline
        /// </summary>
        /// <param name="oldId">the original leg id</param>
        /// <param name="leg">the leg from the server</param>
        public virtual void UpdateLegId(int oldId, ILeg leg)
        {
            // Cleanup check points
            if (_checkWaypoints.ContainsKey(oldId))
            {
                _checkWaypointModel.RemoveCheckWaypoint(_checkWaypoints[oldId]);
                _checkWaypoints.Remove(oldId);
            }

            // An entry left under the new id is dropped so the Add below does not throw on a
            // duplicate key.
            if (_checkWaypoints.ContainsKey(leg.LegId))
            {
                _checkWaypoints.Remove(leg.LegId);
            }

            // Add new way points and set expected makes to keep
            _checkWaypoints.Add(leg.LegId, new LegWayPoint(leg));
            // AddLegToWaypointsModel skips Skipped legs and legs whose prerequisites are not
            // complete, so the new waypoint is not always registered.
            AddLegToWaypointsModel(leg);
        }

        /// <summary>
        /// Update the job state from another job. Typically this is to take across the IsJobReadByDriver property
        /// when the job is reset
        /// </summary>
        /// <param name="oldJob">the original job to copy from</param>
        public virtual void UpdateJobState(ShellJob oldJob)
        {
            // Only the read flag is carried over, so a reset job does not send a second read
            // notice.
            _jobReadByDriver = oldJob._jobReadByDriver;
        }

        /// <summary>
        /// Remove any job event listeners. This will typically happen if the job is being reset
        /// </summary>
        public virtual void RemoveJobEvents()
        {
            _job.OnJobStatusChanged -= JobStatusChanged;

            foreach (ILeg leg in _job)
            {
                leg.OnLegStatusChanged -= LegStatusChanged;
            }
        }

        #region List model
        /// <summary>
        /// Remove the list model event. This will typically happen if the job is being reset
        /// </summary>
        public void RemoveListModelEvents()
        {
            _listModel.CheckListBeingUsed -= IsListUsed;
        }

        /// <summary>
        /// Get the list item as id. If the id is not found in the list then the FindItembyItemId doesn't
        /// crash and burn.
        /// </summary>
        /// <param name="list">the list to search thru. Null accepted. Not found will return null</param>
        /// <param name="id">the id to search with</param>
        /// <returns>the item, null otherwised</returns>
        public IListItem GetListItem(IList list, int id)
        {
            if (list != null)
            {
                foreach (IListItem li in list)
                {
                    if (id == li.ItemId)
                    {
                        return li;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Get the lists the job needs
        /// </summary>
        public virtual void GetLists()
        {
        }

        /// <summary>
        /// Called when a list is answers for a job that are still valid. This will prevent
        /// jobs from being deleted while the list it uses for questions on a job is still being used
        /// </summary>
        /// <param name="listId">the list id to be checked if it is still needed</param>
        /// <param name="isBeingUsed">if the list is being used this will be true</param>
        public virtual void IsListUsed(ListId listId, ref bool isBeingUsed)
        {
        }
        #endregion

        #region State checking

        /// <summary>
        /// Sets the output to be driven until the leg is complete
        /// </summary>
        public QuestionGroupResultTypes ValidationOutput
        {
            set { _validationOutput = value; }
        }

        /// <summary>
        /// Gets the wrapped job
        /// </summary>
        public IJob Job
        {
            get { return _job; }
        }

        /// <summary>
        /// Gets the description of the shell job. Typically used for summary fields on widgets
        /// </summary>
        public string Description
        {
            get
            {
                return string.Format("{0}: {1}", _job.Title, _job.JobReference);
            }
        }

        /// <summary>
        /// Get the next leg that needs to be worked on for a job
        /// </summary>
        public ILeg NextLeg
        {
            get
            {
                foreach (ILeg leg in _job)
                {
                    if (!leg.IsLegComplete)
                    {
                        return leg;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Check if the job has been read by the driver
        /// </summary>
        public bool IsJobReadByDriver
        {
            get
            {
                return _jobReadByDriver;
            }
            set
            {
                // Only the first false-to-true change takes effect. The server is told once and
                // the event fires once, and the flag can never be set back to false.
                if (!_jobReadByDriver && value)
                {
                    _jobReadByDriver = value;
                    var commsService = ServicesList.Instance["Mcc"] as InterfaceCommsService;
                    commsService.DataHandler.SendJobReadByDriver(_job.DispatchId);

                    // Inform anything listening that the job has been read
                    if (OnJobReadByDriver != null)
                    {
                        OnJobReadByDriver(this);
                    }
                }
            }
        }

        /// <summary>
        /// Check if the job is awaiting a new leg
        /// </summary>
        public bool AwaitingNewLeg
        {
            get { return _awaitingNewLeg; }
            set { _awaitingNewLeg = value; }
        }

        /// <summary>
        /// If the signature field is started. This will stop some logic from firing
        /// until this is false again when this happens it will perform the logic delayed
        /// </summary>
        public bool AwaitingSignature
        {
            get { return _signatureStarted; }
        }

        /// <summary>
        /// Gets the legs this job should show (some legs are hidden)
        /// </summary>
        public List<ILeg> SummaryLegs
        {
            get { return _summaryLegs; }
        }

        /// <summary>
        /// Gets the next leg that should be attached to a job (this is set on the server)
        /// </summary>
        public int NextLegNumber
        {
            get
            {
                // This is one more than the highest leg number, not the leg count. For legs
                // numbered 1, 2 and 5 it returns 6, and an empty job gives 1.
                int next = 0;

                foreach (ILeg leg in _job)
                {
                    if (leg.LegNumber > next)
                    {
                        next = leg.LegNumber;
                    }
                }

                next = next + 1;
                return next;
            }
        }

        /// <summary>
        /// True if the job wants the barcode scanned while they are at the site
        /// </summary>
        public virtual bool AcceptBarCode
        {
            get { return false; }
        }

        /// <summary>
        /// Get/Set the docket number
        /// </summary>
        public string DocketNumber
        {
            get
            {
                // The placeholder text is only for display. The setter compares against the real
                // docket number, not the placeholder.
                if (_job.CanDriverEditDocketNumber && string.IsNullOrEmpty(_job.DocketNumber))
                {
                    return "<Driver To Enter>";
                }
                return _job.DocketNumber;
            }
            set
            {
                // value.Equals throws if null is assigned. Assigning the current docket number
                // does nothing.
                if (_job.CanDriverEditDocketNumber && !value.Equals(_job.DocketNumber))
                {
                    // Create the completed action
                    JobAction ja = new JobAction();
                    ja.DispatchId = _job.DispatchId;

                    JobsModel jm = (ServicesList.Instance["Models"] as IModelList).GetModel("Jobs") as JobsModel;
                    // The action is numbered with the current JobActionCount, taken before
                    // AddJobAction adds it.
                    ja.JobActionId = jm.NewJobItemId;
                    ja.JobActionNumber = _job.JobActionCount;
                    ja.JobActionType = JobActionTypes.EditDocketNumber;
                    ja.Status = JobActionStatus.Completed;
                    ja.Title = "Edit Docket Number";

                    EditDocketNumberJobCompletedAction completed = new EditDocketNumberJobCompletedAction(ja.JobActionId, _job.DocketNumber, value);

                    // Add it direct to the job and not that tied to the leg
                    AddUserCreatedJobAction(ja, completed);

                    // Now assign it to the job
                    _job.DocketNumber = value;
                }
            }
        }

        /// <summary>
        /// Check if we should use the standard leg filter or the the jobs own. If this is true then the ShellJob will filter the
        /// legs based on the filter on the job model
        /// </summary>
        public virtual bool UseStandardLegFilter
        {
            get { return false; }
        }

        /// <summary>
        /// Any additional info that needs to be shown in the job summary screen
        /// </summary>
        public Dictionary<string, string> JobSummaryAdditionalInfo
        {
            get { return _jobSummaryAdditionalInfo; }
        }

        /// <summary>
        /// Get the last saved answers for a leg
        /// </summary>
        public Dictionary<int, List<Answer>> LegAnswers
        {
            get
            {
                return _legAnswers;
            }
        }

        /// <summary>
        /// Check if the job has a start job action that has not been done yet
        /// </summary>
        public bool JobNotStarted
        {
            get
            {
                IJobAction startJob = GetJobActionWithType(JobActionTypes.StartJob);
                if (startJob != null && startJob.Status == JobActionStatus.NotStarted)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Update the UI with the updated questions
        /// </summary>
        public void QuestionAnswersUpdated()
        {
            if (OnQuestionAnswersUpdated != null)
            {
                OnQuestionAnswersUpdated(this);
            }
        }

        /// <summary>
        /// The database id for job data
        /// </summary>
        protected int JobDataId
        {
            get
            {
                if (_jobData != null)
                {
                    return _jobData.Id;
                }
                // -1 means no database record has been loaded or saved yet.
                return -1;
            }
        }

        /// <summary>
        /// The current profile id that accessing the job
        /// </summary>
        protected int ProfileId
        {
            get
            {
                var currProService = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
                return currProService.CurrentProfileId;
            }
        }

        /// <summary>
        /// Add an image to the database. This will add the image to the collection
        /// in memory of the images for the leg. This way you don't have to hit the database
        /// to get the number of images for any purpose.
        /// </summary>
        /// <param name="legId">the leg id to add the image for</param>
        /// <param name="imageBytes">the image to add</param>
        public void AddPhotoImage(int legId, byte[] imageBytes)
        {
            PhotoImage image = new PhotoImage();
            image.DispatchId = _job.DispatchId;
            image.Image = imageBytes;
            image.Id = -1;
            image.LegId = legId;
            image.ProfileId = ProfileId;

            // Do an insert for the new image
            Database.GetConnection().InsertAsync(image).Wait();

            // Add to legId data
            if (!_legPhotos.ContainsKey(legId))
            {
                // Photos are cached per leg so counts need no database query. The cache must stay
                // in step with the PhotoImage table.
                _legPhotos.Add(image.LegId, new List<PhotoImage>());
            }
            _legPhotos[image.LegId].Add(image);
        }

        /// <summary>
        /// Delete an image off the database
        /// </summary>
        /// <param name="legId">the leg for the image</param>
        /// <param name="image">the image to be deleted</param>
        public void DeletePhotoImage(int legId, PhotoImage image)
        {
            if (_legPhotos.ContainsKey(legId) && _legPhotos[legId].Contains(image))
            {
                _legPhotos[legId].Remove(image);
                // The delete is not awaited. The in-memory list is updated at once, whatever the
                // result of the database call.
                Database.GetConnection().DeleteAsync(image);
            }
        }

        /// <summary>
        /// Get a list of photo's attached to a leg. This is used to get the number of images and any meta data that might need
        /// to be displayed on the screen
        /// </summary>
        /// <param name="legId">the leg id to show images for</param>
        /// <returns>the list of images, don't do anything with the list other than read state from it</returns>
        public List<PhotoImage> GetPhotosForLeg(int legId)
        {
            if (_legPhotos.ContainsKey(legId))
            {
                return _legPhotos[legId];
            }

            // A new empty list is returned when a leg has no photos. Adding to it does not
            // register it in the cache.
            return new List<PhotoImage>();
        }
        #endregion

        #region State changes

        /// <summary>
        /// Remove all the legs of the job from the waypoints
        /// </summary>
        public void RemoveLegsFromWaypointsModel()
        {
            // The flag surrounds the removal loop so the waypoint model can treat the removals as
            // one batch.
            _checkWaypointModel.BulkChangeInProgress = true;

            foreach (LegWayPoint wp in _checkWaypoints.Values)
            {
                _checkWaypointModel.RemoveCheckWaypoint(wp);
            }

            _checkWaypointModel.BulkChangeInProgress = false;
        }

        /// <summary>
        /// Called when the jobs login status changes for auto depart logic
        /// </summary>
        /// <param name="login">true logged in, false logout</param>
        public virtual void LoggedStatusChanged(bool login)
        {
            if (login)
            {
                AddLegsToWaypointsModel();
            }
            else
            {
                RemoveLegsFromWaypointsModel();
            }
        }

        /// <summary>
        /// Called when a signature screen is shown
        /// </summary>
        /// <param name="started">if the signature has started. If false this will update all UI's</param>
        /// <param name="legId">the id of the leg th signature is for</param>
        public void SignatureStarted(bool started, int legId)
        {
            _log.DebugFormat("Signature started {0} for leg {1}", started, legId);
            _signatureStarted = started;
            ILeg leg = _job.GetLegWithId(legId);

            if (leg != null)
            {
                _log.DebugFormat("Found leg {0} status {1}", legId, leg.Status);
            }

            if (!_signatureStarted && leg != null)
            {
                if (leg.Status == LegStatus.Arrived || leg.Status == LegStatus.InProgress)
                {
                    CompleteLeg(leg);

                    // Completing a leg and then checking departure handles the leg that was held
                    // back while the signature was captured.
                    CheckLegDepart(leg);
                }
            }

            if (!_signatureStarted)
            {
                // Raising the job status here lets the UI refresh once the signature screen
                // closes, whether or not a leg was completed.
                JobStatusChanged(_job);
            }
        }

        /// <summary>
        /// Checks if the job can  be started
        /// </summary>
        /// <param name="leg">The leg to be checked</param>
        /// <param name="message">A message to be returned if the job cannot be started if true</param>
        /// <returns>True if the leg can be started</returns>
        public bool CanStartLeg(ILeg leg, ref string message)
        {
            if (JobNotStarted == true)
            {
                message = string.Format("The job must be started before starting a leg");
                return false;
            }

            // Legs missing from the job do not block the start; only a prerequisite that exists
            // and is incomplete does.
            if (!IsAllPreviousLegsCompleted(leg))
            {
                foreach (int pLegId in leg.PreviousCompletedLegs)
                {
                    ILeg pLeg = _job.GetLegWithId(pLegId);
                    if (pLeg != null && !pLeg.IsLegComplete)
                    {
                        string pLegTitle = FormatTitle(pLeg);
                        if (string.IsNullOrEmpty(pLegTitle))
                        {
                            pLegTitle = pLeg.Location.Name;
                        }

                        // With several incomplete prerequisites the message names the last one
                        // found.
                        message = string.Format("The leg can't be started until the leg {0} has been completed", pLegTitle);
                    }
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the leg that is at site if there is a current leg that is at "Arrive" status
        /// </summary>
        /// <returns>the leg at site or null</returns>
        public ILeg GetLegAtSite()
        {
            foreach (ILeg leg in _job)
            {
                if (leg.Status == LegStatus.AtSite)
                {
                    return leg;
                }
            }
            return null;
        }

        /// <summary>
        /// Arrive at a leg for a arrive gathering way points
        /// </summary>
        /// <param name="leg">the leg to arrive at</param>
        /// <param name="arrive">the arrive type</param>
        public void ArrivedAtLeg(ILeg leg, ArriveTypes arrive)
        {
            // If this is a leg that has a way point enabled stop the way point
            // this stops the event firing for when you drive straight past the site
            foreach (LegWayPoint wp in _checkWaypoints.Values)
            {
                // If they are inside send a message
                if (_checkWaypointModel.IsWaypointInside(wp))
                {
                    // Tell the server there has been an exit and new leg has been arrived at (off site for this leg)
                    InterfaceCommsService commsService = (InterfaceCommsService)ServicesList.Instance["Mcc"];
                    commsService.DataHandler.SendArriveSitePacket(_job.DispatchId, wp.Leg.LegId, ArriveTypes.Exited, wp.Leg.LegType);
                    _checkWaypointModel.RemoveCheckWaypoint(wp);
                }
            }

            // Throws KeyNotFoundException if the leg has no waypoint entry.
            _checkWaypoints[leg.LegId].Arrived(arrive);
        }

        /// <summary>
        /// Create the completed leg actions for a leg. This will be used if the user has already completed the actions
        /// when the job is forcibly completed by a user. This will not add it to the list of completed leg actions on the legs
        /// </summary>
        /// <param name="leg">the leg to complete</param>
        public virtual void CreateCompleteActions(ILeg leg)
        {
            IJobsModel jobModel = (ServicesList.Instance["Models"] as IModelList).GetModel("Jobs") as IJobsModel;
            // Completed actions are rebuilt from scratch, so anything recorded before is replaced
            // by default, mostly empty, results.
            leg.CompletedActions.Clear();

            foreach (ILegAction legAction in leg)
            {
                switch (legAction.LegActionType)
                {
                    case LegActionTypes.PalletDelivery:
                        {
                            var completed = new PalletsDeliveryCompletedAction();
                            PalletsDeliveryAction action = (PalletsDeliveryAction)legAction;

                            // Get divisions (if any) and reject reasons
                            completed.DivisionId = action.DivisionId;
                            completed.DivisionListId = jobModel.Divisions.Id;
                            completed.RejectListId = jobModel.RejectReasons.Id;
                            completed.LegActionId = action.LegActionId;
                            completed.PalletListId = jobModel.PalletTypes.Id;
                            completed.ExchangedPalletsOrderNumber = ((PalletsDeliveryLeg)leg).ExchangePalletOrderNo;
                            completed.IsReturnRejectedItemsLeg = ((PalletsDeliveryLeg)leg).IsReturnRejectedItemsLeg;

                            // Add pallet quantities
                            foreach (PalletLoad load in action.Pallets)
                            {
                                PalletLoad load1 = new PalletLoad(load.PalletType, load.Count, load.PalletListId);
                                load1.Weight = load.Weight;
                                load1.TotalQuantity = load.TotalQuantity;
                                load1.ItemUnitType = load.ItemUnitType;
                                load1.Name = load.Name;
                                completed.Pallets.Add(load1);
                            }

                            // Add exchange quantities
                            foreach (PalletLoad load in action.ExchangePallets)
                            {
                                PalletLoad load1 = new PalletLoad(load.PalletType, load.Count, load.PalletListId);
                                load1.Weight = load.Weight;
                                load1.TotalQuantity = load.TotalQuantity;
                                load1.ItemUnitType = load.ItemUnitType;
                                load1.Name = load.Name;
                                completed.ExchangedPallets.Add(load1);
                            }

                            leg.CompletedActions.Add(completed);
                        }
                        break;

                    case LegActionTypes.PalletPickup:
                        {
                            var completed = new PalletsPickupCompletedAction();
                            PalletsPickupAction action = (PalletsPickupAction)legAction;

                            completed.DivisionId = action.DivisionId;
                            completed.DivisionListId = jobModel.Divisions.Id;
                            completed.LegActionId = action.LegActionId;
                            completed.PalletListId = jobModel.PalletTypes.Id;

                            // Add pallet quantities
                            foreach (PalletLoad load in action.Pallets)
                            {
                                PalletLoad load1 = new PalletLoad(load.PalletType, load.Count, load.PalletListId);
                                load1.Weight = load.Weight;
                                load1.TotalQuantity = load.TotalQuantity;
                                load1.ItemUnitType = load.ItemUnitType;
                                load1.Name = load.Name;
                                completed.Pallets.Add(load1);
                            }

                            leg.CompletedActions.Add(completed);
                        }
                        break;
                    case LegActionTypes.PalletPickupQuestions:
                        {
                            var completed = new PalletsQuestionCompletedAction();
                            completed.AnsweredQuestions.QuestionListId = ((PalletsQuestionAction)legAction).QuestionListId;
                            completed.DelayListId = jobModel.DelayReasons.Id;
                            completed.DelayReasonId = 0;
                            completed.HasDocumentation = false;
                            completed.LegActionId = legAction.LegActionId;
                            leg.CompletedActions.Add(completed);
                        }
                        break;

                    case LegActionTypes.Question:
                        {
                            var completed = new QuestionCompletedAction();
                            completed.AnsweredQuestions.QuestionListId = ((QuestionAction)legAction).QuestionListId;
                            completed.LegActionId = legAction.LegActionId;
                            leg.CompletedActions.Add(completed);
                        }
                        break;

                    case LegActionTypes.FreightReady:
                    case LegActionTypes.LegCompleted:
                    case LegActionTypes.LocationArrivedCompleted:
                        {
                            var completed = new CompletedAction(legAction.LegActionType, legAction.LegActionId);
                            leg.CompletedActions.Add(completed);
                        }
                        break;

                    case LegActionTypes.BinPickup:
                        {
                            var completed = new BinPickupCompletedAction();
                            completed.LegActionId = legAction.LegActionId;

                            completed.DelayReasonGroup = jobModel.DelayReasons.Id;
                            // -1 ids mean no delay, futile, missed or miscellaneous reason was
                            // chosen.
                            completed.DelayReasonId = -1;
                            // Bin, recovery and passenger cases cast the wrapped job to their job
                            // type. They are only valid when the leg action types match the job
                            // type.
                            completed.FutileGroup = ((BinJob)_job).FutileListId;
                            completed.FutileId = -1;
                            completed.MissedGroup = ((BinJob)_job).MissedListId;
                            completed.MissedId = -1;
                            completed.MiscellaneousGroup = ((BinJob)_job).MiscellaneousListId;
                            completed.MiscellaneousId = -1;

                            leg.CompletedActions.Add(completed);
                        }
                        break;

                    case LegActionTypes.BinDrop:
                        {
                            var completed = new BinDropCompletedAction();
                            completed.LegActionId = legAction.LegActionId;

                            leg.CompletedActions.Add(completed);
                        }
                        break;

                    case LegActionTypes.BinTransferStation:
                        {
                            var completed = new BinTransferStationCompletedAction();
                            completed.TransferStationGroup = ((BinJob)_job).TransferStationGroupId;
                            completed.LegActionId = legAction.LegActionId;

                            leg.CompletedActions.Add(completed);
                        }
                        break;

                    case LegActionTypes.TagLocation:
                        {
                            var completed = new TagLocationCompletedAction();
                            completed.LegActionId = legAction.LegActionId;
                            completed.TagLocationListId = ((BinJob)_job).TagLocationListId;
                            leg.CompletedActions.Add(completed);
                        }
                        break;

                    case LegActionTypes.Recovery:
                        {
                            var completed = new RecoveryCompletedLegAction();
                            completed.LegActionId = legAction.LegActionId;
                            completed.ActionTakenListId = ((RecoveryJob)_job).ActionTakenListId;
                            completed.ActualProblemListId = ((RecoveryJob)_job).ActualProblemListId;
                            completed.PartsListId = ((RecoveryJob)_job).PartsListId;
                            completed.TowingServiceListId = ((RecoveryJob)_job).TowingServiceListId;
                            completed.PassengerCount = -1;

                            leg.CompletedActions.Add(completed);
                        }
                        break;

                    case LegActionTypes.PassengerCompletedStop:
                        {
                            // This will be added when the legs depart so we don't need to add it again
                            if (((PassengerJob)_job).PassengerManifestJob)
                            {
                                break;
                            }

                            var completed = new PassengerStopCompletedLegAction();
                            completed.LegActionId = legAction.LegActionId;
                            completed.PassengerStopId = ((PassengerStopLeg)leg).PassengerStopId;
                            completed.PassengerStopListId = ((PassengerJob)_job).PassengerStopListId;

                            leg.CompletedActions.Add(completed);
                        }
                        break;

                    case LegActionTypes.ServiceTask:
                        {
                            var completed = new ServiceCompletedLegAction();
                            completed.LegActionId = legAction.LegActionId;

                            leg.CompletedActions.Add(completed);
                        }
                        break;

                    case LegActionTypes.Pickup:
                    case LegActionTypes.Delivery:
                        {
                            var completed = new ItemsCompletedLegAction();
                            ItemsLegAction action = (ItemsLegAction)legAction;

                            completed.LegActionType = legAction.LegActionType;

                            completed.LegActionId = action.LegActionId;

                            int weight = 0;

                            foreach (PalletLoad load in action.Items)
                            {
                                PalletLoad load1 = new PalletLoad(load.PalletType, load.Count, load.PalletListId);
                                load1.Weight = load.Weight;
                                completed.Items.Add(load1);

                                // Total weight is the sum of count times unit weight. For example,
                                // 3 items of 20 and 2 of 5 give 70. The sum is an int and can
                                // overflow on very large loads.
                                weight += load.Count * load.Weight;
                                load1.Name = load.Name;
                            }

                            completed.TotalWeight = weight;

                            leg.CompletedActions.Add(completed);
                        }

                        break;

                    case LegActionTypes.Mass:
                        {
                            var completed = new MassCompletedLegAction();
                            completed.LegActionId = legAction.LegActionId;

                            leg.CompletedActions.Add(completed);
                        }

                        break;

                    case LegActionTypes.ProductPickup:
                    case LegActionTypes.ProductDelivery:
                        {
                            var completed = new ProductsCompletedLegAction();
                            completed.LegActionId = legAction.LegActionId;
                            completed.LegActionType = legAction.LegActionType;

                            // Add product quantities
                            foreach (Product load in ((ProductLegAction)legAction).Products)
                            {
                                Product load1 = new Product();
                                load1.ProductListId = load.ProductListId;
                                load1.ProductId = load.ProductId;
                                load1.Count = load.Count;
                                load1.ProductListVersion = load.ProductListVersion;
                                completed.Products.Add(load1);
                            }

                            leg.CompletedActions.Add(completed);
                        }
                        break;

                    case LegActionTypes.PalletTransfer:
                        {
                            var completed = new PalletTransferCompletedAction();
                            completed.LegActionId = legAction.LegActionId;

                            leg.CompletedActions.Add(completed);
                        }
                        break;

                    case LegActionTypes.Reading:
                    case LegActionTypes.Temperature:
                        {
                            var completed = new TrackableAssetCompletedLegAction() { LegActionId = legAction.LegActionId, LegActionType = legAction.LegActionType };

                            leg.CompletedActions.Add(completed);
                        }
                        break;

                    case LegActionTypes.Alert:
                        // Ignore
                        break;

                    default:
                        _log.ErrorFormat("Can't create completed action for {0}", legAction.LegActionType);
                        break; 
                }
            }
        }

        /// <summary>
        /// Create the completed job actions for a job. This will be used if the user has already completed the actions
        /// when the job is forcibly completed by a user. This will not add it to the list of completed job actions on the legs
        /// </summary>
        public void CreateCompleteJobActions()
        {
            foreach (IJobAction jobAction in _job.JobActions)
            {
                // Completed job actions that already exist are kept. Only missing ones are
                // created, so this can be called more than once.
                var completedJobAction = Job.GetCompletedJobActionWithId(jobAction.JobActionId);

                // Only create if the action doesn't already exist
                if (completedJobAction == null)
                {
                    switch (jobAction.JobActionType)
                    {
                        case JobActionTypes.AdditionalInformation:
                            {
                                var completed = new AdditionalInfoJobCompletedAction();
                                completed.JobActionId = jobAction.JobActionId;
                                _job.CompletedJobActions.Add(completed);
                            }
                            break;

                        case JobActionTypes.JobCompleted:
                        case JobActionTypes.DriverReady:
                        case JobActionTypes.DriverReject:
                            {
                                var completed = new CompletedJobAction(jobAction.JobActionType, jobAction.JobActionId);
                                _job.CompletedJobActions.Add(completed);
                            }
                            break;

                        case JobActionTypes.Question:
                        case JobActionTypes.Checklist:
                        case JobActionTypes.StartJob:
                        case JobActionTypes.JobCompletedConfirmationQuestions:
                            {
                                var completed = new QuestionsCompletedJobAction();
                                completed.AnsweredQuestions.QuestionListId = ((QuestionsJobAction)jobAction).QuestionListId;
                                completed.JobActionId = jobAction.JobActionId;
                                completed.JobActionType = jobAction.JobActionType;
                                _job.CompletedJobActions.Add(completed);
                            }
                            break;

                        default:
                            {
                                _log.ErrorFormat("Can't create completed job action for {0}", jobAction.JobActionType);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Complete a job action this will send a job action to server and save changes to db for job being updated.
        /// If the action is for job completion the job status will be set to completed
        /// </summary>
        /// <param name="jobAction">the action to complete</param>
        /// <param name="answers">if its a question leg then this can be set otherwise the question will be blank</param>
        public void CompleteJobAction(IJobAction jobAction, AnsweredQuestions answers = null)
        {
            // When the counts differ, the missing completed job actions are created first so the
            // lookup below finds one. Otherwise cja could be null when it is sent.
            if (Job.JobActionCount != Job.CompletedJobActions.Count)
            {
                // This will happen if the user created actions are not loaded but the job
                // is completed by the server.
                CreateCompleteJobActions();
            }

            jobAction.Status = JobActionStatus.Completed;

            var comms = ((InterfaceCommsService)ServicesList.Instance["Mcc"]).DataHandler;
            var cja = Job.GetCompletedJobActionWithId(jobAction.JobActionId);

            // If a question is being created then assign the questions to the action
            if (cja is QuestionsCompletedJobAction && answers != null)
            {
                // This will only happen for a job completion if the job was not completed before and
                // the driver has filled out some output validation questions for the job completion.
                ((QuestionsCompletedJobAction)cja).AnsweredQuestions = answers;
            }

            comms.SendJobActionCompleted(cja, Job.DispatchId);

            //Must have this in here, because the jobaction has to be updated first before db update happens.
            SaveJob();

            if (jobAction.JobActionType == JobActionTypes.StartJob)
            {
                // Leg waypoints are held back until the job is started (see
                // AddLegsToWaypointsModel), so they are added once the start action completes.
                AddLegsToWaypointsModel();
            }
            else if (jobAction.JobActionType == JobActionTypes.JobCompletedConfirmationQuestions)
            {
                ((Job)_job).Status = JobStatus.Completed;
            }
        }

        /// <summary>
        /// Add a leg created by the user to the job and tell the server about it
        /// </summary>
        /// <param name="leg">the leg created</param>
        public void AddUserCreatedLeg(ILeg leg)
        {
            // -1 and ListId(-1, -1) mean the leg has no customer.
            AddUserCreatedLeg(leg, -1, new ListId(-1, -1));
        }

        /// <summary>
        /// Add a leg created by the user to the job and tell the server about it
        /// </summary>
        /// <param name="leg">the leg created</param>
        /// <param name="customerId">the customer for the leg</param>
        /// <param name="customerListId">the list the customer is from</param>
        public void AddUserCreatedLeg(ILeg leg, int customerId, ListId customerListId)
        {
            var commsService = (InterfaceCommsService)ServicesList.Instance["Mcc"];
            // The server is told before the leg is added locally. If AddLeg rejects it because of
            // a dispatch id mismatch, the server has still received it.
            commsService.DataHandler.SendCreateNewLeg(leg, customerId, customerListId);

            AddLeg(leg);
            SaveJob();
        }

        /// <summary>
        /// Add a job action created by the user to the job and tell the server about it
        /// </summary>
        /// <param name="jobAction">the job action created</param>
        /// <param name="completedJobAction">the completed action if the job action is already completed</param>
        public void AddUserCreatedJobAction(IJobAction jobAction, ICompletedJobAction completedJobAction)
        {
            var commsService = (InterfaceCommsService)ServicesList.Instance["Mcc"];
            commsService.DataHandler.SendCreateNewJobAction(jobAction, completedJobAction);

            _job.AddJobAction(jobAction);

            if (jobAction.Status == JobActionStatus.Completed && completedJobAction != null)
            {
                _job.CompletedJobActions.Add(completedJobAction);
            }

            SaveJob();
        }

        /// <summary>
        /// Add a leg action created by the user to a leg and tell the server about it
        /// </summary>
        /// <param name="leg">the leg to add the action to</param>
        /// <param name="legAction">the leg action created</param>
        /// <param name="completedLegAction">the completed action if the leg action is already done</param>
        public void AddUserCreatedLegAction(ILeg leg, ILegAction legAction, ICompetedAction completedLegAction)
        {
            var commsService = (InterfaceCommsService)ServicesList.Instance["Mcc"];
            commsService.DataHandler.SendCreateNewLegAction(Job.DispatchId, legAction, completedLegAction);

            ((LegAction)legAction).LegId = leg.LegId;
            leg.AddLegAction(legAction);

            // Skipped leg actions also carry a completed action, so the server and the stored job
            // record what was skipped.
            if (legAction.Status == LegActionStatus.Completed || legAction.Status == LegActionStatus.Skipped)
            {
                if (completedLegAction != null)
                {
                    leg.CompletedActions.Add(completedLegAction);
                }
            }

            _log.Debug("Start Save job after leg action created");
            SaveJob();
            _log.Debug("End Save job after leg action created");
        }

        #endregion

        #region Job data management
        /// <summary>
        /// Load the job
        /// </summary>
        /// <param name="jobData">the database data wrapper</param>
        public virtual void LoadJob(JobData jobData)
        {
            _jobData = jobData;

            // The stored type number chooses the concrete job class to decode into. Unknown values
            // fall back to a plain Job.
            JobTypes type = (JobTypes)_jobData.JobTypeInt;

            _jobReadByDriver = _jobData.JobRead;

            switch (type)
            {
                case JobTypes.Pallets:
                    _job = new PalletsJob();
                    break;

                case JobTypes.Bin:
                    _job = new BinJob();
                    break;

                case JobTypes.Recovery:
                    _job = new RecoveryJob();
                    break;

                case JobTypes.Passenger:
                    _job = new PassengerJob();
                    break;

                case JobTypes.Service:
                    _job = new ServiceJob();
                    break;

                case JobTypes.Delivery:
                    _job = new DeliveryJob();
                    break;

                case JobTypes.Container:
                case JobTypes.ContainerPickup:
                case JobTypes.MultiWindowPickupContainer:
                    _job = new ContainerJob(type);
                    break;

                case JobTypes.Bus:
                    _job = new BusJob();
                    break;

                case JobTypes.Concrete:
                    _job = new ConcreteJob();
                    break;

                default:
                    _job = new Job();
                    break;
            }

            if (_job != null)
            {
                int pos = 0;
                ((IPacketEncode)_job).Decode(_jobData.Data, ref pos);

                _job.OnJobStatusChanged += JobStatusChanged;

                foreach (ILeg leg in _job)
                {
                    leg.OnLegStatusChanged += LegStatusChanged;
                    // _checkWaypoints is expected to be empty before a load. Loading into a shell
                    // that already holds legs would throw on a duplicate id.
                    _checkWaypoints.Add(leg.LegId, new LegWayPoint(leg));
                }

                UpdateSummaryLegs();

                if (IsUserLoggedIn())
                {
                    AddLegsToWaypointsModel();
                }

                int dispatchId = _job.DispatchId;
                // The dispatch id is copied to a local so the query expression captures a plain
                // value. Photos are filtered per profile as well as per dispatch.
                var task = Database.GetConnection().Table<PhotoImage>().Where(c => c.ProfileId == ProfileId && c.DispatchId == dispatchId).ToListAsync();
                task.Wait();

                // Load any saved photo images
                _legPhotos.Clear();
                foreach (PhotoImage image in task.Result)
                {
                    if (!_legPhotos.ContainsKey(image.LegId))
                    {
                        _legPhotos.Add(image.LegId, new List<PhotoImage>());
                    }

                    _legPhotos[image.LegId].Add(image);
                }
            }
        }

        /// <summary>
        /// Save the job to the database
        /// </summary>
        public virtual void SaveJob()
        {
            // Create the job data wrapper
            if (_jobData == null)
            {
                _jobData = new JobData();
                _jobData.ProfileId = ProfileId;
                _jobData.JobTypeInt = (int)_job.JobType;
            }

            _jobData.JobRead = _jobReadByDriver;

            // Update the database
            MemoryStream stream = new MemoryStream();
            ((IPacketEncode)_job).Encode(stream);

            _jobData.Data = stream.ToArray();

            // An id above 0 means the row exists and is updated (not awaited). Otherwise the
            // insert is waited on, so the row id is set before the next save.
            if (_jobData.Id > 0)
            {
                // Just update the record
                Database.GetConnection().UpdateAsync(_jobData);
            }
            else
            {
                // Use insert so that the object is updated with the row id               
                Database.GetConnection().InsertAsync(_jobData).Wait();
            }
        }

        /// <summary>
        /// Delete the job from the database
        /// </summary>
        public virtual void DeleteJobFromDatabase()
        {
            if (_jobData != null)
            {
                // The job row and photo deletes are not awaited. _legPhotos is cleared at once.
                Database.GetConnection().DeleteAsync(_jobData);
            }

            _legPhotos.Clear();
            Database.GetConnection().ExecuteAsync("DELETE from PhotoImage where ProfileId = ? and DispatchId = ?",
                                                  ProfileId, _job.DispatchId);
        }

        #endregion
        #region Helper Methods
        /// <summary>
        /// Checks to ensure that all the previous legs are in a completed state
        /// </summary>
        /// <param name="leg">The leg</param>
        /// <returns>True if all the previous legs are in a completed state</returns>
        protected virtual bool IsAllPreviousLegsCompleted(ILeg leg)
        {
            // Prerequisite ids with no matching leg in the job count as complete.
            if (leg.PreviousCompletedLegs.Count == 0)
            {
                return true;
            }

            bool completed = true;

            foreach (int id in leg.PreviousCompletedLegs)
            {
                ILeg prevLeg = _job.GetLegWithId(id);

                if (prevLeg != null && !prevLeg.IsLegComplete)
                {
                    completed = false;
                }
            }

            return completed;
        }

        /// <summary>
        /// Check if the user is logged in
        /// </summary>
        /// <returns>true if logged in</returns>
        protected bool IsUserLoggedIn()
        {
            LoginService lsrv = (LoginService)ServicesList.Instance["LoginService"];

            // If we have no logged in users then set to false
            if (lsrv != null && lsrv.UsersLoggedIn("MccLoginProvider").Length > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Complete a leg this adds the completed actions and legs and sends a message to the server
        /// </summary>
        /// <param name="leg">the leg to complete</param>
        protected virtual void CompleteLeg(ILeg leg)
        {
            var comms = ((InterfaceCommsService)ServicesList.Instance["Mcc"]).DataHandler;

            // Send a message
            if (leg.Location.IsEmailSendOnCompletion)
            {
                comms.SendJobAlertMessage(EMailFlag.LegCompleteEMail, _job.DispatchId, leg.LegId, leg.LegType);
            }

            comms.SendLegCompleted(leg);

            // With the standard filter, completion changes which legs are shown, so the summary
            // list is rebuilt.
            if (UseStandardLegFilter)
            {
                UpdateSummaryLegs();
            }
        }

        /// <summary>
        /// Called when the job cell changes this will update the UI
        /// </summary>
        protected void JobCellChanged()
        {
            SafeJobCellChanged();
        }

        /// <summary>
        /// When the leg action status changed this will update the UI
        /// </summary>
        protected void LegActionStatusChanged()
        {
            SafeLegStatusChanged();
        }

        /// <summary>
        /// Update the summary legs list. This will also notify the UIs that there has been a change
        /// </summary>
        public void UpdateSummaryLegs()
        {
            // Update legs list
            _summaryLegs.Clear();
            foreach (ILeg leg in _job)
            {
                _summaryLegs.Add(leg);

            }
            // The sort uses the legs' own comparison, since ILeg must be comparable here. The
            // filter runs after the sort, so the shown order is kept.
            _summaryLegs.Sort();

            // Filter the legs down that appears in UI
            SummaryLegsJobSpecficFilter();

            // Update the UI
            SafeJobSummaryLegsChanged();
        }

        /// <summary>
        /// This method will do a job specific filter on legs in summary lists. Do not create duplicates lists
        /// to to this logic. Simply remove the legs from the SummaryLegs list instead. This class uses a Hidden filter
        /// as a way to filter legs out. This is typically because you don't want to show a secondary deliver/pickup when picking up
        /// or delivering a single load.
        /// </summary>
        protected virtual void SummaryLegsJobSpecficFilter()
        {
            if (UseStandardLegFilter)
            {
                // Build a list of legs to remove
                List<ILeg> noRemoveLegs = new List<ILeg>();

                JobsModel jobs = (ServicesList.Instance["Models"] as IModelList).GetModel("Jobs") as JobsModel;

                // Despite its name, noRemoveLegs holds the legs to remove: completed legs under
                // the Active filter, and incomplete legs under the Completed filter. Legs are
                // removed after the loop because the list can't change while it is being
                // enumerated.
                foreach (ILeg leg in SummaryLegs)
                {
                    if (leg.IsLegComplete)
                    {
                        if (jobs.StandardLegFilter == LegFilter.Active)
                        {
                            noRemoveLegs.Add(leg);
                        }
                    }
                    else
                    {
                        if (jobs.StandardLegFilter == LegFilter.Completed)
                        {
                            noRemoveLegs.Add(leg);
                        }
                    }
                }

                // Remove the filtered legs from the summary legs
                foreach (ILeg addLeg in noRemoveLegs)
                {
                    SummaryLegs.Remove(addLeg);
                }

            }
        }

        /// <summary>
        /// Find a list using a list id. This is just a shortcut to finding lists.
        /// </summary>
        /// <param name="listId">the list id to find</param>
        /// <param name="listDownloaded">if the list is downloaded or not</param>
        /// <returns>the list found, can be null</returns>
        protected IList FindList(ListId listId, ListDownloaded listDownloaded = null)
        {
            return _listModel.GetList(listId, listDownloaded);
        }

        /// <summary>
        /// Add a way point to the expected makes model
        /// </summary>
        /// <param name="point">the way point to add</param>
        protected void AddWaypoint(ICheckWaypoint point)
        {
            _checkWaypointModel.AddCheckWaypoint(point);
        }

        /// <summary>
        /// Remove a way point from the expected makes model
        /// </summary>
        /// <param name="point">the way point to remove</param>
        protected void RemoveWaypoint(ICheckWaypoint point)
        {
            _checkWaypointModel.RemoveCheckWaypoint(point);
        }

        /// <summary>
        /// If the leg is still at waypoint create a depart-leg waypoint and remove the leg waypoint
        /// </summary>
        /// <param name="leg">the leg with waypoint to test</param>
        protected void IfLegIsAtWaypointCreateDepartPoint(ILeg leg)
        {
            if (_checkWaypoints.ContainsKey(leg.LegId))
            {
                if (_checkWaypointModel.IsWaypointInside(_checkWaypoints[leg.LegId]))
                {
                    DepartLegWayPoint dlwp = new DepartLegWayPoint(_job.DispatchId, leg.LegId, leg.LegType, leg.Location.Location);
                    ((JobsModel)(ServicesList.Instance["Models"] as IModelList).GetModel("Jobs")).AddDepartWayPoint(dlwp);
                    _checkWaypointModel.AddCheckWaypoint(dlwp);
                }
            }
        }

        /// <summary>
        /// Called when the job status changes. Typically this is called when the job goes into a completed state. At this point all the way
        /// points are removed. Also check for any legs at the waypoint and setup depart-leg waypoints instead. This will prevent duplicate
        /// way point arrive/depart messages being sent to the server.
        /// </summary>
        /// <param name="job">the job that has changed status</param>
        protected virtual void JobStatusChanged(IJob job)
        {
            if (job.Status == JobStatus.Completed)
            {
                // Legs still inside their geofence get a depart waypoint before their normal
                // waypoint is removed. Otherwise completing the job would drop the geofence with
                // no exit ever reported, or would report arrive/depart again.
                foreach (LegWayPoint l in _checkWaypoints.Values)
                {
                    // If this point is at the way point then switch it to depart way point
                    // this will prevent it sending a arrive/depart again when the job is
                    // finished
                    if (l.Leg.Status == LegStatus.AwaitingConfirmation)
                    {
                        if (_checkWaypointModel.IsWaypointInside(l))
                        {
                            DepartLegWayPoint dlwp = new DepartLegWayPoint(job.DispatchId, l.Leg.LegId, l.Leg.LegType, l.Leg.Location.Location);
                            ((JobsModel)(ServicesList.Instance["Models"] as IModelList).GetModel("Jobs")).AddDepartWayPoint(dlwp);
                            _checkWaypointModel.AddCheckWaypoint(dlwp);
                        }
                    }

                    // Every leg waypoint is removed on completion, whatever the leg status, so no
                    // further arrivals are raised for a finished job.
                    _checkWaypointModel.RemoveCheckWaypoint(l);
                }
            }

            SafeJobStatusChanged();
        }

        /// <summary>
        /// Safeguard to make sure that event is not called if all event subscribers have been removed
        /// </summary>
        /// <param name="legId">the leg id</param>
        /// <param name="added">if the leg is added</param>
        private void SafeLegChanged(int legId, bool added)
        {
            if (OnLegChanged != null)
            {
                OnLegChanged(this, legId, added);
            }
        }

        /// <summary>
        /// Safeguard to make sure that event is not called if all event subscribers have been removed
        /// </summary>
        private void SafeJobStatusChanged()
        {
            if (OnJobStatusChanged != null)
            {
                OnJobStatusChanged(this);
            }
        }

        /// <summary>
        /// Safeguard to make sure that event is not called if all event subscribers have been removed
        /// </summary>
        private void SafeLegStatusChanged()
        {
            if (OnLegStatusChanged != null)
            {
                OnLegStatusChanged(this);
            }
        }

        /// <summary>
        /// When the user is logged in add the legs to a waypoint
        /// </summary>
        protected void AddLegsToWaypointsModel()
        {
            // No waypoints are registered until the start-job action is done, so arrivals can't
            // fire for a job that hasn't started.
            if (!JobNotStarted)
            {
                foreach (ILeg leg in _job)
                {
                    AddLegToWaypointsModel(leg);
                }
            }
        }

        /// <summary>
        /// Safeguard to make sure that event is not called if all event subscribers have been removed
        /// </summary>
        private void SafeJobCellChanged()
        {
            if (OnJobCellChanged != null)
            {
                OnJobCellChanged(this);
            }
        }

        /// <summary>
        /// Safeguard to make sure that event is not called if all event subscribers have been removed
        /// </summary>
        private void SafeJobSummaryLegsChanged()
        {
            if (OnJobSummaryLegsChanged != null)
            {
                OnJobSummaryLegsChanged(this);
            }
        }

        /// <summary>
        /// Find an alert leg action
        /// </summary>
        /// <param name="leg">the leg to search for the actions</param>
        /// <returns>the alert leg action if found</returns>
        private AlertLegAction FindAlertAction(ILeg leg)
        {
            foreach (ILegAction action in leg)
            {
                if (action.LegActionType == LegActionTypes.Alert)
                {
                    return action as AlertLegAction;
                }
            }
            return null;
        }

        /// <summary>
        /// Check if the leg is in a state where it can be departed. this only happens when
        /// the leg is in "Arrived" state in the job. This will then check if the user is in the
        /// waypoint area and it will create a depart packet to stop waypoint arrivals for legs repeating.
        /// </summary>
        /// <param name="leg">the leg to check for departures</param>
        private void CheckLegDepart(ILeg leg)
        {
            bool departLeg = false;
            // Check if we are leaving the leg
            if (_job.Status == JobStatus.Completed)
            {
                // As the job is being completed check if there is a depart way point
                departLeg = !((ServicesList.Instance["Models"] as IModelList).GetModel("Jobs") as JobsModel).
                    DepartLegWaypointExists(_job.DispatchId, leg.LegId);
                _log.DebugFormat("CheckLegDepart - Job complete - departLeg = {0}", departLeg);
            }
            else
            {
                // Assumes a waypoint entry exists for every leg that reaches here. An indexer miss
                // throws KeyNotFoundException.
                departLeg = !(_checkWaypointModel.IsWaypointInside(_checkWaypoints[leg.LegId]));
                _log.DebugFormat("CheckLegDepart - Leg complete - departLeg = {0}", departLeg);
            }

            if (departLeg)
            {
                var commsService = ServicesList.Instance["Mcc"] as InterfaceCommsService;
                commsService.DataHandler.SendArriveSitePacket(_job.DispatchId, leg.LegId, ArriveTypes.Exited, leg.LegType);

                _checkWaypointModel.RemoveCheckWaypoint(_checkWaypoints[leg.LegId]);
                // Marking the leg Skipped raises LegStatusChanged again, and that removes the
                // waypoint a second time.
                leg.Status = LegStatus.Skipped;
            }
        }

        /// <summary>
        /// Update a leg answers if the answers are found for Question leg actions
        /// </summary>
        /// <param name="leg">the leg with the question(s)</param>
        private void UpdateAnswers(ILeg leg)
        {
            foreach (ICompetedAction legAction in leg.CompletedActions)
            {
                if (legAction.LegActionType == LegActionTypes.Question)
                {
                    var action = (QuestionCompletedAction)legAction;
                    // This indexes _legAnswers without checking the key. The only caller shown
                    // checks ContainsKey first, so any other caller must do the same.
                    foreach (Answer answer in _legAnswers[leg.LegId])
                    {
                        action.AnsweredQuestions.SetAnswer(answer);
                    }

                    // Inform anything listening that the questions have been set
                    if (OnQuestionAnswersUpdated != null)
                    {
                        OnQuestionAnswersUpdated(this);
                    }

                    // The question leg action with the same id holds the validation.
                    QuestionAction qa = leg.GetLegActionWithId(action.LegActionId) as QuestionAction;

                    if (qa == null || !CheckIfAllValidationsCorrect(qa, action.AnsweredQuestions.Answers))
                    {
                        break;
                    }

                    // Turn on output
                    TurnOnOutputForQuestion(qa.Validation);
                    break;
                }
            }
        }

        /// <summary>
        /// Set and reset output pins (if enabled)
        /// </summary>
        /// <param name="gv">the question action object with values in it to set output high/blink/low and a time length to set the state for</param>
        private void TurnOnOutputForQuestion(QuestionGroupValidation gv)
        {
            if (gv == null)
            {
                return;
            }

            var m16 = ServicesList.Instance["M16"] as IM16Service;

            if (m16 != null)
            {
                // Set the output to the type it needs
                switch (gv.ResultType)
                {
                    case QuestionGroupResultTypes.Blink:
                        // Output state codes for the M16 device: 12 is used for blink and 3 for
                        // high. The timer and leg completion turn them off with 4 and 1.
                        m16.SetOutputState(12);
                        break;

                    case QuestionGroupResultTypes.High:
                        m16.SetOutputState(3);
                        break;
                }
            }

            // If set then this indicates to leave it on until a new leg is to be completed
            // this will happen when the new leg exits the leg
            if (gv.ResultTimeLength != QuestionGroupValidation.DRIVE_OUTPUT_UNTIL_LEG_IS_COMPLETE)
            {
                // Set a timer to kill of the output after a certain about (if not until next question)
                ((BaseModel)_listModel).Timer.SetTimer(this, gv.ResultType, gv.ResultTimeLength);
            }
            else
            {
                // Drive until leg complete
                ValidationOutput = gv.ResultType;
            }
        }

        /// <summary>
        /// Check the status of all validations for a given question
        /// </summary>
        /// <param name="qa">the question with validation</param>
        /// <param name="answers">the answers for the question</param>
        /// <returns>true if all answers match the validations else false</returns>
        private bool CheckIfAllValidationsCorrect(QuestionAction qa, List<Answer> answers)
        {
            // If none set then consider it validated
            if (qa.Validation == null)
            {
                return true;
            }

            bool ans = true;

            var list = _listModel.GetListNoDownload(qa.QuestionListId) as QuestionList;
            int valid = 0;

            foreach (QuestionValidation qv in qa.Validation.Validations)
            {
                foreach (Answer a in answers)
                {
                    try
                    {
                        // An answer whose question is not in the list, or a list that could not be
                        // found without downloading, throws here; the empty catch skips that
                        // answer, and it is not counted towards the validations met.
                        QuestionItem qi = list[a.QuestionId] as QuestionItem;

                        // See if the external ref's match
                        if (qi.ExternalRef == qv.QuestionExtRef)
                        {
                            // Check the answer for a match
                            if (qv.OverrideCode != null)
                            {
                                // When the validation has an override code, either the expected
                                // answer or the override code counts as a match; every matching
                                // answer is ANDed in, so one wrong answer fails the whole
                                // validation.
                                ans &= a.QuestionAnswer == qv.Answer ||
                                       a.QuestionAnswer == qv.OverrideCode;
                            }
                            else
                            {
                                ans &= a.QuestionAnswer == qv.Answer;
                            }

                            // Counts matched validation/answer pairs. The final check needs this
                            // to equal the number of validations, so a validation with no matching
                            // answer fails, and so does a validation matched by two answers when
                            // another validation gets none.
                            valid++;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // They all have to be correct, also that it has all validations met.
            return (ans && valid == qa.Validation.Validations.Count);
        }

        /// <summary>
        /// Called when the timer for soem expected output has expired
        /// </summary>
        /// <param name="cookie">the object the timer was started on</param>
        /// <param name="data">the output it was</param>
        private void Timer_ResponseTimedOut(object cookie, object data)
        {
            // The list model timer is shared by all jobs, so only timeouts started with this job
            // as the cookie are handled here.
            if (cookie == this)
            {
                var go = (QuestionGroupResultTypes)data;

                var m16 = ServicesList.Instance["M16"] as IM16Service;

                if (m16 != null)
                {
                    switch (go)
                    {
                        case QuestionGroupResultTypes.Blink:
                            m16.SetOutputState(4);
                            break;

                        case QuestionGroupResultTypes.High:
                            m16.SetOutputState(1);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Called when a leg status changes. Completes the leg, sends arrivals, raises alerts,
        /// updates the way points and resets any output driven until the leg is complete
        /// </summary>
        /// <param name="leg">the leg that changed status</param>
        protected virtual void LegStatusChanged(ILeg leg)
        {
            // While a signature is being captured, completion is held back.
            // SignatureStarted(false, ...) later completes the leg and checks for departure.
            if (!_signatureStarted && (leg.Status == LegStatus.InProgress || leg.Status == LegStatus.AwaitingConfirmation))
            {
                CompleteLeg(leg);
            }
            else if (leg.Status == LegStatus.Started)
            {
                var commsService = (InterfaceCommsService)ServicesList.Instance["Mcc"];
                commsService.DataHandler.SendArriveSitePacket(_job.DispatchId, leg.LegId, ArriveTypes.Manual, leg.LegType);

                if (_legAnswers.ContainsKey(leg.LegId))
                {
                    UpdateAnswers(leg);
                }
            }

            AlertLegAction alert = FindAlertAction(leg);

            if (alert != null)
            {
                JobsModel jobs = (ServicesList.Instance["Models"] as IModelList).GetModel("Jobs") as JobsModel;

                // The alert is added when the leg reaches its trigger status and cleared at its
                // stop status. Any other status leaves it as it is.
                if (leg.Status == alert.TriggerStatus)
                {
                    jobs.AddAlertAction(new AlertAction(leg.DispatchId, alert));
                }
                else if (leg.Status == alert.StopStatus)
                {
                    jobs.ClearAlertAction(new AlertAction(leg.DispatchId, alert));
                }
            }

            if (leg.Status == LegStatus.Skipped)
            {
                // Skipped legs have their geofence removed so they never trigger an arrival.
                _checkWaypointModel.RemoveCheckWaypoint(_checkWaypoints[leg.LegId]);
            }
            else if (leg.IsLegComplete)
            {
                // Legs waiting on this leg can now get their way points
                foreach (ILeg nextLeg in _job)
                {
                    // Legs gated on this one through PreviousCompletedLegs only get their waypoint
                    // now, because AddLegToWaypointsModel refuses them until all of their
                    // prerequisites are complete.
                    if (nextLeg.PreviousCompletedLegs.Contains(leg.LegId))
                    {
                        AddLegToWaypointsModel(nextLeg);
                    }
                }

                if (!_signatureStarted)
                {
                    CheckLegDepart(leg);
                }

                // Reset any output that was driven until the leg is complete
                if (_validationOutput != QuestionGroupResultTypes.DoNothing)
                {
                    var m16 = ServicesList.Instance["M16"] as IM16Service;

                    if (m16 != null)
                    {
                        switch (_validationOutput)
                        {
                            case QuestionGroupResultTypes.Blink:
                                m16.SetOutputState(4);
                                break;

                            case QuestionGroupResultTypes.High:
                                m16.SetOutputState(1);
                                break;
                        }
                    }
                }
            }

            SafeLegStatusChanged();
        }

        /// <summary>
        /// Add a leg to the way points
        /// </summary>
        /// <param name="leg">the leg to add</param>
        protected virtual void AddLegToWaypointsModel(ILeg leg)
        {
            // Cleanup way point model
            if (leg.Status == LegStatus.Skipped)
            {
                // Skipped legs never get a geofence.
                return;
            }

            // Only add the waypoint if all the legs preceding it in this job are complete.
            if (IsAllPreviousLegsCompleted(leg))
            {
                _checkWaypointModel.AddCheckWaypoint(_checkWaypoints[leg.LegId]);
            }
        }

        /// <summary>
        /// Remove a leg from the waypoints
        /// </summary>
        /// <param name="leg">the leg to remove</param>
        protected void RemoveLegFromWaypointsModel(ILeg leg)
        {
            _checkWaypointModel.RemoveCheckWaypoint(_checkWaypoints[leg.LegId]);
        }

        /// <summary>
        /// Called when the iterator is used to go thru all the legs in the shell job
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _job.GetEnumerator();
        }

        /// <summary>
        /// Get the correct output value for a given legAction. This is used by the ExpectedWayPoints model to set
        /// the correct mask when creating an arrived packet
        /// </summary>
        /// <param name="leg">the leg to find the action in</param>
        /// <param name="actionType">the type to find</param>
        /// <returns>the leg action, null if not found</returns>
        public static ILegAction GetLegActionOfType(ILeg leg, LegActionTypes actionType)
        {
            foreach (ILegAction action in leg)
            {
                if (action.LegActionType == actionType)
                {
                    return action;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the job action for the matching JobActionType
        /// </summary>
        /// <param name="jobActionType">the JobAction to search for</param>
        /// <returns>the job action with the matching jobactiontype</returns>
        public IJobAction GetJobActionWithType(JobActionTypes jobActionType)
        {
            foreach (IJobAction c in _job.JobActions)
            {
                if (c.JobActionType == jobActionType)
                {
                    return c;
                }
            }

            return null;
        }

        /// <summary>
        /// Formats the title for the leg based on the location name, pic/drop type,
        /// and container job type predicate
        /// </summary>
        /// <param name="leg">The leg to get the title for</param>
        /// <returns>The title of the leg</returns>
        public string FormatTitle(ILeg leg)
        {
            string title = string.Empty;

            if (leg.LegType == LegTypes.Pickup)
            {
                title = "PU: ";
            }
            else if (leg.LegType == LegTypes.Deliver)
            {
                title = "DL: ";
            }
            // HACK: Container Job
            else if (Job.JobType == JobTypes.ContainerPickup || Job.JobType == JobTypes.Container)
            {
                // Container job types are expected to be wrapped by ShellContainerJob. The cast
                // throws for any other shell.
                switch (((ShellContainerJob)this).FindLegType(leg))
                {
                    case LegTypes.ContainerPickup:
                        title = "PICKUP:";
                        break;
                    case LegTypes.ContainerWait:
                        title = "WAIT:";
                        break;
                    case LegTypes.ContainerDeliver:
                        title = "DELIVER:";
                        break;
                }
            }
            else if (leg.LegType == LegTypes.Undetermined && leg.ActionsCount > 0)
            {
                // Legs of undetermined type take their prefix from the first leg action.
                if (leg[0].LegActionType == LegActionTypes.FreightReady)
                {
                    title = "Co: ";
                }
                else if (leg[0].LegActionType == LegActionTypes.LegCompleted)
                {
                    title = "De:";
                }
                else if (leg[0].LegActionType == LegActionTypes.Pickup)
                {
                    title = "PU:";
                }
                else if (leg[0].LegActionType == LegActionTypes.Delivery)
                {
                    title = "DL:";
                }
            }

            title += leg.Title;
            // Trim removes the trailing space when the leg title is empty, and any leading space
            // from the title.
            return title.Trim();
        }
        #endregion
    }
}
