/*
 * Keeps the driver's jobs, messages, reference lists, depart waypoints and timed leg-action alerts
 * for the current profile, both in memory and in the database, and keeps them in step with the
 * dispatch server. Run wires everything up: it loads saved state, applies profile overrides, then
 * subscribes to the comms data handler, login, GPS, ignition, rule and barcode sources according
 * to which features are enabled. Incoming server data replaces or merges ShellJob objects in
 * _jobs, swaps negative ids created on the unit for server ids, and saves each change; locally
 * created jobs take ids from a decreasing negative counter. Every change is reported through the
 * Safe... helpers, which raise events only for enabled features and refresh notifications, while
 * one shared timer drives message expiry, leg-action alerts and at-site prompts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelbeMex.Sys.Config;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Threading;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Sys;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bin;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Service;
using MelbeMex.Transport.Mobile.Logistics.Services.ShellApi;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using System.Linq;
using SQLite;
using System.Threading.Tasks;
using System.Threading;
using Pallet = MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using Bus = MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using Container = MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using Delivery = MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using Concrete = MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using Passenger = MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs
{
    public class JobsModel : BaseModel, IJobsModel, IModel, ISummary, IRunnable
    {
        /// <summary>
        /// Signature of OnJobCompleted: the text shown to the driver and the dispatch id of the job
        /// that was just removed as complete.
        /// </summary>
        public delegate void JobCompleted(string message, int dispatchId);

        /// <summary>
        /// Signature of OnJobDeleted. The dispatch id is -1 when every job was deleted at once by
        /// DeleteJob with id 0.
        /// </summary>
        public delegate void JobDeleted(string message, int dispatchId);

        /// <summary>
        /// Handler type for the list-changed and current-job events. It passes this model so
        /// subscribers can read the new state straight from it.
        /// </summary>
        public delegate void JobsModelEvent(JobsModel jobsModel);

        private static ILog _log = LogManager.GetLogger(typeof(JobsModel));

        #region Private Class

        /// <summary>
        /// Queue of scanned barcodes waiting to be handed to a job. Only the first entry is worked
        /// on at a time. BarCodeUsed removes it and starts the next one, and the whole task is
        /// dropped when the queue empties.
        /// </summary>
        private class BarCodeTask
        {
            private List<BarCode> _barCodes = null;
            private bool _taskRunning = false;

            public List<BarCode> BarCodes
            {
                get { return _barCodes; }
            }

            public bool TaskRunning
            {
                get { return _taskRunning; }
                set { _taskRunning = false; }
            }

            /// <summary>
            /// A task always starts holding the barcode that created it, so BarCodes[0] is valid
            /// right after construction.
            /// </summary>
            public BarCodeTask(BarCode barCode)
            {
                _barCodes = new List<BarCode>();
                _barCodes.Add(barCode);
                _taskRunning = true;
            }
        }

        #endregion

        #region Constants

        /// <summary>
        /// Timer cookies. The shared Timer identifies these two timers by these strings, and
        /// Timer_ResponseTimedOut compares the cookie against them. Any other cookie is treated as
        /// a leg-action alert whose AlertAction is passed as data.
        /// </summary>
        private static readonly string JobTemplateTimer = "JobTemplateTimer";
        private static readonly string MessageExpiryTimer = "MessageExpiryTimer";

        #endregion

        #region Private Fields

        /// <summary>
        /// The single stored row per profile. It holds list ids and versions, fleet and driver ids,
        /// the id counter and the current job id. It is null until it is loaded from the database
        /// or first saved.
        /// </summary>
        private JobsModelData _jobsModelData = null;
        /// <summary>
        /// Reference lists start as empty lists of their type, so the getters return a list even
        /// before the server or database supplies a real one. Each list is replaced as a whole by
        /// its change handler, never edited in place.
        /// </summary>
        private List _delayReasons = new List(ListTypes.DelayReasons);
        private List _divisions = new List(ListTypes.Division);
        private List _rejectReasons = new List(ListTypes.RejectReasons);
        private List _palletTypes = new List(ListTypes.PalletTypes);
        private List _trailers = new List(ListTypes.Trailers);
        private List _vehicleUsage = new List(ListTypes.VehicleUsageReasons);
        private List _predefinedMessages = new List(ListTypes.PredefinedMessages);
        private List _jobTemplates = new List(ListTypes.JobTemplates);
        private QuestionList _pickupQuestions = new QuestionList(false);
        private QuestionList _deliveryQuestions = new QuestionList(false);
        private List _fuelStations = new List(ListTypes.FuelStations);
        private List _fleetEmail = new List(ListTypes.FleetEmail);
        private List _driverEmail = new List(ListTypes.DriverEmail);
        /// <summary>
        /// Load type from the driver's login data, or "Unknown" when the login carried none. It
        /// stays null until a login is seen. JobsLoadType falls back to it.
        /// </summary>
        private string _loadType = null;
        /// <summary>
        /// Starts at -1 and changes when a positive fleet id arrives from comms or is read from
        /// storage. FleetEmailAddressChanged keeps only lists whose owner id matches it.
        /// </summary>
        private int _fleetId = -1;
        /// <summary>
        /// Driver id parsed from the login user name. DriverEmailAddressChanged and
        /// GetDriversEmailAddressListId compare against it.
        /// </summary>
        private int _driverId = -1;

        private List<DriverMessage> _messages = null;
        private List<ShellJob> _jobs = null;
        private ICheckWaypointModel _checkWaypointModel = null;
        private IGpsService _gps;

        /// <summary>
        /// Works with _currentGpsUpdateCount and _updateDistanceSpeeed. After the first fix, only
        /// fixes at or above the speed threshold are counted, and the count resets whenever it
        /// reaches _updateDistanceGpsCount. _firstGps is cleared when a Bin job or leg arrives, so
        /// the next fix counts at once.
        /// </summary>
        private int _updateDistanceGpsCount;
        private int _currentGpsUpdateCount = 0;
        private int _updateDistanceSpeeed;
        private bool _firstGps = false;

        /// <summary>
        /// Counter for ids of jobs, legs and actions created on the unit. Run sets it to -1 before
        /// loading, and it only ever decreases, so local ids stay negative and never clash with
        /// server ids. NewJobItemId saves it on every read.
        /// </summary>
        private int _newJobItemId;

        private LegFilter _standardLegFilter;
        private BinLegFilter _binLegFilter;
        private BinLegSort _binLegSort;

        private bool _showJobHistory = false;
        private bool _showCreateJobs = false;
        private bool _showCreateRequestJob = false;
        private bool _showPayinSlip = false;
        private bool _jobsEnabled = false;
        private bool _messagesEnabled = false;
        private bool _fuelEnabled = false;
        private VehicleUsageData _currentUsage;

        private ShellJob _currentJob;
        /// <summary>
        /// Null when no barcode is pending. While it exists, new scans are queued rather than
        /// handled at once.
        /// </summary>
        private BarCodeTask _barCodeTask;
        private bool _disableSendMessage;
        /// <summary>
        /// Maps the dispatch id a job had on the unit to the id the server later gave it, so
        /// FindJob still resolves the old id. Entries are added in NewJob and removed together with
        /// their job in DeleteJob.
        /// </summary>
        private Dictionary<int, int> _unitDispatchIdsToJobIds = new Dictionary<int, int>();
        private IListModel _listModel;
        /// <summary>
        /// These two lists mirror rows in the database for this profile. The add, remove and delete
        /// methods change the list and the table together.
        /// </summary>
        private List<DepartLegWayPoint> _departLegWaypoints = new List<DepartLegWayPoint>();
        private List<AlertAction> _legActionAlerts = new List<AlertAction>();
        /// <summary>
        /// Built from FuelStations by InitialiseFuelStationAreas. CheckFuelStations searches it
        /// when the ignition goes off.
        /// </summary>
        private List<Area> _fuelStationAreas = new List<Area>();
        /// <summary>
        /// Null unless the driver points model supplies a rule of this type. GPRMCReceived breaks
        /// the rule once when the vehicle leaves a station while a fuel declaration was still
        /// expected.
        /// </summary>
        private MDTRule _noDeclartionWhenAtFuelStationMdtRule;
        private bool _ignitionOn;
        /// <summary>
        /// The pallet template chosen for the site the vehicle stopped at. IgnitionChanged sets it
        /// when the ignition goes off, and the JobTemplateTimer branch reads it.
        /// </summary>
        private JobTemplateItem _atSiteJobTemplate;
        private bool _playMessage;
        /// <summary>
        /// Both limits stay at -1 until ProfileUpdated reads the profile overrides.
        /// </summary>
        private int _passengerBarcodeLengthMin = -1;
        private int _passengerBarcodeLengthMax = -1;

        #endregion

        #region Constructor

        public JobsModel() : base()
        {
        }

        /// <summary>
        /// Reads the config defaults. The jobs, messages and fuel flags are later replaced by the
        /// profile's app settings in ProfileUpdated, and the other flags become the defaults for
        /// profile overrides. Run must come after this, because it relies on _jobs and _messages
        /// created here.
        /// </summary>
        public override void Initialise(string name, IConfigSection configSection)
        {
            base.Initialise(name, configSection);
            _messages = new List<DriverMessage>();
            _jobs = new List<ShellJob>();
            _jobsEnabled = configSection["Jobs", true];
            _messagesEnabled = configSection["Messages", true];
            _fuelEnabled = configSection["Fuel", false];
            EmailEnabled = configSection["Email", false];
            _updateDistanceGpsCount = configSection["UpdateDistanceGpsCount", 5];
            _updateDistanceSpeeed = configSection["UpdateDistanceSpeeed", 40];
            _showJobHistory = configSection["ShowJobHistory", false];
            _showCreateJobs = configSection["ShowCreateJob", false];
            _disableSendMessage = configSection["DisableSendMessage", false];
            _showCreateRequestJob = configSection["ShowCreateRequestJob", false];
            _showPayinSlip = configSection["ShowPayinSlip", false];
        }

        #endregion

        #region Properties

        public bool JobsEnabled
        {
            get { return _jobsEnabled; }
        }

        public bool MessagesEnabled
        {
            get { return _messagesEnabled; }
        }

        public bool FuelEnabled
        {
            get { return _fuelEnabled; }
        }

        public bool EmailEnabled { get; private set; }

        public event IJobsModelEvent OnDriverMessagesUpdated;

        public event IJobsModelEvent OnDriverMessageReadChanged;

        public List<DriverMessage> Messages
        {
            get { return _messages; }
        }

        /// <summary>
        /// Counts only received messages. Sent messages are skipped, and SaveSentMessage stores
        /// them as read in any case.
        /// </summary>
        public bool UnreadMessages
        {
            get
            {
                foreach (DriverMessage message in _messages)
                {
                    if (!message.Sent)
                    {
                        if (!message.IsRead)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Uses the same filter as UnreadMessages. CreateNotification reports this as the new
        /// message count.
        /// </summary>
        public int UnreadMessagesCount
        {
            get
            {
                int count = 0;
                foreach (DriverMessage msg in _messages)
                {
                    if ((!msg.IsRead) && (!msg.Sent)) count++;

                }
                return count;
            }
        }

        public int ReceivedMessagesCount
        {
            get
            {
                int count = 0;
                foreach (DriverMessage msg in _messages)
                {
                    if (!msg.Sent)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Includes completed jobs that stay in the list while they wait for a new leg or a
        /// signature.
        /// </summary>
        public int JobsCount
        {
            get { return _jobs.Count; }
        }

        /// <summary>
        /// Built fresh on every call in list order, so changing the returned list does not touch
        /// _jobs.
        /// </summary>
        public List<int> JobDispatchIDs
        {
            get
            {
                List<int> ids = new List<int>();
                foreach (ShellJob job in _jobs)
                {
                    ids.Add(job.Job.DispatchId);
                }
                return ids;
            }
        }

        /// <summary>
        /// A job can stay in _jobs while Complete if it still waits for a new leg or signature (see
        /// JobStatusChanged), so this count can be lower than JobsCount.
        /// </summary>
        public int NonCompletedJobsCount
        {
            get
            {
                return _jobs.Count(n => n.Job.Status != JobStatus.Complete);
            }
        }

        /// <summary>
        /// Unlike the unread counters, this counts every message, sent or received. Example: three
        /// messages with two unread gives "3 messages of which 2 are new messages". With no unread
        /// message the count phrase stands alone.
        /// </summary>
        public string MessageSummary
        {
            get
            {
                string summary;
                if (_messages.Count == 0)
                {
                    summary = "You have no messages";
                }
                else if (_messages.Count == 1)
                {
                    summary = "1 message";
                }
                else
                {
                    summary = String.Format("{0} messages", _messages.Count);
                }
                // sumation of unread messages.
                int unreadCount = 0;
                foreach (DriverMessage msg in _messages)
                {
                    if (!msg.IsRead)
                    {
                        unreadCount++;
                    }
                }
                if (unreadCount == 1)
                {
                    summary = String.Format("{0} of which 1 is a new message", summary);
                }
                else if (unreadCount > 1)
                {
                    summary = String.Format("{0} of which {1} are new messages", summary, unreadCount);
                }
                return summary;
            }
        }

        /// <summary>
        /// Example: jobs and messages both enabled, two jobs, and one message that is unread gives
        /// "You have 2 jobs\n1 message of which 1 is a new message". When jobs are disabled, the
        /// message summary is returned on its own whatever the messages flag says.
        /// </summary>
        public string Summary
        {
            get
            {
                string jobSummary = null;
                if (_jobsEnabled)
                {
                    if (_jobs.Count == 0)
                    {
                        jobSummary = "There are no jobs";
                    }
                    else if (_jobs.Count == 1)
                    {
                        jobSummary = "You have 1 job";
                    }
                    else
                    {
                        jobSummary = String.Format("You have {0} jobs", _jobs.Count);
                    }
                }
                if (_jobsEnabled && _messagesEnabled)
                {
                    return String.Format("{0}\n{1}", jobSummary, MessageSummary);
                }
                if (!_jobsEnabled)
                {
                    return MessageSummary;
                }
                if (!_messagesEnabled)
                {
                    return jobSummary;
                }
                return string.Empty;
            }
        }

        public event SummaryEvent OnSummaryChanged;

        public string LoadType
        {
            get { return _loadType; }
        }

        /// <summary>
        /// Post-decrement: the getter returns the current value, then moves the counter one lower
        /// and saves it. Example: a counter of -5 returns -5 and leaves -6. Every read therefore
        /// hands out a new id and writes to the database.
        /// </summary>
        public int NewJobItemId
        {
            get
            {
                int id = _newJobItemId--;
                SaveJobsModelData();
                return id;
            }
        }

        /// <summary>
        /// Setting the filter refreshes the summary legs of jobs that use the standard filter.
        /// Other jobs keep their current summary.
        /// </summary>
        public LegFilter StandardLegFilter
        {
            get
            {
                return _standardLegFilter;
            }
            set
            {
                _standardLegFilter = value;
                foreach (ShellJob job in _jobs)
                {
                    if (job.UseStandardLegFilter)
                    {
                        job.UpdateSummaryLegs();
                    }
                }
            }
        }

        public BinLegFilter BinLegFilter
        {
            get { return _binLegFilter; }
        }

        public BinLegSort BinLegSort
        {
            get { return _binLegSort; }
        }

        public bool ShowJobHistory
        {
            get { return _showJobHistory; }
        }

        public bool ShowCreateJobs
        {
            get { return _showCreateJobs; }
        }

        public bool ShowCreateRequestJob
        {
            get { return _showCreateRequestJob; }
        }

        public bool ShowPayinSlip
        {
            get { return _showPayinSlip; }
        }

        /// <summary>
        /// Raises OnCurrentJobChanged first. Then, if barcodes are queued and the new job is not
        /// null, it hands the first queued code to UseBarCode. Setting null only logs and notifies.
        /// </summary>
        public ShellJob CurrentJob
        {
            get
            {
                return _currentJob;
            }
            set
            {
                _currentJob = value;
                if (_currentJob != null)
                {
                    _log.DebugFormat("setting current job to {0}", _currentJob.Job.DispatchId);
                }
                else
                {
                    _log.Debug("setting current job to null");
                }
                SafeCurrentJobChanged();
                // UseBarCode does not take the code out of the queue; only BarCodeUsed removes it.
                if (_currentJob != null && _barCodeTask != null && _barCodeTask.TaskRunning && _barCodeTask.BarCodes.Count > 0)
                {
                    UseBarCode(_barCodeTask.BarCodes[0]);
                }
            }
        }

        public bool DisableSendMessage { get { return _disableSendMessage; } }

        /// <summary>
        /// Read from the CurrentProfile service on every use, so database rows follow whichever
        /// profile is active at the time of the call.
        /// </summary>
        private int ProfileId
        {
            get { return ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId; }
        }

        #endregion

        #region Public Methods

        public MelbeMex.Transport.GenericProtocol.Logistics.Lists.List DelayReasons
        {
            get { return _delayReasons; }
        }

        public MelbeMex.Transport.GenericProtocol.Logistics.Lists.List Divisions
        {
            get { return _divisions; }
        }

        public MelbeMex.Transport.GenericProtocol.Logistics.Lists.List RejectReasons
        {
            get { return _rejectReasons; }
        }

        public MelbeMex.Transport.GenericProtocol.Logistics.Lists.List PalletTypes
        {
            get { return _palletTypes; }
        }

        public MelbeMex.Transport.GenericProtocol.Logistics.Lists.List Trailers
        {
            get { return _trailers; }
        }

        public MelbeMex.Transport.GenericProtocol.Logistics.Lists.List VehicleUsages
        {
            get { return _vehicleUsage; }
        }

        public MelbeMex.Transport.GenericProtocol.Logistics.Lists.List PredefinedMessages
        {
            get { return _predefinedMessages; }
        }

        public QuestionList PickupQuestions
        {
            get { return _pickupQuestions; }
        }

        public QuestionList DeliveryQuestions
        {
            get { return _deliveryQuestions; }
        }

        public MelbeMex.Transport.GenericProtocol.Logistics.Lists.List FuelStations
        {
            get { return _fuelStations; }
        }

        /// <summary>Current fuel station. If driver at a fuel station - this will set.</summary>
        public Area CurrentFuelStation { get; set; }

        /// <summary>If set then confirmation pop up window is displayed if the driver enterers a fuel declaration.</summary>
        public bool CheckForFuelInput { get; set; }

        /// <summary>Message text from predefined messages.</summary>
        public string PredefinedMessageText(int messageId)
        {
            try
            {
                // Any failure of the lookup, such as an id missing from the list, yields null
                // rather than an exception.
                return _predefinedMessages[messageId].Name;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Return list of email addresses for fleet.</summary>
        public List FleetEmailAddressList
        {
            get { return _fleetEmail; }
        }

        /// <summary>Return list of email addresses for this driver.</summary>
        public List DriverEmailAddressList
        {
            get { return _driverEmail; }
        }

        /// <summary>Current vehicle usage reason.  This will be null if no usage reason has been set.</summary>
        public VehicleUsageData CurrentUsage
        {
            get { return _currentUsage; }
            set
            {
                _currentUsage = value;
                // Setting the usage to null also deletes the profile's stored usage row. A
                // non-null value replaces it with a row for the current profile.
                if (value == null)
                {
                    Database.GetConnection(CancellationToken.None).ExecuteAsync(string.Format("DELETE FROM VehicleUsageData WHERE ProfileId = {0}", ProfileId));
                }
                else
                {
                    // The delete is waited on so it finishes before the insert and cannot remove
                    // the new row. The row is tagged with the current profile before it is
                    // inserted.
                    Database.GetConnection(CancellationToken.None).ExecuteAsync("DELETE FROM VehicleUsageData WHERE ProfileId = ?", ProfileId).Wait();
                    _currentUsage.ProfileId = ProfileId;
                    Database.GetConnection(CancellationToken.None).InsertAsync(_currentUsage);
                }
            }
        }

        /// <summary>
        /// Counts jobs the driver has not opened yet. CreateNotification reports this as the new
        /// job count.
        /// </summary>
        public int UnreadJobsCount
        {
            get
            {
                int count = 0;
                foreach (ShellJob job in _jobs)
                {
                    if (!job.IsJobReadByDriver)
                        count++;
                }
                return count;
            }
        }

        /// <summary>
        /// Returns the first unread job in list order, or null when every job is read.
        /// </summary>
        public ShellJob FirstUnreadJob
        {
            get
            {
                foreach (ShellJob job in _jobs)
                {
                    if (!job.IsJobReadByDriver)
                        return job;
                }
                return null;
            }
        }

        public bool UnreadJobs
        {
            get
            {
                foreach (ShellJob job in _jobs)
                {
                    if (!job.IsJobReadByDriver)
                        return true;
                }
                return false;
            }
        }

        public int PassengerBarcodeLengthMax { get { return _passengerBarcodeLengthMax; } }

        public int PassengerBarcodeLengthMin { get { return _passengerBarcodeLengthMin; } }

        public MelbeMex.Transport.GenericProtocol.Logistics.Lists.List JobTemplates
        {
            get { return _jobTemplates; }
        }

        /// <summary>
        /// Gives the email list id only for the driver id this model currently holds. Any other
        /// driver gets ListId(-1, -1).
        /// </summary>
        public ListId GetDriversEmailAddressListId(int driverId)
        {
            if (_driverId == driverId)
            {
                return _driverEmail.Id;
            }
            else
            {
                return new ListId(-1, -1);
            }
        }

        /// <summary>
        /// Builds a job on the unit from a template, stores it and reports it to the server. The
        /// job, its first leg and its actions all take negative ids from NewJobItemId, and NewJob
        /// later swaps the job for the server's copy. customerListId and extraInfo are read by
        /// position: Pallets uses customerListId[0..3], extraInfo[0] as pallet loads and
        /// extraInfo[1] as the items list. Bed, Service and Pallets also send customerListId[0]
        /// with the new leg.
        /// </summary>
        public void SendCreateNewJob(JobTemplateItem template, string jobRef, int jobRefInt, string docketNumber, string title, AddressItem customer, ListId[] customerListId, List<int> selectedIds, int jobCustomerId, ListId jobCustomerListId, params object[] extraInfo)
        {    
            Job job = null;
            // Each case builds the concrete job for the type and fills in list ids from the
            // template. JobFieldIds[i] says which role ListIds[i] plays, so the two lists are read
            // in step.
            switch (template.JobType)
            {
                case JobTypes.Bin:
                    job = new BinJob();
                    break;

                case JobTypes.Pallets:
                    {
                        PalletsJob palletJob = new PalletsJob();
                        // Pallet jobs made here are not auto-completed. The driver-supplied
                        // customer and question lists fill the pickup and delivery slots in the
                        // order 0 to 3.
                        palletJob.AutoComplete = false;
                        job = palletJob;
                        // these are the lists the driver has supplied wth customer sites lists and questions list.
                        palletJob.PickupCustomersListId = customerListId[0];
                        palletJob.PickupQuestionsId = customerListId[1];
                        palletJob.DeliveryCustomersListId = customerListId[2];
                        palletJob.DeliveryQuestionsId = customerListId[3];
                        // The items list id is taken only when a ListId is passed as the second
                        // extra argument. Otherwise the job keeps its own default.
                        if (extraInfo != null && extraInfo.Length > 1 && extraInfo[1] is ListId)
                        {
                            palletJob.ItemsListId = extraInfo[1] as ListId;
                        }

                        // Ad hoc items, the transfer client settings and the trackable-asset
                        // switch all come from the template's pallet info, which must be set for
                        // pallet templates.
                        palletJob.DriverAdhocItems = template.PalletJobTemplateInfo.DriverAdhocItems;

                        // pallet transfer setups
                        palletJob.PalletTransferClientListId = template.PalletJobTemplateInfo.PalletTransferClientListId;
                        palletJob.PalletTransferClientUniqueKey = template.PalletJobTemplateInfo.PalletTransferClientUniqueKey;

                        palletJob.PalletTransferUsed = template.PalletJobTemplateInfo.PalletTransferUsed;
                        palletJob.TrackableAssetLegActionsEnabled = template.PalletJobTemplateInfo.TrackableAssetLegActionsUsed;

                        // The transfer lists sit at template positions 11 to 13 and are read only
                        // when the template has at least 14 ids. Shorter templates get ListId(-1,
                        // -1) for all three.
                        if (template.ListIds.Count >= 14)
                        {
                            palletJob.PalletTransferCustomerListId = template.ListIds[11];
                            palletJob.PalletTransferVendorsListId = template.ListIds[12];
                            palletJob.PalletTransferAccountIdsListId = template.ListIds[13];
                        }
                        else
                        {
                            palletJob.PalletTransferCustomerListId = new ListId(-1, -1);
                            palletJob.PalletTransferVendorsListId = new ListId(-1, -1);
                            palletJob.PalletTransferAccountIdsListId = new ListId(-1, -1);
                        }


                    }
                    break;


                case JobTypes.Passenger:
                    // Passenger jobs made on the unit always create their stops manually, using
                    // the radius and spacing set here, and are not manifest jobs.
                    job = new MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger.PassengerJob();
                    (job as MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger.PassengerJob).CreateManualStops = true;
                    (job as MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger.PassengerJob).DefaultRadiusForStop = 20;
                    (job as MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger.PassengerJob).MinDistanceBetweenStops = 100;
                    (job as MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger.PassengerJob).PassengerManifestJob = false;
                    break;

                case JobTypes.Recovery:
                    job = new MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Recovery.RecoveryJob();
                    break;

                case JobTypes.Service:
                    {
                        ServiceJob serviceJob = new ServiceJob();
                        // Field id 1 collects dispatch parts lists and field id 2 collects driver
                        // parts lists. Other ids are ignored here; CreateServiceAction and
                        // CreateQuestionAction read them later.
                        for (int i = 0; i < template.JobFieldIds.Count; i++)
                        {
                            if (template.JobFieldIds[i] == 1)
                            {
                                serviceJob.PartsListForDispatch.Add(template.ListIds[i]);
                            }
                            else if (template.JobFieldIds[i] == 2)
                            {
                                serviceJob.PartsListForDriver.Add(template.ListIds[i]);
                            }
                        }
                        job = serviceJob;
                    }
                    break;

                case JobTypes.Delivery:
                    {
                        MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery.DeliveryJob deliveryJob = new MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery.DeliveryJob();
                        // Delivery jobs made on the unit are not auto-completed. The driver may
                        // add actions and legs but not ad hoc items.
                        deliveryJob.AutoComplete = false;
                        deliveryJob.DriverCanCreateActions = true;
                        deliveryJob.DriverCanCreateLegs = true;
                        deliveryJob.DriverAdhocItems = false;
                        // Each matching field id overwrites its property, so if a template repeats
                        // an id the last one wins.
                        for (int i = 0; i < template.JobFieldIds.Count; i++)
                        {
                            if (template.JobFieldIds[i] == 1)
                            {
                                deliveryJob.ItemsListId = template.ListIds[i];
                            }
                            else if (template.JobFieldIds[i] == 2)
                            {
                                deliveryJob.PickupCustomersListId = template.ListIds[i];
                            }
                            else if (template.JobFieldIds[i] == 3)
                            {
                                deliveryJob.PickupQuestionsId = template.ListIds[i];
                            }
                            else if (template.JobFieldIds[i] == 4)
                            {
                                deliveryJob.DeliveryCustomersListId = template.ListIds[i];
                            }
                            else if (template.JobFieldIds[i] == 5)
                            {
                                deliveryJob.DeliveryQuestionsId = template.ListIds[i];
                            }
                            else if (template.JobFieldIds[i] == 9)
                            {
                                deliveryJob.DelayQuestionsId = template.ListIds[i];
                            }
                            else if (template.JobFieldIds[i] == 10)
                            {
                                deliveryJob.RejectQuestionsId = template.ListIds[i];
                            }
                        }
                        job = deliveryJob;
                    }
                    break;

                case JobTypes.Bus:
                    {
                        MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus.BusJob busJob = new MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus.BusJob();
                        for (int i = 0; i < template.JobFieldIds.Count; i++)
                        {
                            if (template.JobFieldIds[i] == 1)
                            {
                                busJob.StopListId = template.ListIds[i];
                            }
                            else if (template.JobFieldIds[i] == 2)
                            {
                                busJob.TicketListId = template.ListIds[i];
                            }
                        }
                        // With no stop list from the template (an id of zero or below), the bus
                        // job falls back to manual stops with the spacing and radius set here.
                        if (busJob.StopListId.Id <= 0)
                        {
                            busJob.CreateManualStops = true;
                            busJob.MinDistanceBetweenStops = 100;
                            busJob.DefaultRadiusForStop = 50;
                        }
                        job = busJob;
                    }
                    break;

                default:
                    // Other types get a plain Job carrying the template's type. CreateShellJob
                    // still maps it to the matching shell class, for example Bed to
                    // ShellSimpleJob.
                    job = new Job();
                    job.JobType = template.JobType;
                    break;
            }

            if (job != null)
            {
                job.Title = title;
                job.JobReference = jobRef;
                job.JobReferenceInt = jobRefInt;
                job.DocketNumber = docketNumber;
                // Each read of NewJobItemId uses up and saves a new negative id, so the dispatch
                // id, the leg id and each action id all differ.
                job.DispatchId = NewJobItemId;

                // Bed and Service jobs get one leg at the customer's address and position, titled
                // with the customer name.
                if (template.JobType == JobTypes.Bed ||
                    template.JobType == JobTypes.Service)
                {
                    Leg leg = new Leg();
                    leg.DispatchId = job.DispatchId;
                    leg.LegId = NewJobItemId;
                    leg.LegNumber = 1;
                    LegLocation location = new LegLocation();
                    location.Address = customer.Address;
                    location.Latitude = customer.Latitude;
                    location.Longitude = customer.Longitude;
                    location.Name = customer.Name;
                    location.Radius = customer.Radius;
                    leg.Location = location;
                    leg.Title = customer.Name;
                    if (template.JobType == JobTypes.Bed)
                    {
                        // Bed jobs get a single question action numbered 1, taken from the field-2
                        // list.
                        this.CreateQuestionAction(1, leg, template, 2);
                    }
                    else if (template.JobType == JobTypes.Service)
                    {
                        // Service actions are numbered in order. Example: if a field-5 question
                        // list is found, the order is question 0, service 1, question 2. If not,
                        // it is service 0 and then the field-6 question at 1.
                        int actionNumber = 0;
                        if (this.CreateQuestionAction(actionNumber, leg, template, 5))
                        {
                            actionNumber++;
                        }
                        this.CreateServiceAction(actionNumber, leg, template, selectedIds);
                        actionNumber++;
                        this.CreateQuestionAction(actionNumber, leg, template, 6);
                    }
                    job.AddLeg(leg);
                }
                else if (template.JobType == JobTypes.Pallets)
                {
                    // Pallet jobs start with an auto-completing pickup leg at the customer. It
                    // holds a pickup action and a pickup-questions action, both numbered 0.
                    PalletsPickupLeg leg = new PalletsPickupLeg();
                    leg.DispatchId = job.DispatchId;
                    leg.LegId = NewJobItemId;
                    leg.LegNumber = 1;
                    leg.AutoComplete = true;
                    LegLocation location = new LegLocation();
                    location.Address = customer.Address;
                    location.Latitude = customer.Latitude;
                    location.Longitude = customer.Longitude;
                    location.Name = customer.Name;
                    location.Radius = customer.Radius;
                    leg.Location = location;
                    leg.Title = customer.Name;
                    PalletsPickupAction action = new PalletsPickupAction();
                    action.LegActionId = NewJobItemId;
                    action.LegActionNumber = 0;
                    action.LegId = leg.LegId;
                    action.LegActionType = LegActionTypes.PalletPickup;
                    // Pallet loads are attached only when extraInfo[0] is a List<PalletLoad>.
                    if (extraInfo != null && extraInfo.Length > 0 && extraInfo[0] is List<PalletLoad>)
                    {
                        action.Pallets = extraInfo[0] as List<PalletLoad>;
                    }
                    leg.AddLegAction(action);

                    PalletsQuestionAction action2 = new PalletsQuestionAction();
                    action2.LegActionId = NewJobItemId;
                    action2.LegActionNumber = 0;
                    action2.LegId = leg.LegId;
                    action2.LegActionType = LegActionTypes.PalletPickupQuestions;
                    leg.AddLegAction(action2);

                    job.AddLeg(leg);
                }

                // The shell is wired up, added to _jobs and saved before anything is sent. The job
                // therefore already exists in memory and in the database when the server replies
                // with ids.
                ShellJob shellJob = this.CreateShellJob(job.JobType, job);
                if (shellJob is Pallet.ShellPalletJob && shellJob != null && template != null && template.PalletJobTemplateInfo != null)
                {
                    (shellJob as Pallet.ShellPalletJob).PalletJobTemplateInfo = template.PalletJobTemplateInfo;
                }

                // Handlers are attached so that status, leg and read changes from this job reach
                // JobStatusChanged, JobLegStatusChanged and JobReadByDriver.
                shellJob.GetLists();
                shellJob.OnJobStatusChanged += JobStatusChanged;
                shellJob.OnLegStatusChanged += JobLegStatusChanged;
                shellJob.OnJobReadByDriver += JobReadByDriver;
                _jobs.Add(shellJob);
                shellJob.SaveJob();
                // Listeners hear about the new job before it is sent to the server.
                SafeSummaryChanged();
                SafeJobReadChanged(job.DispatchId);
                SafeJobsChanged(job.DispatchId);

                InterfaceCommsService communicationsService = ServicesList.Instance["Mcc"] as InterfaceCommsService;

                List<UnitCreateJobSegment.NewLegInfo> legIds = new List<UnitCreateJobSegment.NewLegInfo>();
                // The template's own id and the id of the template list are sent so the server
                // knows which template the job came from.
                communicationsService.DataHandler.SendCreateNewJob(template.JobTemplateId, _jobTemplates.Id, job, legIds, jobCustomerId, jobCustomerListId);

                // The first leg is reported separately with the customer item id and
                // customerListId[0]. Pallet jobs also get their completion actions built for that
                // leg.
                if (template.JobType == JobTypes.Bed ||
                    template.JobType == JobTypes.Service)
                {
                    communicationsService.DataHandler.SendCreateNewLeg(job[0], customer.ItemId, customerListId[0]);
                }
                else if (template.JobType == JobTypes.Pallets)
                {
                    communicationsService.DataHandler.SendCreateNewLeg(job[0], customer.ItemId, customerListId[0]);
                    shellJob.CreateCompleteActions(job[0]);
                }

                // When a scan is waiting and no job is current, a new job that takes barcodes
                // becomes current. The CurrentJob setter then hands it the queued code.
                if (_currentJob == null && shellJob.AcceptBarCode && _barCodeTask != null)
                {
                    CurrentJob = shellJob;
                }

            }
        }

        /// <summary>
        /// Adds a QuestionAction for the first template list whose field id matches and which the
        /// list model already holds as a question list, without downloading. Returns true when an
        /// action was added. It returns false otherwise, for example when the template has no such
        /// field or the list is not cached.
        /// </summary>
        private bool CreateQuestionAction(int actionNumber, ILeg leg, JobTemplateItem template, int jobFieldId)
        {
            foreach (ListId listId in template.ListIds)
            {
                for (int i = 0; i < template.JobFieldIds.Count; i++)
                {
                    if (template.JobFieldIds[i] == jobFieldId)
                    {
                        IList list = _listModel.GetListNoDownload(template.ListIds[i]);
                        if (list != null && list.ListType == ListTypes.Question)
                        {
                            QuestionAction action = new QuestionAction();
                            action.LegActionId = NewJobItemId;
                            action.LegActionNumber = actionNumber;
                            action.LegId = leg.LegId;
                            // The default id is replaced at once by the cached list's id.
                            action.QuestionListId = new ListId(-1, -1);
                            action.QuestionListId = list.Id;
                            leg.AddLegAction(action);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// selectedIds must hold at least two entries: [0] is the service job type and [1] is the
        /// priority. Field ids 7 and 8 pick the lists those two values come from.
        /// </summary>
        private void CreateServiceAction(int actionNumber, Leg leg, JobTemplateItem template, List<int> selectedIds)
        {
            ServiceLegAction action = new ServiceLegAction();
            action.LegActionId = NewJobItemId;
            action.LegActionNumber = actionNumber;
            action.LegId = leg.LegId;
            action.PriorityId = selectedIds[1];
            action.ServiceJobTypeId = selectedIds[0];
            for (int i = 0; i < template.JobFieldIds.Count; i++)
            {
                if (template.JobFieldIds[i] == 7)
                {
                    action.ServiceJobTypeList = template.ListIds[i];
                }
                else if (template.JobFieldIds[i] == 8)
                {
                    action.PriorityList = template.ListIds[i];
                }
            }
            leg.AddLegAction(action);
        }

        /// <summary>
        /// Clears storage, then memory. The message id -1 tells read listeners that no single
        /// message is meant.
        /// </summary>
        public void DeleteAllDriverMessages()
        {
            Database.GetConnection(System.Threading.CancellationToken.None).ExecuteAsync(string.Format("DELETE from DriverMessage where ProfileId = {0}", ProfileId));
            _messages.Clear();
            SafeDriverMessagesUpdated();
            SafeDriverMessageRead(-1);
            SafeSummaryChanged();
        }

        /// <summary>
        /// Sent messages get no MessageId and no read or reply handlers. They are stored as read,
        /// so the unread counts skip them.
        /// </summary>
        public void SaveSentMessage(string message, bool isReply = false)
        {
            DriverMessage driverMessage = new DriverMessage();
            driverMessage.ProfileId = ProfileId;
            driverMessage.Date = DateTime.Now;
            driverMessage.Message = message;
            driverMessage.Sent = true;
            driverMessage.IsRead = true;              //Assume that read on driver as they createdit
            driverMessage.IsReply = isReply;
            Database.GetConnection(System.Threading.CancellationToken.None).InsertAsync(driverMessage);
            _messages.Add(driverMessage);
            SafeDriverMessagesUpdated();
        }

        /// <summary>
        /// Used both when the driver deletes a message and when a message expires. It raises the
        /// update, read and summary events with the deleted message's id.
        /// </summary>
        public void DeleteDriverMessage(DriverMessage message)
        {
            Database.GetConnection(System.Threading.CancellationToken.None).DeleteAsync(message);
            _messages.Remove(message);
            SafeDriverMessagesUpdated();
            SafeDriverMessageRead(message.MessageId);
            SafeSummaryChanged();
        }

        /// <summary>
        /// Returns false when the leg's job is unknown. In that case message is left as it was
        /// passed in.
        /// </summary>
        public bool CanStartLeg(ILeg leg, ref string message)
        {
            bool result = false;
            ShellJob myJob = FindJob(leg.DispatchId);
            if (myJob != null)
            {
                result = myJob.CanStartLeg(leg, ref message);
            }
            return result;
        }

        public ShellJob FindJob(int dispatchId)
        {
            // An old unit-side id is first translated to the server id it became, so callers still
            // holding a negative local id find the replacement job.
            if (_unitDispatchIdsToJobIds.ContainsKey(dispatchId))
            {
                dispatchId = _unitDispatchIdsToJobIds[dispatchId];
            }
            foreach (ShellJob job in _jobs)
            {
                if (job.Job.DispatchId == dispatchId)
                    return job;
            }
            return null;
        }

        /// <summary>
        /// Returns null when position is at or past the end of the list.
        /// </summary>
        public ShellJob FindJobAtPosition(int position)
        {
            if (position < _jobs.Count)
            {
                return _jobs[position];
            }            
            return null;
        }

        /// <summary>
        /// A pallet job's own load type wins unless it is empty. Otherwise the login load type is
        /// used, which may be null before any login.
        /// </summary>
        public string JobsLoadType(ILeg leg)
        {
            ShellJob job = FindJob(leg.DispatchId);
            if (job != null)
            {
                if (job.Job.JobType == JobTypes.Pallets)
                {
                    string loadType = ((PalletsJob)job.Job).LoadType;
                    if (!loadType.Equals(string.Empty))
                    {
                        return loadType;
                    }
                }
            }
            return _loadType;
        }

        /// <summary>
        /// Stores the bin filter and sort, then refreshes the summary legs of Bin jobs only.
        /// </summary>
        public void UpdateSortFilter(BinLegFilter filter, BinLegSort sort)
        {
            _binLegFilter = filter;
            _binLegSort = sort;
            foreach (ShellJob job in _jobs)
            {
                if (job.Job.JobType == JobTypes.Bin)
                {
                    job.UpdateSummaryLegs();
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The server list handlers all follow one pattern. Data of the wrong type is ignored;
        /// otherwise the list is replaced, its id and version saved, and the event raised, subject
        /// to the feature flag.
        /// </summary>
        private void DelayReasonChanged(object data)
        {
            if (data is List)
            {
                _delayReasons = (List)data;
                SaveJobsModelData();
                SafeDelayReasonsChanged();
            }
        }

        private void DivisionChanged(object data)
        {
            if (data is List)
            {
                _divisions = (List)data;
                SaveJobsModelData();
                SafeDivisionsChanged();
            }
        }

        private void RejectReasonChanged(object data)
        {
            if (data is List)
            {
                _rejectReasons = (List)data;
                SaveJobsModelData();
                SafeRejectReasonsChanged();
            }
        }

        private void PalletTypeChanged(object data)
        {
            if (data is List)
            {
                _palletTypes = (List)data;
                SaveJobsModelData();
                SafePalletTypesChanged();
            }
        }

        private void TrailerChanged(object data)
        {
            if (data is List)
            {
                _trailers = (List)data;
                SaveJobsModelData();
                SafeTrailersChanged();
            }
        }

        private void VehicleUsageChanged(object data)
        {
            if (data is List)
            {
                _vehicleUsage = (List)data;
                SaveJobsModelData();
                SafeVehicleUsageChanged();
            }
        }

        private void PredefinedMessagesChanged(object data)
        {
            if (data is List)
            {
                _predefinedMessages = (List)data;
                SaveJobsModelData();
                SafePredefinedMessagesChanged();
            }
        }

        /// <summary>
        /// Question lists are checked against QuestionList rather than List, matching the type the
        /// list fields hold.
        /// </summary>
        private void PickupQuestionsChanged(object data)
        {
            if (data is QuestionList)
            {
                _pickupQuestions = (QuestionList)data;
                SaveJobsModelData();
                SafePickupQuestionsChanged();
            }
        }

        private void DeliveryQuestionsChanged(object data)
        {
            if (data is QuestionList)
            {
                _deliveryQuestions = (QuestionList)data;
                SaveJobsModelData();
                SafeDeliveryQuestionsChanged();
            }
        }

        /// <summary>
        /// Fuel station areas are rebuilt before saving, so later GPS and ignition checks use the
        /// new stations straight away.
        /// </summary>
        private void FuelStationsChanged(object data)
        {
            if (data is List)
            {
                _fuelStations = (List)data;
                InitialiseFuelStationAreas();
                SaveJobsModelData();
                SafeFuelStationsChanged();
            }
        }

        /// <summary>
        /// Builds one Area per station in list order. CheckFuelStations returns the first area that
        /// contains the position.
        /// </summary>
        private void InitialiseFuelStationAreas()
        {
            _fuelStationAreas.Clear();
            foreach (FuelStationItem station in FuelStations)
            {
                _fuelStationAreas.Add(new Area(station.Location, station));
            }
        }

        /// <summary>
        /// Email lists carry an owner id. Only the list for the current fleet (or, below, the
        /// current driver) is kept; lists for any other owner are dropped.
        /// </summary>
        private void FleetEmailAddressChanged(object data, int ownerId)
        {
            if (data is List && _fleetId == ownerId)
            {
                _fleetEmail = (List)data;
                SaveJobsModelData();
                SafeFleetEmailChanged();
            }
        }

        private void DriverEmailAddressChanged(object data, int ownerId)
        {
            if (data is List && _driverId == ownerId)
            {
                _driverEmail = (List)data;
                SaveJobsModelData();
                SafeDriverEmailChanged();
            }
        }

        private void JobTemplatesChanged(object data)
        {
            if (data is List)
            {
                _jobTemplates = (List)data;
                SaveJobsModelData();
                SafeJobTemplatesChanged();
            }
        }

        /// <summary>
        /// A message already expired on arrival is dropped. An ExpiryDate of DateTime.MinValue
        /// means no expiry. Expiry is compared against UTC.
        /// </summary>
        private void DriverMessageArrived(int id, string message, bool reply, string name, string address, string phoneNumber, double latitude, double longitude, DateTime expiryDate)
        {
            if (expiryDate == DateTime.MinValue || expiryDate > DateTime.UtcNow)
            {
                DriverMessage driverMessage = new DriverMessage();
                driverMessage.MessageId = id;
                driverMessage.Message = message;
                driverMessage.IsReply = reply;
                driverMessage.Date = DateTime.Now;

                driverMessage.Name = name;
                driverMessage.Address = address;
                driverMessage.PhoneNumber = phoneNumber;
                driverMessage.Latitude = latitude;
                driverMessage.Longitude = longitude;
                driverMessage.ExpiryDate = expiryDate;
                driverMessage.ProfileId = ProfileId;

                // Read and reply handlers are attached so that later changes are written back by
                // OnDriverMessageRead and OnDriverMessageReplied.
                Database.GetConnection(System.Threading.CancellationToken.None).InsertAsync(driverMessage);
                _messages.Add(driverMessage);
                driverMessage.OnMessageRead += new DriverMessage.MessageEvent(OnDriverMessageRead);
                driverMessage.OnMessageReplied += new DriverMessage.MessageEvent(OnDriverMessageReplied);
                SafeNewMessage(id, message);
                SafeDriverMessagesUpdated();
                SafeSummaryChanged();
                // Clearing and rearming the expiry timer lets a new message with an earlier expiry
                // move the deadline forward.
                Timer.ClearTimer(MessageExpiryTimer);
                SetExpirationTimer();
            }
        }

        /// <summary>
        /// Handles a job from the server. An ownerId other than JOB_WAS_NOT_CREATED_ON_UNIT is the
        /// unit-side dispatch id of a job this unit created, so the server copy replaces that job.
        /// Example: local job -3 gets server id 1200. ownerId is -3, so the old job is found and
        /// replaced, and the map gains -3 -&gt; 1200, so FindJob(-3) now finds the new job.
        /// </summary>
        private void NewJob(object data, int ownerId)
        {
            if (data is IJob)
            {
                IJob newJob = (IJob)data;
                _log.Debug("new job arrived");
                int dispatchId = newJob.DispatchId;
                if (ownerId != CreateJobSegment.JOB_WAS_NOT_CREATED_ON_UNIT)
                {
                    dispatchId = ownerId;
                    _log.DebugFormat("job was created on unit with id {0}", dispatchId);
                }

                // A unit-created job that no longer exists here, because it was deleted or
                // completed, has nothing to update, so the data is ignored.
                ShellJob oldJob = FindJob(dispatchId);
                if (oldJob == null && ownerId != CreateJobSegment.JOB_WAS_NOT_CREATED_ON_UNIT)
                {
                    _log.DebugFormat("job update data received for a job (DispatchID = {0}) that no longer exists. Update will be ignored.", ownerId);
                    return;
                }

                // The new shell is built and wired before the old one is released, so job events
                // move to it without a gap.
                ShellJob shellJob = CreateShellJob(newJob.JobType, newJob);
                shellJob.GetLists();
                shellJob.OnJobStatusChanged += JobStatusChanged;
                shellJob.OnLegStatusChanged += JobLegStatusChanged;
                shellJob.OnJobReadByDriver += JobReadByDriver;

                if (oldJob != null)
                {
                    // Template info exists only on the unit, so it is carried over from the old
                    // pallet shell to the new one.
                    if ((oldJob is Pallet.ShellPalletJob) && (shellJob is Pallet.ShellPalletJob))
                    {
                        (shellJob as Pallet.ShellPalletJob).PalletJobTemplateInfo = (oldJob as Pallet.ShellPalletJob).PalletJobTemplateInfo;
                    }

                    // Bus shells are told about the change of dispatch id before the old shell is
                    // detached.
                    if ((oldJob is Bus.ShellBusJob) && (shellJob is Bus.ShellBusJob))
                    {
                        (oldJob as Bus.ShellBusJob).UpdateJobDispatchID(oldJob as Bus.ShellBusJob, shellJob as Bus.ShellBusJob);
                    }

                    _log.Debug("Found existing job");

                    // The old shell is detached from this model, from the waypoint and list
                    // models, and from its own job events, so it no longer acts after being
                    // replaced.
                    oldJob.OnJobStatusChanged -= JobStatusChanged;
                    oldJob.OnLegStatusChanged -= JobLegStatusChanged;
                    oldJob.OnJobReadByDriver -= JobReadByDriver;
                    oldJob.RemoveLegsFromWaypointsModel();
                    oldJob.RemoveListModelEvents();
                    oldJob.RemoveJobEvents();
                    // For unit-created jobs, anything still carrying a negative id has not been
                    // confirmed by the server. Such items are copied onto the server's copy: job
                    // actions with their completed records, whole legs, and actions on legs that
                    // exist in both jobs.
                    if (ownerId != CreateJobSegment.JOB_WAS_NOT_CREATED_ON_UNIT)
                    {
                        _log.Debug("checking if any legs/actions need to be copied from old job to new");
                        foreach (JobAction action in oldJob.Job.JobActions)
                        {
                            if (action.JobActionId < 0)
                            {
                                _log.DebugFormat("coping job action {0}", action.JobActionId);
                                action.DispatchId = shellJob.Job.DispatchId;
                                shellJob.Job.AddJobAction(action);

                                ICompletedJobAction compJobAction = oldJob.Job.GetCompletedJobActionWithId(action.JobActionId);
                                if (compJobAction != null)
                                {
                                    _log.DebugFormat("coping completed job action {0}", compJobAction.JobActionId);
                                    shellJob.Job.CompletedJobActions.Add(compJobAction);
                                }
                            }
                        }
                        // Negative-id legs move across whole. Confirmed legs only pass on their
                        // unconfirmed actions.
                        foreach (Leg leg in oldJob.Job)
                        {
                            if (leg.LegId < 0)
                            {
                                _log.DebugFormat("coping leg {0}", leg.LegId);
                                leg.DispatchId = shellJob.Job.DispatchId;
                                shellJob.AddLeg(leg);
                            }
                            else
                            {
                                foreach (ILegAction action in leg)
                                {
                                    if (action.LegActionId < 0)
                                    {
                                        // The matching leg is found by id in the new job. Actions
                                        // whose leg is missing there are not copied.
                                        ILeg newLeg = shellJob.Job.GetLegWithId(leg.LegId);
                                        if (newLeg != null)
                                        {
                                            _log.DebugFormat("coping leg {1} action {0} to new leg {2}", action.LegActionId, leg.LegId, newLeg.LegId);
                                            newLeg.AddLegAction(action);

                                            ICompetedAction compAction = leg.GetCompletedLegActionWithId(action.LegActionId);
                                            if (compAction != null)
                                            {
                                                _log.DebugFormat("coping completed leg {1} action {0} to new leg {2}", compAction.LegActionId, leg.LegId, newLeg.LegId);
                                                newLeg.CompletedActions.Add(compAction);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The old shell's state is carried over, then the lists are fetched again
                        // so they cover the copied items.
                        shellJob.UpdateJobState(oldJob);
                        shellJob.GetLists();
                    }
                    // The new shell takes the old one's place, so the job keeps its position in
                    // the list.
                    int index = _jobs.IndexOf(oldJob);
                    _log.DebugFormat("replacing existing job {0} with {1}", oldJob.Job.DispatchId, newJob.DispatchId);
                    _jobs[index] = shellJob;

                    // Keyed by the id used to find the old job, so a repeat update for the same
                    // unit id replaces the mapping instead of adding a second entry.
                    if (_unitDispatchIdsToJobIds.ContainsKey(dispatchId))
                    {
                        _unitDispatchIdsToJobIds[dispatchId] = newJob.DispatchId;
                    }
                    else
                    {
                        _unitDispatchIdsToJobIds.Add(dispatchId, newJob.DispatchId);
                    }

                    // If the replaced job was current, the new shell becomes current, which also
                    // hands it any queued barcode.
                    if (_currentJob != null && _currentJob.Job.DispatchId == oldJob.Job.DispatchId)
                    {
                        CurrentJob = shellJob;
                    }

                    // The old job's database rows are removed after the replacement is in place.
                    // The new one is saved below.
                    DeleteJobFromDatabase(oldJob);
                }
                else if (shellJob.Job.Status == JobStatus.Complete)
                {
                    // not going to put this up because its pointless since the job is gone.
                    return;
                }
                else
                {
                    _log.DebugFormat("new job {0} added to list", newJob.DispatchId);
                    // Only brand-new jobs raise the new-job alert and the summary change.
                    // Replacements are announced only through OnJobsChanged below.
                    _jobs.Add(shellJob);
                    SafeNewJob(newJob.DispatchId);
                    SafeSummaryChanged();
                }

                // Reached for replacements and for new jobs. New jobs that arrive complete have
                // already returned.
                shellJob.SaveJob();
                SafeJobsChanged(newJob.DispatchId);

                // A Bin job clears _firstGps so the next GPS fix is counted at once.
                if (newJob.JobType == JobTypes.Bin)
                {
                    _firstGps = false;
                }
                // A replacement that arrives complete is passed to JobStatusChanged, so it is
                // removed if it waits for nothing more.
                if (shellJob.Job.Status == JobStatus.Complete && FindJob(newJob.DispatchId) != null)
                {
                    JobStatusChanged(shellJob);
                }
            }
        }

        /// <summary>
        /// Legs may cover several jobs. The job is looked up only when the dispatch id changes. The
        /// previous job is saved at each switch and the last one after the loop. Example: legs for
        /// 10, 10, 12 save job 10 when 12 starts and job 12 at the end. Legs for unknown jobs are
        /// logged and skipped.
        /// </summary>
        private void NewLegs(object data)
        {
            if (data is List<ILeg>)
            {
                List<ILeg> newLegs = (List<ILeg>)data;
                _log.Debug("new legs arrived, check if it already exist");
                ShellJob myJob = null;
                foreach (ILeg leg in newLegs)
                {
                    if (myJob == null || myJob.Job.DispatchId != leg.DispatchId)
                    {
                        if (myJob != null)
                        {
                            myJob.SaveJob();
                        }
                        myJob = FindJob(leg.DispatchId);
                    }

                    if (myJob != null)
                    {
                        _log.DebugFormat("Updating leg {1} for job {0}", leg.DispatchId, leg.LegId);
                        myJob.AddLeg(leg);
                        if (myJob.Job.JobType == JobTypes.Bin)
                        {
                            _firstGps = false;
                        }
                    }
                    else
                    {
                        _log.ErrorFormat("Received leg {1} for unknown job {0}", leg.DispatchId, leg.LegNumber);
                    }
                }
                if (myJob != null)
                {
                    myJob.SaveJob();
                }
                // -1 tells listeners that several jobs may have changed.
                SafeJobsChanged(-1);
            }
        }

        /// <summary>
        /// dispatchId 0 deletes every job. Handlers are removed before the data, so the jobs raise
        /// no further events into this model.
        /// </summary>
        private void DeleteJob(int dispatchId, string cancelMessage)
        {
            if (dispatchId == 0)
            {
                _log.Debug("Delete all jobs");
                foreach (ShellJob job in _jobs)
                {
                    job.OnJobStatusChanged -= JobStatusChanged;
                    job.OnLegStatusChanged -= JobLegStatusChanged;
                    job.OnJobReadByDriver -= JobReadByDriver;
                    job.RemoveLegsFromWaypointsModel();
                    job.RemoveListModelEvents();
                }
                // Clears the tables and lists. The id map and the current job follow, so nothing
                // still points at a removed job.
                DeleteAllJobs();
                _unitDispatchIdsToJobIds.Clear();
                CurrentJob = null;
                SafeSummaryChanged();

                SafeJobsChanged(-1);
                SafeJobReadChanged(-1);
                if (cancelMessage == null)
                {
                    // A null cancelMessage gets a default text here. For a single job the default
                    // names its job reference.
                    cancelMessage = "All jobs have been deleted";
                }
                SafeJobDeleted(cancelMessage, -1);
            }
            else
            {
                ShellJob oldJob = FindJob(dispatchId);
                if (oldJob != null)
                {
                    oldJob.OnJobStatusChanged -= JobStatusChanged;
                    oldJob.OnLegStatusChanged -= JobLegStatusChanged;
                    oldJob.OnJobReadByDriver -= JobReadByDriver;
                    oldJob.RemoveLegsFromWaypointsModel();
                    oldJob.RemoveListModelEvents();

                    // All unit ids that map to this job are collected first and removed
                    // afterwards, because a Dictionary cannot be changed while its keys are
                    // enumerated.
                    if (_unitDispatchIdsToJobIds.ContainsValue(oldJob.Job.DispatchId))
                    {
                        List<int> oldJobs = new List<int>();
                        foreach (int id in _unitDispatchIdsToJobIds.Keys)
                        {
                            if (_unitDispatchIdsToJobIds[id] == oldJob.Job.DispatchId)
                            {
                                oldJobs.Add(id);
                            }
                        }

                        foreach (int id in oldJobs)
                        {
                            _unitDispatchIdsToJobIds.Remove(id);
                        }
                    }

                    // The job leaves the list before the current job is cleared, so listeners of
                    // that change no longer see it.
                    _jobs.Remove(oldJob);
                    if (CurrentJob != null && CurrentJob.Job.DispatchId == oldJob.Job.DispatchId)
                    {
                        CurrentJob = null;
                    }

                    // The job's waypoints and alerts are deleted along with its own rows.
                    DeleteJobFromDatabase(oldJob);

                    SafeSummaryChanged();
                    SafeJobsChanged(dispatchId);
                    SafeJobReadChanged(dispatchId);
                    if (cancelMessage == null)
                    {
                        cancelMessage = String.Format("Job {0} has been deleted", oldJob.Job.JobReference);
                    }
                    SafeJobDeleted(cancelMessage, dispatchId);
                }
                else
                {
                    _log.ErrorFormat("Received delete job for unknown job {0}", dispatchId);
                }
            }

        }

        /// <summary>
        /// Each leg title is read before that leg is deleted, so the default message can name it.
        /// Example: legs "A" and "B" of job "R1" give "Leg A, B has been deleted from job R1". The
        /// job is saved once after all the deletions.
        /// </summary>
        private void DeleteLegs(int dispatchId, List<int> legs, string cancelMessage)
        {

            ShellJob myJob = FindJob(dispatchId);
            if (myJob != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (int legId in legs)
                {
                    ILeg leg = myJob.Job.GetLegWithId(legId);
                    if (sb.Length > 0)
                    {
                        sb.Append(", ");
                    }
                    sb.Append(leg.Title);
                    myJob.DeleteLeg(legId);
                }
                myJob.SaveJob();
                if (cancelMessage == null)
                {
                    cancelMessage = String.Format("Leg {0} has been deleted from job {1}", sb.ToString(), myJob.Job.JobReference);
                }
                SafeJobDeleted(cancelMessage, dispatchId);
            }
            else
            {
                _log.ErrorFormat("Received delete leg for unknown job {0}", dispatchId);
            }
        }

        /// <summary>
        /// Server reply giving real ids for a leg created on the unit. The leg id, each action's
        /// LegId, and the action ids listed in the reply are all rewritten. Then the job's leg
        /// record is updated under the original id and the job is saved.
        /// </summary>
        private void NewLegIds(object data)
        {
            if (data is SendCreatedLegIdSegment)
            {
                SendCreatedLegIdSegment newIds = (SendCreatedLegIdSegment)data;

                ShellJob job = FindJob(newIds.JobDispatchId);
                if (job != null)
                {
                    Leg leg = job.Job.GetLegWithId(newIds.OriginalLegId) as Leg;
                    if (leg != null)
                    {
                        _log.DebugFormat("updating job {0} leg id {1} to new id {2}", job.Job.DispatchId, leg.LegId, newIds.LegId);
                        leg.LegId = newIds.LegId;
                        foreach (LegAction action in leg)
                        {
                            _log.DebugFormat("updating leg {1} action {0} to new leg id {2}", action.LegActionId, leg.LegId, newIds.LegId);
                            action.LegId = newIds.LegId;
                            // The completed action is looked up by the action's old id, so it is
                            // renamed before the action id changes.
                            if (newIds.LegActionIds.ContainsKey(action.LegActionId))
                            {
                                CompletedAction compAction = leg.GetCompletedLegActionWithId(action.LegActionId) as CompletedAction;
                                if (compAction != null)
                                {
                                    _log.DebugFormat("updating comp action id {0} to new id {1}", compAction.LegActionId, newIds.LegActionIds[action.LegActionId]);
                                    compAction.LegActionId = newIds.LegActionIds[action.LegActionId];
                                }
                                _log.DebugFormat("updating leg action id {0} to new id {1}", action.LegActionId, newIds.LegActionIds[action.LegActionId]);
                                action.LegActionId = newIds.LegActionIds[action.LegActionId];
                            }
                        }
                        // Passes the original id so the job can find the leg under its old id.
                        job.UpdateLegId(newIds.OriginalLegId, leg);

                        job.SaveJob();
                    }
                    else
                    {
                        _log.DebugFormat("Unable to find leg {0}", newIds.OriginalLegId);
                    }
                }
                else
                {
                    _log.DebugFormat("Unable to find job {0}", newIds.JobDispatchId);
                }
            }
        }

        /// <summary>
        /// Renames a job action created on the unit to its server id, together with any completed
        /// records under the old id. Nothing happens when the job or the action is not found.
        /// </summary>
        private void NewJobActionIds(object data)
        {
            if (data is SendCreatedJobActionIdSegment)
            {
                SendCreatedJobActionIdSegment newIds = (SendCreatedJobActionIdSegment)data;

                ShellJob job = FindJob(newIds.JobDispatchId);
                if (job != null)
                {
                    JobAction action = job.Job.GetJobActionWithId(newIds.OriginalJobActionId) as JobAction;
                    if (action != null)
                    {
                        action.JobActionId = newIds.JobActionId;
                        foreach (CompletedJobAction compAction in job.Job.CompletedJobActions)
                        {
                            if (compAction.JobActionId == newIds.OriginalJobActionId)
                            {
                                compAction.JobActionId = newIds.JobActionId;
                            }
                        }

                        job.SaveJob();
                    }
                }
            }
        }

        /// <summary>
        /// Does the same for a leg action. The leg is found by id or, failing that, by searching
        /// every leg for the original action id; the last leg that has it wins.
        /// </summary>
        private void NewLegActionIds(object data)
        {
            if (data is SendCreatedLegActionIdSegment)
            {
                SendCreatedLegActionIdSegment newIds = (SendCreatedLegActionIdSegment)data;

                ShellJob job = FindJob(newIds.JobDispatchId);
                if (job != null)
                {
                    ILeg leg = job.Job.GetLegWithId(newIds.LegId);
                    if (leg == null)
                    {
                        //Find the leg using the actions legActionId
                        foreach (ILeg tleg in job)
                        {
                            if (tleg.GetLegActionWithId(newIds.OriginalLegActionId) != null)
                                leg = tleg;
                        }
                    }
                    if (leg != null)
                    {
                        LegAction action = leg.GetLegActionWithId(newIds.OriginalLegActionId) as LegAction;
                        if (action != null)
                        {
                            action.LegActionId = newIds.LegActionId;
                            foreach (CompletedAction compAction in leg.CompletedActions)
                            {
                                if (compAction.LegActionId == newIds.OriginalLegActionId)
                                {
                                    compAction.LegActionId = newIds.LegActionId;
                                }
                            }

                            job.SaveJob();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A new positive fleet id from comms resets the fleet email list to an empty one until a
        /// list for the new fleet arrives. The change is saved and announced.
        /// </summary>
        private void service_InitDataChanged()
        {
            InterfaceCommsService communicationsService = ServicesList.Instance["Mcc"] as InterfaceCommsService;
            if (communicationsService.FleetId > 0 && _fleetId != communicationsService.FleetId)
            {
                _fleetId = communicationsService.FleetId;
                _fleetEmail = new List(ListTypes.FleetEmail);
                SaveJobsModelData();
                SafeFleetEmailChanged();
            }
        }

        /// <summary>
        /// Rebuilds state from the database for the current profile. Everything is cleared first.
        /// The JobsModelData row then restores the lists by id and version, the fleet and driver
        /// ids, the id counter and the current job id. Messages, jobs, waypoints and alerts load
        /// next, and the current job is picked from the loaded jobs.
        /// </summary>
        private void LoadJobsFromFile()
        {
            try
            {
                int profileId = ProfileId;
                _jobs.Clear();
                _unitDispatchIdsToJobIds.Clear();
                _messages.Clear();
                _departLegWaypoints.Clear();
                _legActionAlerts.Clear();

                Task<List<JobsModelData>> taskJobsModelDatas = Database.GetConnection(CancellationToken.None).Table<JobsModelData>().Where(c => c.ProfileId == profileId).ToListAsync();
                taskJobsModelDatas.Wait();
                int currentDispatchId = -1;
                // No row means this profile has no saved state. The lists keep their defaults and
                // the id counter keeps the value Run set.
                if (taskJobsModelDatas.Result.Count > 0)
                {
                    _jobsModelData = taskJobsModelDatas.Result[0];
                    _delayReasons = LoadList(_jobsModelData.DelayReasonsId, _jobsModelData.DelayReasonsVersion, ListTypes.DelayReasons) as List;
                    _divisions = LoadList(_jobsModelData.DivisionsId, _jobsModelData.DivisionsVersion, ListTypes.Division) as List;
                    _palletTypes = LoadList(_jobsModelData.PalletTypeId, _jobsModelData.PalletTypeVersion, ListTypes.PalletTypes) as List;
                    _predefinedMessages = LoadList(_jobsModelData.PreDefinedMessagesId, _jobsModelData.PreDefinedMessagesVersion, ListTypes.PredefinedMessages) as List;
                    _rejectReasons = LoadList(_jobsModelData.RejectReasonId, _jobsModelData.RejectReasonVersion, ListTypes.RejectReasons) as List;
                    _trailers = LoadList(_jobsModelData.TrailersId, _jobsModelData.TrailersVersion, ListTypes.Trailers) as List;
                    _vehicleUsage = LoadList(_jobsModelData.VehicleUsageId, _jobsModelData.VehicleUsageVersion, ListTypes.VehicleUsageReasons) as List;
                    _pickupQuestions = LoadList(_jobsModelData.PickupQuestionsId, _jobsModelData.PickupQuestionsVersion, ListTypes.Question) as QuestionList;
                    _deliveryQuestions = LoadList(_jobsModelData.DeliveryQuestionsId, _jobsModelData.DeliveryQuestionsVersion, ListTypes.Question) as QuestionList;
                    _fuelStations = LoadList(_jobsModelData.FuelStationsId, _jobsModelData.FuelStationsVersion, ListTypes.FuelStations) as List;
                    // Areas are rebuilt from the restored station list straight away.
                    InitialiseFuelStationAreas();
                    _jobTemplates = LoadList(_jobsModelData.JobTemplatesId, _jobsModelData.JobTemplatesVersion, ListTypes.JobTemplates) as List;
                    _fleetId = _jobsModelData.FleetId;
                    _fleetEmail = LoadList(_jobsModelData.FleetEmailId, _jobsModelData.FleetEmailVersion, ListTypes.FleetEmail) as List;
                    _driverId = _jobsModelData.DriverId;
                    _driverEmail = LoadList(_jobsModelData.DriverEmailId, _jobsModelData.DriverEmailVersion, ListTypes.DriverEmail) as List;
                    // The id counter resumes where it stopped, so new local ids do not repeat
                    // earlier ones.
                    _newJobItemId = _jobsModelData.NewJobItemId;
                    currentDispatchId = _jobsModelData.CurrentJobId;
                }

                LoadDriverMessages(profileId);
                LoadJobs(profileId);
                LoadDepartLegWaypoints(profileId);
                LoadLegActionAlerts(profileId);

                // Restored only if a job with that id was loaded. A stored -1 means there was no
                // current job.
                if (currentDispatchId > 0)
                {
                    foreach (ShellJob shellJob in _jobs)
                    {
                        if (shellJob.Job.DispatchId == currentDispatchId)
                        {
                            CurrentJob = shellJob;
                        }
                    }
                }
                LoadCurrentUsage();
            }
            catch (Exception e)
            {
                // A failure at any step is logged and the load stops at that point. Any list still
                // null is given an empty one so later code can use it.
                _log.Error("Loading jobs", e);
                if (_delayReasons == null)
                {
                    _delayReasons = new List(ListTypes.DelayReasons);
                }
                if (_divisions == null)
                {
                    _divisions = new List(ListTypes.Division);
                }
                if (_palletTypes == null)
                {
                    _palletTypes = new List(ListTypes.PalletTypes);
                }
                if (_predefinedMessages == null)
                {
                    _predefinedMessages = new List(ListTypes.PredefinedMessages);
                }
                if (_rejectReasons == null)
                {
                    _rejectReasons = new List(ListTypes.RejectReasons);
                }
                if (_trailers == null)
                {
                    _trailers = new List(ListTypes.Trailers);
                }
                if (_vehicleUsage == null)
                {
                    _vehicleUsage = new List(ListTypes.VehicleUsageReasons);
                }
                if (_pickupQuestions == null)
                {
                    _pickupQuestions = new QuestionList();
                }
                if (_deliveryQuestions == null)
                {
                    _deliveryQuestions = new QuestionList();
                }
                if (_fuelStations == null)
                {
                    _fuelStations = new List(ListTypes.FuelStations);
                    _fuelStationAreas.Clear();
                }
                if (_jobTemplates == null)
                {
                    _jobTemplates = new List(ListTypes.JobTemplates);
                }
                if (_fleetEmail == null)
                {
                    _fleetEmail = new List(ListTypes.FleetEmail);
                }
                if (_driverEmail == null)
                {
                    _driverEmail = new List(ListTypes.DriverEmail);
                }
            }
            // Raised whether or not the load succeeded.
            SafeSummaryChanged();
        }

        /// <summary>
        /// Looks the list up only in the list model's cache. If it is absent, an empty list of the
        /// right kind is returned, so the field is never null.
        /// </summary>
        private MelbeMex.Transport.GenericProtocol.Logistics.Lists.IList LoadList(int listId, int listVersion, ListTypes listType)
        {
            ListId id = new ListId(listId, listVersion);
            IList list = _listModel.GetListNoDownload(id);
            if (list == null)
            {
                if (listType == ListTypes.Question)
                {
                    list = new QuestionList();
                }
                else
                {
                    list = new List(listType);
                }
            }
            return list;
        }

        /// <summary>
        /// Expired messages are deleted from storage rather than loaded. Afterwards the expiry
        /// timer is armed for the earliest remaining expiry.
        /// </summary>
        private void LoadDriverMessages(int profileId)
        {
            Task<List<DriverMessage>> taskMessage = Database.GetConnection(CancellationToken.None).Table<DriverMessage>().Where(c => c.ProfileId == profileId).ToListAsync();
            taskMessage.Wait();
            foreach (DriverMessage message in taskMessage.Result)
            {
                if (message.ExpiryDate == DateTime.MinValue || message.ExpiryDate > DateTime.UtcNow)
                {
                    _messages.Add(message);
                    message.OnMessageRead += OnDriverMessageRead;
                    message.OnMessageReplied += OnDriverMessageReplied;
                }
                else
                {
                    DeleteDriverMessage(message);
                }
            }
            SetExpirationTimer();

        }

        /// <summary>
        /// Each stored row becomes an empty shell of its job type, which LoadJob then fills. After
        /// that the shell is wired to this model and given its lists.
        /// </summary>
        private void LoadJobs(int profileId)
        {
            Task<List<JobData>> taskJobDatas = Database.GetConnection(CancellationToken.None).Table<JobData>().Where(c => c.ProfileId == profileId).ToListAsync();
            taskJobDatas.Wait();
            foreach (JobData jobData in taskJobDatas.Result)
            {
                JobTypes jobType = (JobTypes)jobData.JobTypeInt;

                ShellJob shellJob = CreateShellJob(jobType, null);
                if (shellJob != null)
                {
                    shellJob.LoadJob(jobData);
                    shellJob.OnJobStatusChanged += JobStatusChanged;
                    shellJob.OnLegStatusChanged += JobLegStatusChanged;
                    shellJob.OnJobReadByDriver += JobReadByDriver;
                    shellJob.GetLists();
                    _jobs.Add(shellJob);
                }
            }
        }

        private void LoadDepartLegWaypoints(int profileId)
        {
            Task<List<DepartLegWayPoint>> taskWaypoints = Database.GetConnection(CancellationToken.None).Table<DepartLegWayPoint>().Where(c => c.ProfileId == profileId).ToListAsync();
            taskWaypoints.Wait();
            foreach (DepartLegWayPoint wayPoint in taskWaypoints.Result)
            {
                _departLegWaypoints.Add(wayPoint);
                // Waypoints are also handed to the check-waypoint model when it exists.
                _checkWaypointModel?.AddCheckWaypoint(wayPoint);
            }
        }

        /// <summary>
        /// Alerts are rearmed without being stored again. Alerts already due fire at once.
        /// </summary>
        private void LoadLegActionAlerts(int profileId)
        {
            Task<List<AlertAction>> taskAlerts = Database.GetConnection(CancellationToken.None).Table<AlertAction>().Where(c => c.ProfileId == profileId).ToListAsync();
            taskAlerts.Wait();
            foreach (AlertAction alert in taskAlerts.Result)
            {
                AddAlertAction(alert, false);
            }
        }

        /// <summary>
        /// Uses the first stored row for the profile, or null if there is none.
        /// </summary>
        private void LoadCurrentUsage()
        {
            _currentUsage = null;
            Task<List<VehicleUsageData>> taskVehicles = Database.GetConnection(CancellationToken.None).Table<VehicleUsageData>().Where(c => c.ProfileId == ProfileId).ToListAsync();
            taskVehicles.Wait();
            if (taskVehicles.Result.Count > 0)
            {
                _currentUsage = taskVehicles.Result[0];
            }
        }

        /// <summary>
        /// Maps a job type to its shell class. With a job, the shell wraps it; with null, an empty
        /// shell is made for LoadJob to fill. Container also covers multi-window pickup, and the
        /// Passenger and Bus shells are given this model. Unlisted types get a plain ShellJob, so
        /// the result is never null.
        /// </summary>
        private ShellJob CreateShellJob(JobTypes jobType, IJob job)
        {
            ShellJob shellJob = null;
            switch (jobType)
            {

                case JobTypes.Container:
                case JobTypes.MultiWindowPickupContainer:
                    if (job != null)
                        shellJob = new Container.ShellContainerJob(job);
                    else
                        shellJob = new Container.ShellContainerJob();
                    break;

                case JobTypes.Delivery:
                    if (job != null)
                        shellJob = new Delivery.ShellDeliveryJob(job);
                    else
                        shellJob = new Delivery.ShellDeliveryJob();
                    break;

                case JobTypes.Passenger:
                    if (job != null)
                        shellJob = new Passenger.ShellPassengerJob(job, this);
                    else
                        shellJob = new Passenger.ShellPassengerJob(this);
                    break;

                case JobTypes.Bed:
                    if (job != null)
                        shellJob = new ShellSimpleJob(job);
                    else
                        shellJob = new ShellSimpleJob();
                    break;

                case JobTypes.Concrete:
                    if (job != null)
                        shellJob = new Concrete.ShellConcreteJob(job);
                    else
                        shellJob = new Concrete.ShellConcreteJob();
                    break;

                case JobTypes.Pallets:
                    if (job != null)
                        shellJob = new Pallet.ShellPalletJob(job);
                    else
                        shellJob = new Pallet.ShellPalletJob();
                    break;

                case JobTypes.Bus:
                    if (job != null)
                        shellJob = new Bus.ShellBusJob(job, this);
                    else
                        shellJob = new Bus.ShellBusJob(this);
                    break;

                default:
                    if (job != null)
                        shellJob = new ShellJob(job);
                    else
                        shellJob = new ShellJob();
                    break;
            }
            return shellJob;
        }

        /// <summary>
        /// Writes the list ids and versions, fleet and driver ids, the id counter and the current
        /// job for this profile. A new record starts with Id -1. A record whose Id is zero or below
        /// is inserted, and the insert is waited on; any other record is updated.
        /// </summary>
        private void SaveJobsModelData()
        {
            if (_jobsModelData == null)
            {
                _jobsModelData = new JobsModelData();
                _jobsModelData.Id = -1;
                _jobsModelData.ProfileId = ProfileId;
            }
            if (_delayReasons != null)
            {
                _jobsModelData.DelayReasonsId = _delayReasons.Id.Id;
                _jobsModelData.DelayReasonsVersion = _delayReasons.Id.Version;
            }
            if (_divisions != null)
            {
                _jobsModelData.DivisionsId = _divisions.Id.Id;
                _jobsModelData.DivisionsVersion = _divisions.Id.Version;
            }
            if (_palletTypes != null)
            {
                _jobsModelData.PalletTypeId = _palletTypes.Id.Id;
                _jobsModelData.PalletTypeVersion = _palletTypes.Id.Version;
            }
            if (_predefinedMessages != null)
            {
                _jobsModelData.PreDefinedMessagesId = _predefinedMessages.Id.Id;
                _jobsModelData.PreDefinedMessagesVersion = _predefinedMessages.Id.Version;
            }
            if (_rejectReasons != null)
            {
                _jobsModelData.RejectReasonId = _rejectReasons.Id.Id;
                _jobsModelData.RejectReasonVersion = _rejectReasons.Id.Version;
            }
            if (_trailers != null)
            {
                _jobsModelData.TrailersId = _trailers.Id.Id;
                _jobsModelData.TrailersVersion = _trailers.Id.Version;
            }
            if (_vehicleUsage != null)
            {
                _jobsModelData.VehicleUsageId = _vehicleUsage.Id.Id;
                _jobsModelData.VehicleUsageVersion = _vehicleUsage.Id.Version;
            }
            if (_pickupQuestions != null)
            {
                _jobsModelData.PickupQuestionsId = _pickupQuestions.Id.Id;
                _jobsModelData.PickupQuestionsVersion = _pickupQuestions.Id.Version;
            }
            if (_deliveryQuestions != null)
            {
                _jobsModelData.DeliveryQuestionsId = _deliveryQuestions.Id.Id;
                _jobsModelData.DeliveryQuestionsVersion = _deliveryQuestions.Id.Version;
            }
            if (_fuelStations != null)
            {
                _jobsModelData.FuelStationsId = _fuelStations.Id.Id;
                _jobsModelData.FuelStationsVersion = _fuelStations.Id.Version;
            }
            if (_jobTemplates != null)
            {
                _jobsModelData.JobTemplatesId = _jobTemplates.Id.Id;
                _jobsModelData.JobTemplatesVersion = _jobTemplates.Id.Version;
            }
            _jobsModelData.FleetId = _fleetId;
            if (_fleetEmail != null)
            {
                _jobsModelData.FleetEmailId = _fleetEmail.Id.Id;
                _jobsModelData.FleetEmailVersion = _fleetEmail.Id.Version;
            }
            _jobsModelData.DriverId = _driverId;
            if (_driverEmail != null)
            {
                _jobsModelData.DriverEmailId = _driverEmail.Id.Id;
                _jobsModelData.DriverEmailVersion = _driverEmail.Id.Version;
            }
            _jobsModelData.NewJobItemId = _newJobItemId;
            // -1 marks no current job, and LoadJobsFromFile skips it.
            if (_currentJob != null)
            {
                _jobsModelData.CurrentJobId = _currentJob.Job.DispatchId;
            }
            else
            {
                _jobsModelData.CurrentJobId = -1;
            }

            if (_jobsModelData.Id <= 0)
            {
                Database.GetConnection(CancellationToken.None).InsertAsync(_jobsModelData).Wait();
            }
            else
            {
                Database.GetConnection(CancellationToken.None).UpdateAsync(_jobsModelData);
            }
        }

        /// <summary>
        /// Removes this job's waypoints and alerts from the database and from the lists, matched by
        /// dispatch id. Matches are gathered first and removed afterwards, since the lists are
        /// being enumerated.
        /// </summary>
        private void DeleteJobFromDatabase(ShellJob job)
        {
            List<DepartLegWayPoint> waypointsToDelte = new List<DepartLegWayPoint>();
            foreach (DepartLegWayPoint wp in _departLegWaypoints)
            {
                if (wp.DispatchId == job.Job.DispatchId)
                {
                    Database.GetConnection(CancellationToken.None).DeleteAsync(wp);
                    waypointsToDelte.Add(wp);
                }
            }
            foreach (DepartLegWayPoint wp in waypointsToDelte)
            {
                _departLegWaypoints.Remove(wp);
            }
            List<AlertAction> alertsToDelete = new List<AlertAction>();
            foreach (AlertAction wp in _legActionAlerts)
            {
                if (wp.DispatchId == job.Job.DispatchId)
                {
                    Database.GetConnection(CancellationToken.None).DeleteAsync(wp);
                    alertsToDelete.Add(wp);
                }
            }
            foreach (AlertAction wp in alertsToDelete)
            {
                _legActionAlerts.Remove(wp);
            }
            // The shell removes its own job rows.
            job.DeleteJobFromDatabase();
        }

        /// <summary>
        /// Deletes every job-related row for the profile, including container, delivery, pallet and
        /// photo data, then empties the in-memory lists.
        /// </summary>
        private void DeleteAllJobs()
        {
            int profileId = ProfileId;
            Database.GetConnection(CancellationToken.None).ExecuteAsync(string.Format("DELETE from JobData where ProfileId = {0}", profileId));
            Database.GetConnection(CancellationToken.None).ExecuteAsync(string.Format("DELETE from ContainerJobData where ProfileId = {0}", profileId));
            Database.GetConnection(CancellationToken.None).ExecuteAsync(string.Format("DELETE from MultiPickupContainerJobData where ProfileId = {0}", profileId));
            Database.GetConnection(CancellationToken.None).ExecuteAsync(string.Format("DELETE from ContainerData where ProfileId = {0}", profileId));
            Database.GetConnection(CancellationToken.None).ExecuteAsync(string.Format("DELETE from DepartLegWayPoint where ProfileId = {0}", profileId));
            Database.GetConnection(CancellationToken.None).ExecuteAsync(string.Format("DELETE from AlertAction where ProfileId = {0}", profileId));
            Database.GetConnection(CancellationToken.None).ExecuteAsync(string.Format("DELETE from DeliveryJobData where ProfileId = {0}", profileId));
            Database.GetConnection(CancellationToken.None).ExecuteAsync(string.Format("DELETE from PhotoImage where ProfileId = {0}", profileId));
            //Pallets
            Database.GetConnection(CancellationToken.None).ExecuteAsync(string.Format("DELETE from PalletJobData where ProfileId = {0}", profileId));
            Database.GetConnection(CancellationToken.None).ExecuteAsync(string.Format("DELETE from PalletRejectedLegJobData where ProfileId = {0}", profileId));
            Database.GetConnection(CancellationToken.None).ExecuteAsync(string.Format("DELETE from PalletLegArriveTimes where ProfileId = {0}", profileId));

            _jobs.Clear();
            _departLegWaypoints.Clear();
            _legActionAlerts.Clear();
        }

        /// <summary>
        /// Saves the changed message, then updates read listeners and the summary.
        /// </summary>
        private void OnDriverMessageRead(DriverMessage message)
        {
            Database.GetConnection(System.Threading.CancellationToken.None).UpdateAsync(message);

            SafeDriverMessageRead(message.MessageId);
            SafeSummaryChanged();
        }

        private void OnDriverMessageReplied(DriverMessage message)
        {
            Database.GetConnection(System.Threading.CancellationToken.None).UpdateAsync(message);
        }

        /// <summary>
        /// A complete job leaves the list only when it waits for neither a new leg nor a signature.
        /// It is then detached, cleared as current job, deleted from storage and announced. A
        /// rejected container job gets no completion message. OnJobStatusChanged is raised in every
        /// case.
        /// </summary>
        private void JobStatusChanged(ShellJob job)
        {
            
            _log.DebugFormat("Job Status changed {0}, awaiting new leg {1}, awaiting signature {2}", job.Job.Status, job.AwaitingNewLeg, job.AwaitingSignature);
            if (job.Job.Status == JobStatus.Complete && job.AwaitingNewLeg == false && job.AwaitingSignature == false)
            {
                _log.Debug("job complete remove from jobs list");
                _jobs.Remove(job);
                job.OnJobStatusChanged -= JobStatusChanged;
                job.OnLegStatusChanged -= JobLegStatusChanged;
                job.OnJobReadByDriver -= JobReadByDriver;
                job.RemoveListModelEvents();
                if (_currentJob != null && _currentJob.Job.DispatchId == job.Job.DispatchId)
                {
                    CurrentJob = null;
                }
                job.DeleteJobFromDatabase();
                SafeSummaryChanged();
                //Don't do 'Job xxxx is complete' message for a Container job rejected
                Container.ShellContainerJob containerJob = job as Container.ShellContainerJob;
                if (containerJob == null || !containerJob.Rejected)
                {
                    SafeJobCompleted(String.Format("The {0} job is complete", job.Job.Title), job.Job.DispatchId);
                }
            }

            if (OnJobStatusChanged != null)
            {
                OnJobStatusChanged(this, job.Job.DispatchId);
            }
        }

        /// <summary>
        /// Only jobs still marked Incomplete are checked. The flag starts true and is cleared at
        /// the first leg that is not complete, so the removal runs only when every leg reports
        /// complete. Otherwise the job is saved.
        /// </summary>
        private void JobLegStatusChanged(ShellJob job)
        {
            if (job.Job.Status == JobStatus.Incomplete)
            {
                bool anyLegsIncomplete = true;
                foreach (ILeg leg in job.Job)
                {
                    if (!leg.IsLegComplete)
                    {
                        anyLegsIncomplete = false;
                        break;
                    }
                }
                if (anyLegsIncomplete)
                {
                    _log.Debug("job complete remove from jobs list");
                    _jobs.Remove(job);
                    job.OnJobStatusChanged -= JobStatusChanged;
                    job.OnLegStatusChanged -= JobLegStatusChanged;
                    job.OnJobReadByDriver -= JobReadByDriver;
                    job.RemoveListModelEvents();
                    if (_currentJob != null && _currentJob.Job.DispatchId == job.Job.DispatchId)
                    {
                        CurrentJob = null;
                    }
                    job.DeleteJobFromDatabase();
                    SafeSummaryChanged();
                    SafeJobCompleted(String.Format("The {0} job is complete", job.Job.Title), job.Job.DispatchId);
                    return;
                }
            }
            // The job is saved after every leg change that leaves the job in the list.
            job.SaveJob();
        }

        /// <summary>
        /// Saves the read flag, then cancels any pending new-job alert for this job.
        /// </summary>
        private void JobReadByDriver(ShellJob job)
        {
            job.SaveJob();
            SafeJobReadChanged(job.Job.DispatchId);
        }

        /// <summary>
        /// Reacts only to successful changes from MccLoginProvider. A login sets the driver id from
        /// the user name, resetting the driver email list when the id changes, and sets the load
        /// type from the login data or "Unknown". Both login and logout are passed on to each job.
        /// Errors, such as a non-numeric user name, are logged.
        /// </summary>
        private void OnLoginStatusChanged(string providerName, LoginResult result)
        {
            try
            {
                if (providerName.Equals("MccLoginProvider") && result.IsStatusChangeSuccessful)
                {
                    bool loggedInStatus = false;
                    if (result.Status == LoginStatus.LoggedIn)
                    {
                        int driverId = Convert.ToInt32(result.User.UserName);
                        if (_driverId != driverId)
                        {
                            _driverId = driverId;
                            _driverEmail = new List(ListTypes.DriverEmail);
                        }

                        LoginResponseData loginData = result.User.AuthenticationCookie as LoginResponseData;
                        if (loginData != null)
                        {
                            _loadType = loginData.LoadType;
                        }
                        else
                        {
                            _loadType = "Unknown";
                        }
                        loggedInStatus = true;
                    }
                    foreach (ShellJob job in _jobs)
                    {
                        job.LoggedStatusChanged(loggedInStatus);
                    }
                    SafeDriverEmailChanged();
                }
            }
            catch (Exception e)
            {
                _log.Error(string.Format("Error changing login state {0} on jobs model", result.Status), e);
            }
        }

        /// <summary>
        /// The first fix is always counted and resets the counter. After that only fixes at or
        /// above _updateDistanceSpeeed km/h are counted. Example with the defaults 5 and 40: fixes
        /// at 50, 30, 45, 60, 70 and 80 km/h skip the 30, and the count reaches 5 at 80, where it
        /// resets.
        /// </summary>
        private void GPRMCReceived(GpsLocation position)
        {
            if (!_firstGps || position.SpeedAsKmh >= _updateDistanceSpeeed)
            {
                _currentGpsUpdateCount++;
                if (!_firstGps || _currentGpsUpdateCount >= _updateDistanceGpsCount)
                {
                    _firstGps = true;
                    _currentGpsUpdateCount = 0;
                    foreach (ShellJob job in _jobs)
                    {
                    }
                }
            }

            // Leaving the current fuel station's area clears it. If a fuel declaration was still
            // expected there, the rule is broken once and the check is dropped.
            if (CurrentFuelStation != null && !CurrentFuelStation.InArea(position.Latitude, position.Longitude))
            {
                if (CheckForFuelInput)
                {
                    _noDeclartionWhenAtFuelStationMdtRule.OneOffRuleBreak();
                    CheckForFuelInput = false;
                }
                CurrentFuelStation = null;
            }
        }

        /// <summary>
        /// Part of a vote across models. The list model asks whether a list is in use, and any
        /// model may set the flag. Once the flag is true it stays true and this method returns at
        /// once. Errors leave the flag unchanged.
        /// </summary>
        private void listModel_CheckListBeingUsed(ListId listId, ref bool isBeingUsed)
        {
            try
            {
                if (isBeingUsed)
                {
                    return;
                }
                if (_delayReasons != null && _delayReasons.Id.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
                if (_divisions != null && _divisions.Id.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
                if (_rejectReasons != null && _rejectReasons.Id.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
                if (_palletTypes != null && _palletTypes.Id.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
                if (_trailers != null && _trailers.Id.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
                if (_vehicleUsage != null && _vehicleUsage.Id.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
                if (_predefinedMessages != null && _predefinedMessages.Id.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
                if (_jobTemplates != null && _jobTemplates.Id.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
                if (_pickupQuestions != null && _pickupQuestions.Id.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
                if (_deliveryQuestions != null && _deliveryQuestions.Id.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
                if (_fuelStations != null && _fuelStations.Id.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
                if (_fleetEmail != null && _fleetEmail.Id.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
                if (_driverEmail != null && _driverEmail.Id.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false when the login service is missing or any error occurs.
        /// </summary>
        private bool IsUserLoggedIn()
        {
            try
            {
                LoginService loginService = ServicesList.Instance["LoginService"] as LoginService;
                if (loginService.UsersLoggedIn("MccLoginProvider").Length > 0)
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Only NoError with data is acted on. The first four bytes are read as a dispatch id, and
        /// a non-zero id deletes that job, with the server's text as the message.
        /// </summary>
        private void OnMccErrorMessage(LogisticsErrorCodes errorCode, string message, byte[] associatedData)
        {
            if (errorCode == LogisticsErrorCodes.NoError)
            {
                int dispatchId = BitConverter.ToInt32(associatedData, 0);
                if (dispatchId != 0)
                {
                    DeleteJob(dispatchId, message);
                }
            }
        }

        #region Bar code stuff

        /// <summary>
        /// Without a logged-in driver, the whole queue is dropped and the driver is asked to log
        /// in. Otherwise the code is queued. Only a first code is worked on now; later codes wait
        /// until BarCodeUsed removes the one ahead of them.
        /// </summary>
        private void BarCodeReceived(BarCode barCode)
        {
            _log.DebugFormat("Barcode {0} received.", barCode.BarCodeString);
            if (!IsUserLoggedIn())
            {
                BarCodeUsed(null);
                SafeDriverToLogin("Unable to use the bar code scan as no driver is currently logged in.\nPlease login and try again");
                return;
            }

            if (_barCodeTask == null)
            {
                _barCodeTask = new BarCodeTask(barCode);
            }
            else
            {
                _barCodeTask.BarCodes.Add(barCode);
            }

            _log.DebugFormat("Barcode {0} received, task running {1}, count {2}", barCode.BarCodeString, _barCodeTask.TaskRunning, _barCodeTask.BarCodes.Count);

            if (_barCodeTask.TaskRunning && _barCodeTask.BarCodes.Count == 1)
            {
                UseBarCode(_barCodeTask.BarCodes[0]);
            }
        }

        /// <summary>
        /// Routes a code to the current job if that job takes barcodes. Otherwise, if exactly one
        /// job takes them, that job is made current; the setter calls back here and reaches the
        /// first branch. With no such job the driver is asked to create one, and with several to
        /// pick one, in both cases only when this is the only queued code.
        /// </summary>
        private void UseBarCode(BarCode barCode)
        {
            try
            {
                if (_currentJob != null && _currentJob.AcceptBarCode)
                {
                    _log.DebugFormat("Current job exists, giving Barcode {0} to it", barCode.BarCodeString);
                    _currentJob.BarCodeReceived(barCode);
                }
                else
                {
                    int jobCount = 0;
                    ShellJob barCodeReader = null;
                    foreach (ShellJob job in _jobs)
                    {
                        if (job.AcceptBarCode)
                        {
                            jobCount++;
                            barCodeReader = job;
                        }
                    }
                    _log.DebugFormat("Number of bar code jobs {0}", jobCount);
                    if (jobCount == 1)
                    {
                        CurrentJob = barCodeReader;
                    }
                    else if (jobCount == 0)
                    {
                        if (_barCodeTask.BarCodes.Count == 1)
                        {
                            _log.Debug("fire user create job event");
                            SafeDriverToCreateNewJob("New Passenger boarded, please create a job for this event");
                        }
                    }
                    else
                    {
                        if (_barCodeTask.BarCodes.Count == 1)
                        {
                            _log.Debug("fire user select job event");
                            SafeDriverToSelectBarCodeJob("New Passenger boarded, please select a job for this event");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // On failure the first queued code is marked as used, so the queue moves on to the
                // next one.
                _log.Error(string.Format("Unable to use BarCode {0}", _barCodeTask.BarCodes[0].BarCodeString), e);
                BarCodeUsed(_barCodeTask.BarCodes[0]);
            }
        }

        #endregion Bar code stuff

        /// <summary>
        /// Stamped with the current profile so it reloads under the same profile.
        /// </summary>
        public void AddDepartWayPoint(DepartLegWayPoint wp)
        {
            wp.ProfileId = ProfileId;
            Database.GetConnection(CancellationToken.None).InsertAsync(wp);
            _departLegWaypoints.Add(wp);
        }

        /// <summary>
        /// Always removed from the check-waypoint model. The database row is deleted only if the
        /// list holds the waypoint.
        /// </summary>
        public void RemoveDepartWayPoint(DepartLegWayPoint wp)
        {
            _checkWaypointModel.RemoveCheckWaypoint(wp);
            if (_departLegWaypoints.Contains(wp))
            {
                Database.GetConnection(CancellationToken.None).DeleteAsync(wp);
                _departLegWaypoints.Remove(wp);
            }
        }

        /// <summary>
        /// True if a waypoint exists for this leg of this job.
        /// </summary>
        public bool DepartLegWaypointExists(int dispatchId, int legId)
        {
            foreach (DepartLegWayPoint wp in _departLegWaypoints)
            {
                if (wp.DispatchId == dispatchId && wp.LegId == legId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The public entry point stores the alert in the database. Reloads use the private
        /// overload, which does not store it again.
        /// </summary>
        public void AddAlertAction(AlertAction alert)
        {
            AddAlertAction(alert, true);
        }

        /// <summary>
        /// The alert's timer is cancelled by its cookie before the record is dropped.
        /// </summary>
        public void ClearAlertAction(AlertAction alert)
        {
            Timer.ClearTimer(alert.TimerCookie);
            if (_legActionAlerts.Contains(alert))
            {
                Database.GetConnection(CancellationToken.None).DeleteAsync(alert);
                _legActionAlerts.Remove(alert);
            }
        }

        /// <summary>
        /// Time left is the start time plus TimeLength milliseconds, minus now in UTC. Example:
        /// start 10:00:00 UTC, length 300000 and now 10:02:00 give a timer of 180000 ms. Zero or
        /// less fires the alert at once, and it is neither listed nor stored.
        /// </summary>
        private void AddAlertAction(AlertAction alert, bool saveFile)
        {
            TimeSpan remaining = alert.StartTime.AddMilliseconds(alert.TimeLength) - DateTime.UtcNow;
            if (remaining.TotalMilliseconds > 0)
            {
                _legActionAlerts.Add(alert);
                Timer.SetTimer(alert.TimerCookie, alert, (int)remaining.TotalMilliseconds);
                if (saveFile)
                {
                    alert.ProfileId = ProfileId;
                    Database.GetConnection(CancellationToken.None).InsertAsync(alert);
                }
            }
            else
            {
                FireActionAlert(alert);
            }
        }

        /// <summary>
        /// Returns the first match by id, or null.
        /// </summary>
        public DriverMessage FindMessage(int messageId)
        {
            foreach (DriverMessage message in _messages)
            {
                if (message.MessageId == messageId)
                {
                    return message;
                }
            }
            return null;
        }

        /// <summary>
        /// Message notifications count only received messages; job notifications count all jobs and
        /// the unread ones. Other types keep the default counts.
        /// </summary>
        public Notification CreateNotification(Notification.Types notificationType)
        {
            Notification notification = new Notification();
            notification.Type = notificationType;
            notification.Time = DateTime.Now;
            notification.Persistent = true;
            switch (notificationType)
            {
                case Notification.Types.Message:
                    notification.TotalCount = ReceivedMessagesCount;
                    notification.NewCount = UnreadMessagesCount;
                    break;
                case Notification.Types.Job:
                    notification.TotalCount = JobsCount;
                    notification.NewCount = UnreadJobsCount;
                    break;
                default:
                    break;
            }
            return notification;
        }

        /// <summary>
        /// True if any passenger job other than dispatchId has started or has been read. A null
        /// dispatchId checks every job.
        /// </summary>
        public bool IncompletePassengerJobs(int? dispatchId)
        {
            foreach (ShellJob job in this._jobs)
            {
                if (dispatchId != null && job.Job.DispatchId == dispatchId)
                {
                    continue;
                }
                if ((job is Passenger.ShellPassengerJob) && ((job.Job.Status != JobStatus.ToDo) || job.IsJobReadByDriver))
                {
                    return true;
                }
            }
            return false;
        }

        public void FireAlert(Alert alert)
        {
            (GetModel("Alert") as AlertModel).AddAlert(alert, true);
        }

        private void Notify(Notification.Types notificationType)
        {
            (GetModel("Notification") as NotificationModel).UpdateNotifications(CreateNotification(notificationType));
        }

        /// <summary>
        /// The new message is already in _messages, so the count includes it. The spoken text
        /// includes the message only when PlayMessage is set for the profile.
        /// </summary>
        private void SafeNewMessage(int messageId, string message)
        {
            if (_messagesEnabled)
            {
                int messageCount = 0;
                foreach (DriverMessage existing in _messages)
                {
                    if (!existing.IsRead)
                    {
                        messageCount++;
                    }
                }
                Alert alert = new Alert()
                {
                    AlertType = Alert.AlertTypes.NewDriverMessage,
                    NotificationContent = "You have a new Message",
                    NotificationCount = messageCount,
                    NotificationTitle = String.Format("{0} Message", ServiceContainer.AppName),
                    MessageMain = "You have a <b>New Message</b>. Would you like to view it now?",
                    Buttons = { new Alert.Button(Alert.ButtonTypes.Later), new Alert.Button(Alert.ButtonTypes.Read) },
                    AlertData = messageId,
                    ActionFlags = Alert.AlertActionFlags.PlaySpeech | Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.LoginRequired,
                    Speech = _playMessage ? "You have a new Message.  " + message : "You have a new Message."
                };
                FireAlert(alert);
                Notify(Notification.Types.Message);
            }
        }

        /// <summary>
        /// Notifications are refreshed even when messages are disabled; only the event depends on
        /// the flag.
        /// </summary>
        private void SafeDriverMessageRead(int messageId)
        {
            if (_messagesEnabled && OnDriverMessageReadChanged != null)
            {
                OnDriverMessageReadChanged(this);
            }
            Notify(Notification.Types.Message);
        }

        private void SafeDriverMessagesUpdated()
        {
            if (_messagesEnabled && OnDriverMessagesUpdated != null)
            {
                OnDriverMessagesUpdated(this);
            }
            Notify(Notification.Types.Message);
        }

        /// <summary>
        /// Raised when either jobs or messages are enabled.
        /// </summary>
        private void SafeSummaryChanged()
        {
            if (_jobsEnabled || _messagesEnabled)
            {
                if (OnSummaryChanged != null)
                {
                    OnSummaryChanged(this);
                }
            }
        }

        private void SafeNewJob(int dispatchId)
        {
            if (_jobsEnabled)
            {
                int unreadJobsCount = 0;
                foreach (ShellJob job in _jobs)
                {
                    if (!job.IsJobReadByDriver)
                    {
                        unreadJobsCount++;
                    }
                }
                Alert alert = new Alert()
                {
                    AlertType = Alert.AlertTypes.NewJob,
                    NotificationContent = "You have a new Job",
                    NotificationCount = unreadJobsCount,
                    NotificationTitle = String.Format("{0} Job", ServiceContainer.AppName),
                    MessageMain = "You have a <b>new Job</b>.  Would you like to read now?",
                    Buttons = { new Alert.Button(Alert.ButtonTypes.Later), new Alert.Button(Alert.ButtonTypes.Read) },
                    ActionFlags = Alert.AlertActionFlags.PlaySpeech | Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.LoginRequired,
                    AlertData = dispatchId,
                    Speech = "You have a new Job"
                };
                FireAlert(alert);
                Notify(Notification.Types.Job);
            }
        }

        /// <summary>
        /// A dispatchId of -1 means several or all jobs changed.
        /// </summary>
        private void SafeJobsChanged(int dispatchId)
        {
            if (_jobsEnabled && OnJobsChanged != null)
            {
                OnJobsChanged(this, dispatchId);
            }
            Notify(Notification.Types.Job);
        }

        private void SafeDelayReasonsChanged()
        {
            if (_jobsEnabled && OnDelayReasonsChanged != null)
            {
                OnDelayReasonsChanged(this);
            }
        }

        private void SafeDivisionsChanged()
        {
            if (_jobsEnabled && OnDivisionsChanged != null)
            {
                OnDivisionsChanged(this);
            }
        }

        private void SafeRejectReasonsChanged()
        {
            if (_jobsEnabled && OnRejectReasonsChanged != null)
            {
                OnRejectReasonsChanged(this);
            }
        }

        private void SafePalletTypesChanged()
        {
            if (_jobsEnabled && OnPalletTypesChanged != null)
            {
                OnPalletTypesChanged(this);
            }
        }

        private void SafeTrailersChanged()
        {
            if (_jobsEnabled && OnTrailersChanged != null)
            {
                OnTrailersChanged(this);
            }
        }

        private void SafeVehicleUsageChanged()
        {
            if (_jobsEnabled && OnVehicleUsageChanged != null)
            {
                OnVehicleUsageChanged(this);
            }
        }

        public event JobsModelEvent OnDelayReasonsChanged;

        public event JobsModelEvent OnDivisionsChanged;

        public event JobsModelEvent OnRejectReasonsChanged;

        public event JobsModelEvent OnPalletTypesChanged;

        public event JobsModelEvent OnTrailersChanged;

        public event JobsModelEvent OnVehicleUsageChanged;

        public event JobsModelEvent OnPredefinedMessagesChanged;

        public event JobsModelEvent OnPickupQuestionsChanged;

        public event JobsModelEvent OnDeliveryQuestionsChanged;

        public event JobsModelEvent OnFuelStationsChanged;

        public event JobsModelEvent OnFleetEmailChanged;

        public event JobsModelEvent OnDriverEmailChanged;

        public event JobsModelEvent OnJobTemplatesChanged;

        private void SafePredefinedMessagesChanged()
        {
            if (_messagesEnabled && OnPredefinedMessagesChanged != null)
            {
                OnPredefinedMessagesChanged(this);
            }
        }

        public event JobsChangedEvent OnJobsChanged;

        public event JobsChangedEvent OnJobStatusChanged;

        public event JobsChangedEvent OnJobReadChanged;

        public event JobDeleted OnJobDeleted;

        public event JobCompleted OnJobCompleted;

        public event JobsModelEvent OnCurrentJobChanged;

        private void SafeJobDeleted(string message, int dispatchId)
        {
            if (_jobsEnabled && OnJobDeleted != null)
            {
                OnJobDeleted(message, dispatchId);
            }
            Notify(Notification.Types.Job);
        }

        private void SafePickupQuestionsChanged()
        {
            if (_jobsEnabled && OnPickupQuestionsChanged != null)
            {
                OnPickupQuestionsChanged(this);
            }
        }

        private void SafeDeliveryQuestionsChanged()
        {
            if (_jobsEnabled && OnDeliveryQuestionsChanged != null)
            {
                OnDeliveryQuestionsChanged(this);
            }
        }

        private void SafeFuelStationsChanged()
        {
            if (_fuelEnabled && OnFuelStationsChanged != null)
            {
                OnFuelStationsChanged(this);
            }
        }

        private void SafeJobCompleted(string message, int dispatchId)
        {
            if (_jobsEnabled && OnJobCompleted != null)
            {
                OnJobCompleted(message, dispatchId);
            }
        }

        private void SafeFleetEmailChanged()
        {
            if (EmailEnabled && OnFleetEmailChanged != null)
            {
                OnFleetEmailChanged(this);
            }
        }

        private void SafeDriverEmailChanged()
        {
            if (EmailEnabled && OnDriverEmailChanged != null)
            {
                OnDriverEmailChanged(this);
            }
        }

        /// <summary>
        /// Besides raising the event, cancels any NewJob alert for this dispatch id. The alert step
        /// runs only when the event has a subscriber.
        /// </summary>
        private void SafeJobReadChanged(int dispatchId)
        {

            if (_jobsEnabled && OnJobReadChanged != null)
            {
                OnJobReadChanged(this, dispatchId);
                AlertModel am = GetModel("Alert") as AlertModel;
                if (am != null)
                {
                    IList<Alert> newJobAlerts = am.FindAlerts(Alert.AlertTypes.NewJob);
                    foreach (Alert alert in newJobAlerts)
                    {
                        if ((int)alert.AlertData == dispatchId)
                        {
                            alert.AlertCancelled(true);
                        }
                    }
                }
            }
            Notify(Notification.Types.Job);
        }

        private void SafeJobTemplatesChanged()
        {
            if (_jobsEnabled && OnJobTemplatesChanged != null)
            {
                OnJobTemplatesChanged(this);
            }
        }

        /// <summary>
        /// Prompts only when there are templates to create a job from.
        /// </summary>
        private void SafeDriverToCreateNewJob(string message)
        {
            if (_jobsEnabled && _jobTemplates.ListItems.Count > 0)
            {
                Alert alert = new Alert()
                {
                    AlertType = Alert.AlertTypes.CreateNewJob,
                    MessageMain = message,
                    Buttons = { new Alert.Button(Alert.ButtonTypes.No), new Alert.Button(Alert.ButtonTypes.Yes) },
                    AlertData = null,
                    ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.LoginRequired | Alert.AlertActionFlags.BringToFront
                };
                FireAlert(alert);
            }
        }

        private void SafeDriverToSelectBarCodeJob(string message)
        {
            // since this is manually started we don't worry if you have job templates.
            if (_jobsEnabled)
            {
                Alert alert = new Alert()
                {
                    AlertType = Alert.AlertTypes.SelectBarCodeJob,
                    MessageMain = message,
                    Buttons = { new Alert.Button(Alert.ButtonTypes.No), new Alert.Button(Alert.ButtonTypes.Yes) },
                    AlertData = null,
                    ActionFlags = Alert.AlertActionFlags.ShowMessage |
                                  Alert.AlertActionFlags.DeviceWakeUp |
                                  Alert.AlertActionFlags.LoginRequired |
                                  Alert.AlertActionFlags.BringToFront
                };
                FireAlert(alert);
            }
        }

        private void SafeCurrentJobChanged()
        {
            if (_jobsEnabled && OnCurrentJobChanged != null)
            {
                OnCurrentJobChanged(this);
            }
        }

        private void SafeDriverToLogin(string message)
        {
            if (_jobsEnabled)
            {
                Alert alert = new Alert()
                {
                    AlertType = Alert.AlertTypes.JobsDriverLogin,
                    MessageMain = message,
                    Buttons = { new Alert.Button(Alert.ButtonTypes.Ok) },
                    AlertData = null,
                    ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.BringToFront
                };
                FireAlert(alert);
            }
        }

        /// <summary>
        /// Enumerates _jobs directly, so changing _jobs during the enumeration makes the enumerator
        /// throw.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return _jobs.GetEnumerator();
        }

        /// <summary>
        /// Start-up order matters. The timer handler and the list model come first, because loading
        /// and ProfileUpdated both use _listModel. The id counter is then set to -1 and saved state
        /// is loaded, so a profile with no stored data hands out ids from -1. ProfileUpdated runs
        /// before the subscriptions, so the feature flags it sets decide which server events are
        /// taken.
        /// </summary>
        public void Run()
        {
            Timer.ResponseTimedOut += Timer_ResponseTimedOut;

            _listModel = GetModel("Lists") as IListModel;
            _listModel.CheckListBeingUsed += listModel_CheckListBeingUsed;
            _checkWaypointModel = GetModel("CheckWaypoint") as ICheckWaypointModel;

            _log.Info("Initialising jobs model - read saved jobs file");

            _newJobItemId = -1;
            LoadJobsFromFile();

            CurrentProfileService currentProfileService = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
            // Profile changes later rerun ProfileUpdated, but the server event subscriptions made
            // below are not redone.
            currentProfileService.OnProfileConfigChanged += ProfileUpdated;
            ProfileUpdated();

            InterfaceCommsService commsService = ServicesList.Instance["Mcc"] as InterfaceCommsService;

            IMccDataHandler dataHandler = commsService.DataHandler;

            LoginService loginService = ServicesList.Instance["LoginService"] as LoginService;

            if (_jobsEnabled)
            {
                dataHandler.OnDelayReasonList += DelayReasonChanged;
                dataHandler.OnDivisionList += DivisionChanged;
                dataHandler.OnRejectReasonList += RejectReasonChanged;
                dataHandler.OnPalletTypeList += PalletTypeChanged;
                dataHandler.OnTrailerList += TrailerChanged;
                dataHandler.OnVehicleUsageList += VehicleUsageChanged;
                dataHandler.OnDeleteJob += DeleteJob;
                dataHandler.OnDeleteLegs += DeleteLegs;
                dataHandler.OnLegs += NewLegs;
                dataHandler.OnJob += NewJob;
                dataHandler.OnPickupQuestions += PickupQuestionsChanged;
                dataHandler.OnDeliveryQuestions += DeliveryQuestionsChanged;
                dataHandler.OnNewLegIds += NewLegIds;
                dataHandler.OnNewJobActionIds += NewJobActionIds;
                dataHandler.OnNewLegActionIds += NewLegActionIds;
                dataHandler.OnJobTemplates += JobTemplatesChanged;
                dataHandler.OnErrorMessage += OnMccErrorMessage;
            }

            if (_messagesEnabled)
            {
                dataHandler.OnPredefinedMessagesList += PredefinedMessagesChanged;
                dataHandler.OnDriverMessage += DriverMessageArrived;
            }

            if (_fuelEnabled)
            {
                dataHandler.OnFuelStations += FuelStationsChanged;
            }

            if (EmailEnabled)
            {
                dataHandler.OnFleetEmailAddress += FleetEmailAddressChanged;
                dataHandler.OnDriverEmailAddress += DriverEmailAddressChanged;
                // The current fleet id is checked once now, then on every init-data change.
                commsService.InitDataChanged += service_InitDataChanged;
                service_InitDataChanged();
            }

            if (_jobsEnabled || EmailEnabled)
            {
                loginService.OnLoginStatusChanged += OnLoginStatusChanged;
            }

            ShellApiService shellApiService = ServicesList.Instance["ShellAPI"] as ShellApiService;
            if (shellApiService != null)
            {
                shellApiService.OnSendMessage += ShellApi_OnSendMessage;
            }

            _gps = ServicesList.Instance["GPS"] as IGpsService;
            if (_gps != null)
            {
                _gps.LocationChanged += GPRMCReceived;
            }
            // If a driver is already logged in, the login work is done here, because no login
            // event will arrive for that session.
            if (_jobsEnabled || EmailEnabled)
            {
                IUser[] users = loginService.UsersLoggedIn("MccLoginProvider");
                if (users.Length > 0)
                {
                    if (EmailEnabled)
                    {
                        _driverId = Convert.ToInt32(users[0].UserName);
                    }
                    if (_jobsEnabled)
                    {
                        LoginResponseData loginData = users[0].AuthenticationCookie as LoginResponseData;
                        if (loginData != null)
                        {
                            _loadType = loginData.LoadType;
                        }
                        else
                        {
                            _loadType = "Unknown";
                        }
                        foreach (ShellJob job in _jobs)
                        {
                            job.LoggedStatusChanged(true);
                        }
                    }
                }
            }

            // The rule and ignition handlers are called once with the current values, so state is
            // right before the first change arrives.
            IDriverPoints dp = GetModel("DriverPoints") as IDriverPoints;
            if (dp != null)
            {
                dp.OnMdtRulesChanged += DpMdtRulesChanged;
                DpMdtRulesChanged(dp.MdtRules);
            }

            IStatusModel statusModel = GetModel("Status") as IStatusModel;
            if (statusModel != null)
            {
                statusModel.OnIgnitionChanged += IgnitionChanged;
                IgnitionChanged(statusModel.Ignition);
            }

            BarCodeService barCodeService = ServicesList.Instance["BarCode"] as BarCodeService;
            if (barCodeService != null)
            {
                barCodeService.OnBarCodeReceived += BarCodeReceived;
                _log.Debug("Barcode service running. Successfully subscribed to barcode events.");
            }
            else
            {
                _log.Debug("Barcode service not running.");
            }
            // The first notifications reflect the loaded jobs and messages.
            Notify(Notification.Types.Job);
            Notify(Notification.Types.Message);
        }

        /// <summary>
        /// The shared timer calls this for every cookie. The two named cookies are handled here;
        /// any other cookie carries an AlertAction as its data.
        /// </summary>
        private void Timer_ResponseTimedOut(object cookie, object data)
        {
            if (cookie.Equals(JobTemplateTimer))
            {
                try
                {
                    if (!_ignitionOn && _atSiteJobTemplate != null)
                    {
                        string templateName = _atSiteJobTemplate.Name;
                        if (templateName.EndsWith(" job"))
                        {
                            templateName = templateName.Substring(0, templateName.Length - " job".Length);
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Error(e.Message, e);
                }
            }
            else if (cookie.Equals(MessageExpiryTimer))
            {
                try
                {
                    // Expired messages are gathered first and deleted afterwards, because deleting
                    // changes _messages.
                    List<DriverMessage> expired = new List<DriverMessage>();
                    foreach (DriverMessage message in _messages)
                    {
                        if (message.ExpiryDate != DateTime.MinValue && message.ExpiryDate < DateTime.UtcNow)
                        {
                            expired.Add(message);
                        }
                    }

                    foreach (DriverMessage message in expired)
                    {
                        DeleteDriverMessage(message);
                    }

                    SafeDriverMessagesUpdated();
                    SafeSummaryChanged();
                    // Rearms the timer for the next expiry, if any remains.
                    SetExpirationTimer();
                }
                catch (Exception e)
                {
                    _log.Error(e.Message, e);
                }
            }
            else
            {
                AlertAction alert = data as AlertAction;
                if (alert != null)
                {
                    FireActionAlert(alert);
                }
            }
        }

        /// <summary>
        /// Arms MessageExpiryTimer for the earliest expiry among messages that have one. Nothing is
        /// set when none do. Example: 90.7 s left becomes 90 whole seconds, so 90000 ms.
        /// </summary>
        private void SetExpirationTimer()
        {
            DateTime exp = DateTime.MaxValue;
            foreach (DriverMessage message in _messages)
            {
                if (message.ExpiryDate != DateTime.MinValue && exp > message.ExpiryDate)
                {
                    exp = message.ExpiryDate;
                }
            }
            if (exp != DateTime.MaxValue)
            {
                TimeSpan span = exp - DateTime.UtcNow;
                int seconds = (int)span.TotalSeconds;
                Timer.SetTimer(MessageExpiryTimer, null, seconds * 1000);
            }
        }

        private void FireActionAlert(AlertAction alert)
        {
            ShellJob myJob = FindJob(alert.DispatchId);
            if (myJob != null)
            {
                ILeg myLeg = myJob.Job.GetLegWithId(alert.LegId);
                if (myLeg != null)
                {
                    ILegAction myAction = myLeg.GetLegActionWithId(alert.LegActionId);
                    if (myAction != null)
                    {
                        if (myAction.Status == LegActionStatus.ToDo || (myAction.Status == LegActionStatus.Alert && alert.Repeat))
                        {
                            myAction.Status = LegActionStatus.Alert;
                            IMccDataHandler dataHandler = (ServicesList.Instance["Mcc"] as InterfaceCommsService).DataHandler;
                            dataHandler.SendLegActionStatusChanged(myAction, myJob.Job.DispatchId);
                        }
                    }
                }
            }
            ClearAlertAction(alert);
            if (alert.Repeat)
            {
                alert.RepeatAlert();
                AddAlertAction(alert);
            }
        }

        /// <summary>
        /// App flags come from the profile. The other settings use the profile override, with the
        /// current value as the default. PlayMessage goes back to false unless overridden. Enabling
        /// job creation rechecks the job template lists.
        /// </summary>
        private void ProfileUpdated()
        {
            CurrentProfileService currentProfileService = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
            _jobsEnabled = currentProfileService.IsAppEnabled(AppNames.Jobs);
            _messagesEnabled = currentProfileService.IsAppEnabled(AppNames.Messages);
            _fuelEnabled = currentProfileService.IsAppEnabled(AppNames.Fuel);
            EmailEnabled = currentProfileService.GetOverrideBool("EmailEnabled", EmailEnabled);
            _showJobHistory = currentProfileService.GetOverrideBool("ShowJobHistory", _showJobHistory);
            _showCreateJobs = currentProfileService.GetOverrideBool("ShowCreateJob", _showCreateJobs);
            _showCreateRequestJob = currentProfileService.GetOverrideBool("ShowCreateRequestJob", _showCreateRequestJob);
            _disableSendMessage = currentProfileService.GetOverrideBool("DisableSendMessage", _disableSendMessage);
            _passengerBarcodeLengthMax = currentProfileService.GetOverrideInt("PassengerBarcodeLengthMax", _passengerBarcodeLengthMax);
            _passengerBarcodeLengthMin = currentProfileService.GetOverrideInt("PassengerBarcodeLengthMin", _passengerBarcodeLengthMin);
            _showPayinSlip = currentProfileService.GetOverrideBool("ShowPayinSlip", _showPayinSlip);
            _playMessage = currentProfileService.GetOverrideBool("PlayMessage", false);
            if (_showCreateJobs)
            {
                _listModel.ReCheckListsOfType(ListTypes.JobTemplates);
            }
        }

        /// <summary>
        /// Keeps the fuel-station rule, the last one if there are several. If the vehicle is
        /// already at a station, a fuel declaration is expected.
        /// </summary>
        private void DpMdtRulesChanged(List<MDTRule> mdtRules)
        {
            _noDeclartionWhenAtFuelStationMdtRule = null;
            foreach (MDTRule rule in mdtRules)
            {
                if (rule.RuleType == MDTRuleType.NoFuelReportWhilstAtFuelStation)
                {
                    _noDeclartionWhenAtFuelStationMdtRule = rule;
                    if (CurrentFuelStation != null)
                    {
                        this.CheckForFuelInput = true;
                    }
                }
            }
        }

        /// <summary>
        /// Ignition on stops the at-site timer. Ignition off, with a driver logged in, checks the
        /// fuel stations. It also picks the pallet template with the smallest AtSite minutes whose
        /// customer list (ListIds[1]) has a site at the current position; the status bar then shows
        /// that site and a timer of AtSite minutes starts. Example: AtSite 15 gives 900000 ms.
        /// </summary>
        private void IgnitionChanged(TriStateStatus ignition)
        {
            if (ignition == TriStateStatus.Connected_On)
            {
                _ignitionOn = true;
                Timer.ClearTimer(JobTemplateTimer);
            }
            else
            {
                LoginService lService = ServicesList.Instance["LoginService"] as LoginService;
                if (lService != null && lService.AnyUserLoggedIn("MccLoginProvider"))
                {
                    _ignitionOn = false;
                    {
                        this.CurrentFuelStation = this.CheckFuelStations();
                        if (this.CurrentFuelStation != null)
                        {
                            if (_noDeclartionWhenAtFuelStationMdtRule != null)
                            {
                                this.CheckForFuelInput = true;
                            }
                        }
                    }
                    // Cleared first so no template from an earlier stop remains when no site
                    // matches now.
                    _atSiteJobTemplate = null;
                    AddressItem customer = null;
                    if (this._jobTemplates != null && this._jobTemplates.ListItems != null)
                    {
                        int smallestMinutes = int.MaxValue;
                        foreach (JobTemplateItem templateItem in this._jobTemplates.ListItems)
                        {
                            if (templateItem.PalletJobTemplateInfo != null)
                            {
                                ListId cust = templateItem.ListIds[1];
                                IList list = _listModel.GetListNoDownload(cust);
                                AddressItem i = CheckCustomerSites(list);
                                // Templates with an AtSite of zero or below never start the timer.
                                if (i != null && templateItem.PalletJobTemplateInfo.AtSite > 0)
                                {
                                    if (templateItem.PalletJobTemplateInfo.AtSite < smallestMinutes)
                                    {
                                        smallestMinutes = templateItem.PalletJobTemplateInfo.AtSite;
                                        _atSiteJobTemplate = templateItem;
                                        customer = i;
                                    }
                                }
                            }
                        }
                        if (_atSiteJobTemplate != null)
                        {
                            // talking to status bar view model directly here.....
                            ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText(string.Format("At {0}", customer.Name), true);
                            Timer.SetTimer(JobTemplateTimer, null, _atSiteJobTemplate.PalletJobTemplateInfo.AtSite * 60 * 1000);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when there is no GPS service or no last location.
        /// </summary>
        private Area CheckFuelStations()
        {
            if (_gps != null && _gps.LastLocation != null)
            {
                double lat = _gps.LastLocation.Latitude;
                double lon = _gps.LastLocation.Longitude;
                foreach (Area area in _fuelStationAreas)
                {
                    if (area.InArea(lat, lon))
                    {
                        return area;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first customer site whose area contains the last position. Returns null when
        /// the list is null or there is no fix.
        /// </summary>
        private AddressItem CheckCustomerSites(IList customers)
        {
            if (customers == null)
                return null;

            if (_gps != null && _gps.LastLocation != null)
            {
                double lat = _gps.LastLocation.Latitude;
                double lon = _gps.LastLocation.Longitude;
                foreach (AddressItem wp in customers.ListItems)
                {
                    if (wp.Location.IsInArea(lat, lon))
                    {
                        return wp;
                    }
                }
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Marks a code as handled. A null code empties the queue; otherwise only that code is
        /// removed. The next code then starts, or the task ends when none remain.
        /// </summary>
        public void BarCodeUsed(BarCode barCode)
        {
            if (_barCodeTask != null)
            {
                if (barCode == null)
                {
                    _log.Debug("Barcode used - null, clearing all barcodes");
                    _barCodeTask.BarCodes.Clear();
                }
                else
                {
                    _log.DebugFormat("Barcode used - {0}, removing it from task", barCode.BarCodeString);
                    _barCodeTask.BarCodes.Remove(barCode);
                }
                _log.DebugFormat("Barcode task running {0}, count {1}", _barCodeTask.TaskRunning, _barCodeTask.BarCodes.Count);
                if (_barCodeTask.BarCodes.Count > 0)
                {
                    UseBarCode(_barCodeTask.BarCodes[0]);
                }
                else
                {
                    _log.Debug("finishing task");
                    _barCodeTask = null;
                }
            }
        }

        /// <summary>
        /// Forwards text from the shell API to the server.
        /// </summary>
        private void ShellApi_OnSendMessage(string message)
        {
            var interfaceCommsService = ServicesList.Instance["Mcc"] as InterfaceCommsService;

            interfaceCommsService.DataHandler.SendMessage(message);
        }
    }
}
