/*
 * Keeps an in-memory list of incident reports for the current profile in step with a local
 * database and with segments that arrive through the comms data handler. Run loads the stored
 * incidents and then subscribes handlers for full lists, per-asset lists, event refreshes, extra
 * answer data and acks for incidents created on the unit. The handlers convert protocol items with
 * ConvertIncident, match them to existing incidents by IncidentId, and then insert, update or
 * delete the incident rows with their logs, answers and photos before raising IncidentsUpdated or
 * IncidentUpdated. An incident created on the unit has IncidentId 0 until an ack assigns the
 * server ID. Until then its logs and answers are linked through its table Id in IncidentTableId.
 * Many database writes are started without being awaited, so any ordering between them depends on
 * the ContinueWith chains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.IncidentReport;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using IListItem = MelbeMex.Transport.GenericProtocol.Logistics.Lists.IListItem;
using DisplayAnswer = MelbeMex.Transport.GenericProtocol.Logistics.DefectReport.DisplayAnswer;
using IncidentLog = MelbeMex.Transport.Mobile.Logistics.Data.IncidentReport.IncidentLog;
using IncidentAnswerPhoto = MelbeMex.Transport.Mobile.Logistics.Data.IncidentReport.IncidentAnswerPhoto;
using IncidentQuestionAnswer = MelbeMex.Transport.Mobile.Logistics.Data.IncidentReport.IncidentQuestionAnswer;
using IncidentStatus = MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport.IncidentStatus;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    /// <summary>
    /// Model service started through IRunnable.Run. Its public Incidents list is shared with the
    /// views and is changed by every comms handler below and by LoadIncidents.
    /// </summary>
    public class IncidentReportModel : BaseModel, IRunnable
    {
        /// <summary>
        /// Incidents starts out empty, so callers and handlers can use it before LoadIncidents has
        /// filled it.
        /// </summary>
        public IncidentReportModel()
        {
            Incidents = new List<Incident>();
        }

        /// <summary>
        /// The same list instance is kept for the model's lifetime. LoadIncidents clears and
        /// refills it rather than replacing it, so a subscriber holding this reference sees later
        /// changes.
        /// </summary>
        public List<Incident> Incidents { get; private set; }

        /// <summary>
        /// Raised with the whole Incidents list after a load or after a handler has changed the
        /// list. In several paths it is raised from a task continuation rather than on the caller's
        /// thread.
        /// </summary>
        public event Action<List<Incident>> IncidentsUpdated;

        /// <summary>
        /// Raised for one incident after its ack IDs or its extra answer data have been written. In
        /// the ack handler it is still raised, with null, when no local incident matched the ack.
        /// </summary>
        public event Action<Incident> IncidentUpdated;

        private static ILog _log = LogManager.GetLogger(typeof(IncidentReportModel));

        /// <summary>
        /// LoadIncidents only starts the database read, so the handlers below are subscribed before
        /// the list has been filled.
        /// </summary>
        public void Run()
        {
            LoadIncidents();

            // The comms service is looked up by its registry key and cast with "as". All five
            // segment handlers hang off its DataHandler.
            var comms = ServicesList.Instance["Mcc"] as InterfaceCommsService;
            var dataHandler = comms.DataHandler;
            dataHandler.OnIncidentsReceived += DataHandler_OnIncidentsReceived;
            dataHandler.OnUnitCreatedIncidentAck += DataHandler_OnUnitCreatedIncidentAck;
            dataHandler.OnEventRefreshReceived += DataHandler_OnEventRefreshReceived;
            dataHandler.OnIncidentExtraDataReceived += DataHandler_OnIncidentExtraDataReceived;
            dataHandler.OnIncidentsForAssetReceived += DataHandler_OnIncidentsForAssetReceived;
        }

        /// <summary>
        /// Reconciles the incidents of one asset with the list in the segment. When AssetUniqueKey
        /// is above zero, incidents are matched by that key; when it is zero, they are matched by
        /// slave fleet and vehicle IDs. For example, key 0 with fleet 3 and vehicle 17 selects the
        /// current-profile incidents with FleetID 3 and VehicleID 17. A negative key matches
        /// neither branch, so every incident in the segment counts as new and nothing is removed.
        /// </summary>
        private void DataHandler_OnIncidentsForAssetReceived(IncidentsForAssetSegment data)
        {
            var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var conn = Database.GetConnection();

            //Get all incidents for the Asset
            var existing = Incidents.FindAll(d => d.ProfileId == profileID &&
                ((data.AssetUniqueKey > 0 && d.AssetUniqueKey == data.AssetUniqueKey)
                || (data.AssetUniqueKey == 0 && d.FleetID == data.SlaveFleetId && d.VehicleID == data.SlaveVehicleId))).ToList();

            //Convert the incident segment into our model
            var newList = data.IncidentItems.Select(n => ConvertIncident(n, profileID)).ToList();

            //Incidents that are in the update but not in current list need to be added and saved
            var toAdd = newList.Except(existing, new IncidentIDComparer()).ToList();
            // ConvertIncident has already tagged each log with the server incident ID, so the logs
            // of the new incidents can be inserted as a flat batch.
            var toAddLogs = toAdd.SelectMany(n => n.Logs).ToList();

            // New incidents go into memory at once. The database inserts below are started but not
            // awaited.
            Incidents.AddRange(toAdd);
            conn.InsertAllAsync(toAdd);
            conn.InsertAllAsync(toAddLogs);

            //Items that match up by ID will need to be updated (if they are different)                
            foreach (var d in newList.Join(existing, n => n.IncidentId, e => e.IncidentId, (n, e) => new Incident
            {
                Id = e.Id,
                IncidentId = e.IncidentId,//Get the ID from the db
                ProfileId = e.ProfileId,

                //Get updateable data
                DriverID = n.DriverID,//Driver ID can change when remote login is done
                IncidentTime = n.IncidentTime,
                LastUpdated = n.LastUpdated,
                ReportTime = n.ReportTime,
                StatusByte = n.StatusByte,
                Status = n.Status,
                IncidentType = n.IncidentType,
                Description = n.Description,
                Driver = n.Driver,
                Logs = n.Logs,
                AssetUniqueKey = n.AssetUniqueKey,
                FleetID = n.FleetID,
                VehicleID = n.VehicleID,
                Answers = e.Answers,
            }).ToList())
            {
                // The joined copy takes the database Id and the Answers of the existing object and
                // all other fields from the segment. It replaces the old object in the list, so
                // other code still holding the old Incident no longer points into Incidents.
                Incidents.RemoveAll(oldD => oldD.IncidentId == d.IncidentId);
                Incidents.Add(d);

                // The update matches the row by the copied Id, so the existing row is overwritten
                // and no duplicate is created.
                conn.UpdateAsync(d);
                // The new logs are inserted in the continuation of the delete, so they are written
                // only after the old logs for this server ID are gone.
                conn.ExecuteAsync("DELETE FROM IncidentLog WHERE ProfileId = ? AND IncidentId = ?", profileID, d.IncidentId)
                .ContinueWith(t => conn.InsertAllAsync(d.Logs));
            }


            //Items that no longer exist in the update will need to be removed
            foreach (var d in existing.Except(newList, new IncidentIDComparer()).Where(n => n.IncidentId != 0).ToList())
            {
                // Only incidents that have a server ID reach this point. Unit-created incidents
                // still at IncidentId 0 survive an asset refresh.
                Incidents.RemoveAll(oldD => oldD.IncidentId == d.IncidentId);
                conn.DeleteAsync(d);
                //Also delete any logs and answers that are associated with deleted incidents                
                conn.ExecuteAsync("DELETE FROM IncidentLog WHERE ProfileId = ? AND IncidentId = ?", profileID, d.IncidentId);
                // The answer and photo deletes are not chained, so they can run in any order
                // relative to each other and to the incident delete.
                conn.ExecuteAsync("DELETE FROM IncidentQuestionAnswer WHERE ProfileId = ? AND IncidentId = ?", profileID, d.IncidentId);
                conn.ExecuteAsync("DELETE FROM IncidentAnswerPhoto WHERE ProfileId = ? AND IncidentId = ?", profileID, d.IncidentId);
            }


            // Raised once, after all in-memory adds, replacements and removals for the asset are
            // done.
            if (IncidentsUpdated != null)
                IncidentsUpdated(Incidents);

        }


        /// <summary>
        /// Upserts each incident in an event refresh and never removes any. A null segment or a
        /// null item list is ignored without raising an event.
        /// </summary>
        private void DataHandler_OnEventRefreshReceived(EventRefreshSegment data)
        {
            if (data != null && data.IncidentItems != null)
            {
                var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
                var conn = Database.GetConnection();
                var tasks = new List<Task>();

                foreach (var item in data.IncidentItems)
                {
                    var newIncident = ConvertIncident(item, profileID);
                    // Matched by server ID within the current profile. A unit-created incident at
                    // IncidentId 0 would match only an item whose ID is also 0.
                    var currentIncident = Incidents.Find(d => d.IncidentId == item.IncidentID && d.ProfileId == profileID);

                    Task<int> t;

                    if (currentIncident == null)
                    {
                        // A new Incident is built field by field instead of reusing newIncident,
                        // and it gets an empty Answers list as the inline comment explains.
                        currentIncident = new Incident();
                        currentIncident.IncidentId = newIncident.IncidentId;
                        currentIncident.ProfileId = newIncident.ProfileId;
                        currentIncident.Status = newIncident.Status;
                        currentIncident.IncidentType = newIncident.IncidentType;
                        currentIncident.Driver = newIncident.Driver;
                        currentIncident.ReportTime = newIncident.ReportTime;
                        currentIncident.LastUpdated = newIncident.LastUpdated;
                        currentIncident.IncidentTime = newIncident.IncidentTime;
                        currentIncident.Description = newIncident.Description;
                        currentIncident.Logs = newIncident.Logs;
                        currentIncident.DriverID = newIncident.DriverID;
                        currentIncident.AssetUniqueKey = newIncident.AssetUniqueKey;
                        currentIncident.FleetID = newIncident.FleetID;
                        currentIncident.VehicleID = newIncident.VehicleID;
                        currentIncident.Answers = new List<IncidentQuestionAnswer>();//Have to set this to new so that if Incident Detail hasn't been viewed, the answer list isn't null

                        t = conn.InsertAsync(currentIncident);
                        tasks.Add(t);

                        Incidents.Add(currentIncident);
                    }
                    else
                    {
                        // An existing incident is changed in place, so references held elsewhere
                        // stay valid. AssetUniqueKey, FleetID, VehicleID and Answers keep their
                        // current values.
                        currentIncident.Status = newIncident.Status;
                        currentIncident.IncidentType = newIncident.IncidentType;
                        currentIncident.Driver = newIncident.Driver;
                        currentIncident.ReportTime = newIncident.ReportTime;
                        currentIncident.LastUpdated = newIncident.LastUpdated;
                        currentIncident.IncidentTime = newIncident.IncidentTime;
                        currentIncident.Description = newIncident.Description;
                        currentIncident.Logs = newIncident.Logs;
                        currentIncident.DriverID = newIncident.DriverID;

                        t = conn.UpdateAsync(currentIncident);
                        tasks.Add(t);
                    }

                    // t now refers to this delete, so the continuation below inserts the refreshed
                    // logs only after the old ones have been removed.
                    t = conn.ExecuteAsync("DELETE FROM IncidentLog WHERE ProfileId = ? AND IncidentId = ?", profileID, currentIncident.IncidentId);
                    tasks.Add(t);

                    t.ContinueWith(tsk =>
                    {
                        tasks.Add(conn.InsertAllAsync(currentIncident.Logs));
                    });
                }

                // Raised as soon as the loop has queued its work, before the database writes have
                // finished.
                if (IncidentsUpdated != null)
                    IncidentsUpdated(Incidents);
            }
        }

        /// <summary>
        /// Removes every incident tied to an asset from memory and from the database. This lookup
        /// does not filter on profile. For example, assetUniqueId 0 with slaveVehicleId 12 removes
        /// every listed incident whose VehicleID is 12.
        /// </summary>
        public void RemoveIncidentsForAsset(int assetUniqueId, int slaveVehicleId)
        {
            var toDelete = new List<Incident>();

            //Prefer to use the asset unique ID over the slave vehicle ID, but only if the asset unique ID is >0
            if (assetUniqueId > 0)
                toDelete = Incidents.FindAll(d => d.AssetUniqueKey == assetUniqueId).ToList();
            else
                toDelete = Incidents.FindAll(d => d.VehicleID == slaveVehicleId).ToList();

            var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var conn = Database.GetConnection();

            // Each delete SQL matches by IncidentId. For an incident at IncidentId 0, the
            // "IncidentId > 0 OR IncidentTableId = ?" clause narrows the match to rows linked by
            // this incident's table Id, so children of other unacknowledged incidents are kept.
            foreach (var d in toDelete)
            {
                Incidents.Remove(d);
                conn.DeleteAsync(d);
                conn.ExecuteAsync("DELETE FROM IncidentLog WHERE ProfileId = ? AND IncidentId = ? AND (IncidentId > 0 OR IncidentTableId = ?)", profileID, d.IncidentId, d.Id);
                // Photos are deleted first. For an unacknowledged incident, their subquery finds
                // them through IncidentQuestionAnswer rows, so the answer delete runs only in the
                // continuation, after those rows have been read.
                conn.ExecuteAsync("DELETE FROM IncidentAnswerPhoto WHERE ProfileId = ? AND IncidentId = ? AND (IncidentId > 0 OR QuestionAnswerId IN (SELECT Id FROM IncidentQuestionAnswer WHERE ProfileId = ? AND IncidentTableId = ?))", profileID, d.IncidentId, profileID, d.Id).ContinueWith(t =>
                    conn.ExecuteAsync("DELETE FROM IncidentQuestionAnswer WHERE ProfileId = ? AND IncidentId = ? AND (IncidentId > 0 OR IncidentTableId = ?)", profileID, d.IncidentId, d.Id));
            }
        }

        /// <summary>
        /// Handles the server's ack for an incident created on the unit. data.UnitCreatedId is the
        /// local table Id sent by SendNewIncident. The server IncidentId is written onto the
        /// incident, its logs, its answers and their photos, so later loads join them by server ID.
        /// </summary>
        private void DataHandler_OnUnitCreatedIncidentAck(UnitCreatedIncidentAckSegment data)
        {
            var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var conn = Database.GetConnection();
            var tasks = new List<Task>();
            // Matched by table Id within the current profile. If no incident matches, nothing is
            // updated and the event below is raised with null.
            var incident = Incidents.Find(n => n.Id == data.UnitCreatedId && n.ProfileId == profileID);

            if (incident != null)
            {
                incident.IncidentId = data.IncidentId;

                var t = conn.UpdateAsync(incident);
                tasks.Add(t);

                foreach (var log in incident.Logs)
                {
                    log.IncidentId = data.IncidentId;
                    t = conn.UpdateAsync(log);
                    tasks.Add(t);
                }

                foreach (var answer in incident.Answers)
                {
                    answer.IncidentId = data.IncidentId;
                    t = conn.UpdateAsync(answer);
                    tasks.Add(t);

                    // Photos is null for answers that have no stored photos, because LoadIncidents
                    // creates the list only when it attaches at least one.
                    if (answer.Photos != null)
                    {
                        foreach (var photo in answer.Photos)
                        {
                            photo.IncidentId = data.IncidentId;
                            t = conn.UpdateAsync(photo);
                            tasks.Add(t);
                        }
                    }
                }
            }

            // The event waits for every update, so a listener sees the new IDs already persisted.
            Task.WhenAll(tasks)
                .ContinueWith(t =>
                {
                    if (IncidentUpdated != null)
                        IncidentUpdated(incident);
                });
        }

        /// <summary>
        /// Reconciles all incidents of the profile against a full list from the server. The
        /// comparison uses the rows read from the database, not the in-memory list. After all
        /// writes finish, LoadIncidents rebuilds memory and raises IncidentsUpdated.
        /// </summary>
        private void DataHandler_OnIncidentsReceived(IncidentsSegment data)
        {
            var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var conn = Database.GetConnection();
            var existingAllIncidentsTask = conn.Table<Incident>().Where(n => n.ProfileId == profileID).ToListAsync();            

            existingAllIncidentsTask.ContinueWith(t =>
            {
                var tasks = new List<Task>();
                Task task;

                // Conversion runs inside the continuation. ConvertIncident rethrows on failure, so
                // one bad item faults this continuation and none of the writes below are started.
                var newList = data.IncidentItems.Select(n => ConvertIncident(n, profileID)).ToList();
                // Reading Result is safe here because the continuation runs only after the read
                // task has finished.
                var existing = existingAllIncidentsTask.Result;

                //Incidents that are in the update but not in current list need to be added and saved
                var toAdd = newList.Except(existing, new IncidentIDComparer()).ToList();
                var toAddLogs = toAdd.SelectMany(n => n.Logs).ToList();
                task = conn.InsertAllAsync(toAdd);
                tasks.Add(task);
                task = conn.InsertAllAsync(toAddLogs);
                tasks.Add(task);

                //Items that match up by ID will need to be updated (if they are different)                
                foreach (var d in newList.Join(existing, n => n.IncidentId, e => e.IncidentId, (n, e) => new Incident
                {
                    Id = e.Id,
                    IncidentId = e.IncidentId,//Get the ID from the db
                    ProfileId = e.ProfileId,
                    Driver = n.Driver,
                    Status = n.Status,
                    IncidentType = n.IncidentType,
                    LastUpdated = n.LastUpdated,
                    ReportTime = n.ReportTime,
                    IncidentTime = n.IncidentTime,
                    Description = n.Description,
                    DriverID = n.DriverID,
                    AssetUniqueKey = n.AssetUniqueKey,
                    FleetID = n.FleetID,
                    VehicleID = n.VehicleID,
                    Logs = n.Logs,
                    Answers = e.Answers,
                    StatusByte = n.StatusByte,
                }).ToList())
                {
                    task = conn.UpdateAsync(d);
                    tasks.Add(task);
                    task = conn.ExecuteAsync("DELETE FROM IncidentLog WHERE ProfileId = ? AND IncidentId = ?", profileID, d.IncidentId);
                    tasks.Add(task);
                    // The log insert runs in the continuation of the delete, so it lands after the
                    // old logs are gone. The unwrapped insert task is added to the list, so WhenAll
                    // waits for it.
                    task = task.ContinueWith(t2 => conn.InsertAllAsync(d.Logs)).Unwrap();
                    tasks.Add(task);
                }


                //Items that no longer exist in the update will need to be removed
                foreach (var d in existing.Except(newList, new IncidentIDComparer()).Where(n => n.IncidentId != 0).ToList())
                {
                    // Any incident with a server ID that is missing from the full list is deleted,
                    // whatever its asset. Rows at IncidentId 0 are excluded by the filter above.
                    task = conn.DeleteAsync(d);
                    tasks.Add(task);
                    //Also delete any logs and answers that are associated with deleted incidents                     
                    task = conn.ExecuteAsync("DELETE FROM IncidentLog WHERE ProfileId = ? AND IncidentId = ?", profileID, d.IncidentId);
                    tasks.Add(task);
                    task = conn.ExecuteAsync("DELETE FROM IncidentQuestionAnswer WHERE ProfileId = ? AND IncidentId = ?", profileID, d.IncidentId);
                    tasks.Add(task);
                    task = conn.ExecuteAsync("DELETE FROM IncidentAnswerPhoto WHERE ProfileId = ? AND IncidentId = ?", profileID, d.IncidentId);
                    tasks.Add(task);
                }

                // Memory is rebuilt only after every insert, update and delete has finished,
                // including the unwrapped log inserts.
                Task.WhenAll(tasks)
                    .ContinueWith(t2 =>
                    {   
                        LoadIncidents();
                    });

            });

        }

        /// <summary>
        /// Replaces the question answers and photos of one incident with those from the server. A
        /// segment for an incident that is not in memory for this profile is ignored.
        /// </summary>
        private void DataHandler_OnIncidentExtraDataReceived(IncidentExtraDataSegment data)
        {
            var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var conn = Database.GetConnection();
            // The locality is fetched once here and passed to ConvertAnswer for formatting
            // DateTime answers.
            var locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;
            var incident = Incidents.Find(d => d.IncidentId == data.IncidentId && d.ProfileId == profileID);

            if (incident != null)
            {           
                // Answers are converted before the deletes start, so a conversion failure leaves
                // the stored answers untouched.
                var answers = data.Answers.Select(n => ConvertAnswer(n, profileID, data.IncidentId, locality)).ToList();
                var tasks = new List<Task>
                {
                    //Delete any existing answers and photos associated with the incident
                    conn.ExecuteAsync("DELETE FROM IncidentQuestionAnswer WHERE ProfileId = ? AND IncidentId = ?", profileID, incident.IncidentId),
                    conn.ExecuteAsync("DELETE FROM IncidentAnswerPhoto WHERE ProfileId = ? AND IncidentId = ?", profileID, incident.IncidentId),
                };

                // New answers are inserted only after both deletes have finished, so the fresh
                // rows cannot be removed by them.
                Task.WhenAll(tasks)
                    .ContinueWith(t =>
                    {                        
                        // The photo loop runs only after the answer insert has finished, so it
                        // reads answer.Id once the insert has assigned the row id, and each photo
                        // then links to its answer.
                        conn.InsertAllAsync(answers)
                            .ContinueWith(t1 =>
                            {
                                incident.Answers = answers;

                                foreach (var answer in answers)
                                {
                                    // ConvertAnswer always builds Photos with ToList, so this loop
                                    // needs no null check.
                                    foreach (var photo in answer.Photos)
                                    {
                                        photo.QuestionAnswerId = answer.Id;
                                        conn.InsertAsync(photo);
                                    }
                                }

                                if (IncidentUpdated != null)
                                    IncidentUpdated(incident);
                            });

                    });
            }
        }

        /// <summary>
        /// Maps a protocol item to an Incident for the given profile. Driver is the user of the
        /// first IncidentCreated log, or null when there is none. LastUpdated is the latest log
        /// timestamp: logs at 09:00 and 10:30 give 10:30. Max throws on an item with no logs, and
        /// like any failure here it is logged and rethrown.
        /// </summary>
        private Incident ConvertIncident(IncidentItem d, int profileID)
        {
            try
            {
                // The log projection is lazy. It is materialised into a List when Logs is assigned
                // below.
                var logs = d.Logs.Select(n => ConvertIncidentLog(n, d.IncidentID, profileID));

                var newIncident = new Incident
                {
                    ProfileId = profileID,
                    IncidentId = d.IncidentID,
                    Status = d.Status,
                    IncidentType = d.IncidentType,
                    Driver = d.Logs.Where(n => n.EventType == EventType.IncidentCreated).Select(n => n.User).FirstOrDefault(),
                    LastUpdated = d.Logs.Select(n => n.TimeStamp).Max(),
                    ReportTime = d.ReportTime,
                    IncidentTime = d.IncidentTime,
                    Description = d.Description,
                    DriverID = d.DriverID,
                    AssetUniqueKey = d.AssetUniqueKey,
                    FleetID = d.SlaveFleetId,
                    VehicleID = d.SlaveVehicleId,
                    Logs = new List<IncidentLog>(logs)                    
                };

                return newIncident;
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Maps a server answer for display. Multiple answer strings are joined with newlines, so
        /// ["Left", "Right"] becomes "Left\nRight". For a DateTime question whose first string
        /// parses, the stored text is replaced with the local short date and time for the locality.
        /// Failures are logged and rethrown.
        /// </summary>
        private IncidentQuestionAnswer ConvertAnswer(DisplayAnswer a, int profileID, int incidentID, Locality locality)
        {
            try
            {
                var answer = new IncidentQuestionAnswer
                {
                    ProfileId = profileID,
                    IncidentId = incidentID,
                    Answer = String.Join("\n", a.Answer),
                    Question = a.Question,
                    Photos = a.Photos.Select(n => new IncidentAnswerPhoto
                    {
                        ProfileId = profileID,
                        IncidentId = incidentID,
                        Photo = n,
                    }).ToList(),
                };

                DateTime answerTime;

                // Answer[0] is read only for DateTime questions because of short-circuiting. An
                // empty answer array on such a question throws, and the catch below logs it.
                if(a.QuestionType == QuestionTypes.DateTime && !string.IsNullOrWhiteSpace(a.Answer[0]) && DateTime.TryParse(a.Answer[0], out answerTime))
                    answer.Answer = answerTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute);
           
                return answer;
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Copies one protocol log and tags it with the server incident ID and the profile.
        /// IncidentTableId keeps its default, so for these logs LoadIncidents joins by IncidentId.
        /// </summary>
        private IncidentLog ConvertIncidentLog(GenericProtocol.Logistics.IncidentReport.IncidentLog log, int incidentID, int profileID)
        {
            return new IncidentLog
            {
                ProfileId = profileID,
                IncidentId = incidentID,
                EventType = log.EventType,
                TimeStamp = log.TimeStamp,
                User = log.User,
                Description = log.Description,
            };
        }

        /// <summary>
        /// Saves an incident created on the unit, with its answers and creation log, adds it to
        /// Incidents and returns the outgoing record. When sendToBase is set, the record is also
        /// sent on a background task. Any exception is logged and null is returned instead of being
        /// rethrown, and rows already inserted remain.
        /// </summary>
        internal UnitCreatedIncident SendNewIncident(IncidentTemplateItem incidentTemplate, string driverName, string type, string description, DateTime incidentTime, QuestionList selectedTemplateIncidentQuestionList, AnsweredQuestions answers, int incidentFleetId, int incidentVehicleId, int incidentAssetListItemID, int incidentAssetUniqueKey, bool sendToBase)
        {
            try
            {
                var locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;
                var comms = ServicesList.Instance["Mcc"] as InterfaceCommsService;
                var dataHandler = comms.DataHandler as LogisticsDataHandler;
                var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;                
                var driverId = 0;
                int fleetId = 0, vehicleId = 0, assetUniqueKey = 0;                

                // An Asset template records only the logged-in driver ID. An Equipment template
                // records the fleet, vehicle and asset key passed in. A null template, or any
                // other association, leaves all four at 0.
                if (incidentTemplate != null)
                {
                    switch(incidentTemplate.AssociationType)
                    {
                        case AssociationType.Asset:
                            if (dataHandler.LoginData != null)
                                driverId = dataHandler.LoginData.DriverId;
                            break;
                        case AssociationType.Equipment:
                            fleetId = incidentFleetId;
                            vehicleId = incidentVehicleId;
                            assetUniqueKey = incidentAssetUniqueKey;
                            break;
                    }
                }
                
                var newIncident = new Incident
                {
                    IncidentId = 0,//Will be set when ack is received
                    IncidentType = type,
                    Status = IncidentStatus.Unconfirmed,
                    ProfileId = profileID,
                    Driver = driverName,
                    ReportTime = DateTime.UtcNow,
                    LastUpdated = DateTime.UtcNow,
                    Description = description,
                    IncidentTime = incidentTime,
                    DriverID = driverId,
                    AssetUniqueKey = assetUniqueKey,
                    FleetID = fleetId,
                    VehicleID = vehicleId,
                    Logs = new List<IncidentLog>(),
                    Answers = new List<IncidentQuestionAnswer>(),
                    StatusByte = 0,
                };

                var conn = Database.GetConnection();
                // Waiting ensures newIncident.Id is assigned before the answers and the log copy
                // it into IncidentTableId.
                conn.InsertAsync(newIncident).Wait();

                //Save the answers related to the incident (none when the list had no questions to ask)
                if (selectedTemplateIncidentQuestionList != null && answers != null)
                {
                    // Each list used by a MultipleSelectionMenu question is fetched once per
                    // distinct list ID, from local data without a download.
                    var listModel = GetModel<ListModel>("Lists");
                    var distinctListIds = selectedTemplateIncidentQuestionList.OfType<QuestionItem>()
                                          .Where(n => n.QuestionType == QuestionTypes.MultipleSelectionMenu)
                                          .Select(n => n.ListId).Distinct().ToList();
                    var lists = new Dictionary<ListId, IList>();

                    foreach (var listId in distinctListIds)
                        lists[listId] = listModel.GetListNoDownload(listId);

                    // Answers are grouped by question, so several answers to one question become a
                    // single stored answer whose text is joined with newlines.
                    foreach (var question in answers.Answers.GroupBy(n => n.QuestionId))
                    {
                        var questionID = question.Key;
                        // This is null when no template item has the answer's question ID. The
                        // answer is then stored as given, without a question name.
                        var q = selectedTemplateIncidentQuestionList.ListItems.Find(n => n.ItemId == questionID) as QuestionItem;
                        var incidentAnswer = new IncidentQuestionAnswer
                        {
                            IncidentTableId = newIncident.Id,
                            ProfileId = profileID,
                            Question = q?.Name,
                            Answer = String.Join("\n", question.Select(n => n.QuestionAnswer)),

                        };

                        if (q != null)
                        {
                            switch (q.QuestionType)
                            {
                                case QuestionTypes.MultipleSelectionMenu:
                                    // Each answer that parses as an item ID of the question's list
                                    // is shown by that item's name. Any other answer is kept as
                                    // typed. For example, "4" and "other", where item 4 is named
                                    // Brake, become "Brake\nother".
                                    var list = lists[q.ListId];
                                    int answerID = 0;
                                    var answerList = new List<string>();

                                    foreach (var a in question)
                                    {
                                        if (Int32.TryParse(a.QuestionAnswer, out answerID))
                                        {
                                            var item = list.ListItems.Find(n => n.ItemId == answerID);

                                            if (item != null)
                                            {
                                                answerList.Add(item.Name);
                                                continue;
                                            }
                                        }

                                        answerList.Add(a.QuestionAnswer);
                                    }

                                    incidentAnswer.Answer = String.Join("\n", answerList);
                                    break;
                                // Each non-null answer in the group adds one photo. Its
                                // QuestionAnswerId is set only once the answer insert has given
                                // the answer an Id.
                                case QuestionTypes.Image:

                                    foreach (var attachment in question)
                                    {
                                        if (attachment != null)
                                        {
                                            if (incidentAnswer.Photos == null)
                                                incidentAnswer.Photos = new List<IncidentAnswerPhoto>();

                                            incidentAnswer.Photos.Add(new IncidentAnswerPhoto()
                                                {
                                                    ProfileId = profileID,
                                                    Photo = attachment.Photo,
                                                });
                                        }
                                    }
                                    break;
                                case QuestionTypes.DateTime:
                                    #region Convert the date to a local datetime string
                                    // The stored answer is the parsed time as a local display
                                    // string. An unparseable value is stored as given.
                                    DateTime dateAnswer;
                                    // Only the first answer in the group is used for a DateTime
                                    // question.
                                    if (DateTime.TryParse(question.First().QuestionAnswer, out dateAnswer))
                                        incidentAnswer.Answer = dateAnswer.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute);
                                    #endregion
                                    break;
                            }
                        }

                        // The answer is kept in memory, so the in-memory incident shows it before
                        // the database insert completes.
                        newIncident.Answers.Add(incidentAnswer);

                        // The answer insert is not awaited. Photos are inserted in its
                        // continuation because they need the Id the insert assigns.
                        var bgTask = conn.InsertAsync(incidentAnswer);

                        if (incidentAnswer.Photos != null && incidentAnswer.Photos.Count > 0)
                        {

                            bgTask.ContinueWith(t1 =>
                                {
                                    incidentAnswer.Photos.ForEach(p => p.QuestionAnswerId = incidentAnswer.Id);
                                    conn.InsertAllAsync(incidentAnswer.Photos);
                                });
                        }
                    }
                }

                //Save the log                
                var log = new IncidentLog
                {
                    IncidentTableId = newIncident.Id,
                    EventType = EventType.IncidentCreated,
                    TimeStamp = DateTime.UtcNow,
                    User = driverName,
                    ProfileId = profileID,
                };

                // The creation log keeps IncidentId 0 and is linked by IncidentTableId until the
                // ack handler sets the server ID.
                newIncident.Logs.Add(log);

                // Waiting means the log row exists before the incident is shown and sent.
                conn.InsertAsync(log).Wait();

                //Add the incident to the list and notify of the update
                Incidents.Add(newIncident);

                // Listeners see the new incident before it is sent to the base.
                if (IncidentsUpdated != null)
                    IncidentsUpdated(Incidents);

                // UnitCreatedId carries the local table Id, which the ack handler matches to find
                // this incident. Fleet, vehicle and asset list item are the values passed in,
                // whatever the template association. TemplateListItemId is 0 when there is no
                // template.
                var newUnitCreatedIncident = new UnitCreatedIncident
                {
                    Answers = answers,
                    TemplateListItemId = incidentTemplate?.ItemId ?? 0,
                    UnitCreatedId = newIncident.Id,
                    Description = description,
                    IncidentTime = incidentTime,
                    FleetId = incidentFleetId,
                    VehicleId = incidentVehicleId,
                    AssetListItemId = incidentAssetListItemID,
                };

                // Signatures are encoded and the segment is sent on a background task, so this
                // method returns without waiting for the send.
                if (sendToBase)
                {
                    Task.Factory.StartNew(() =>
                        {
                            answers?.EncodeSignatures();

                            var incidentSeg = new UnitCreatedIncidentSegment
                            {
                                Incident = newUnitCreatedIncident,
                            };

                            dataHandler.SendUnitCreatedIncident(incidentSeg);
                        });
                }

                return newUnitCreatedIncident;
            }
            catch (Exception ex)
            {
                // Only the method name and the exception are logged.
                _log.Error("SendNewIncident", ex);
            }

            return null;
        }

        /// <summary>
        /// Appends a note log to an incident, saves it, bumps LastUpdated and sends the note. The
        /// log carries both the server ID and the table Id, so LoadIncidents can attach it before
        /// or after the ack arrives.
        /// </summary>
        internal void AddIncidentNote(Incident selectedIncident, string driverName, string note)
        {
            var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var conn = Database.GetConnection();

            //Save the note
            var log = new IncidentLog 
            {
                EventType = EventType.IncidentNote,
                Description = note,
                User = driverName, 
                TimeStamp = DateTime.UtcNow,
                ProfileId = profileID, 
                IncidentId = selectedIncident.IncidentId,
                IncidentTableId = selectedIncident.Id
            };

            // The insert and the update below are not awaited. The in-memory incident changes at
            // once.
            conn.InsertAsync(log);

            //Add the incident to the list and notify of the update
            selectedIncident.Logs.Add(log);
            selectedIncident.LastUpdated = log.TimeStamp;
            conn.UpdateAsync(selectedIncident);

            var comms = ServicesList.Instance["Mcc"] as InterfaceCommsService;
            var dataHandler = comms.DataHandler as LogisticsDataHandler;

            // For example, an unacknowledged incident with table Id 7 sends -7, while an
            // acknowledged one sends its server ID.
            var incidentSeg = new IncidentNoteSegment
            {
                //If we don't have an incident id yet, (use -1 * incident id) as it's table lookup id and it'll be set when the ack comes back
                IncidentId = selectedIncident.IncidentId > 0 ? selectedIncident.IncidentId : -1 * selectedIncident.Id,
                Note = note
            };

            dataHandler.SendIncidentNote(incidentSeg);
        }        

        /// <summary>
        /// Rebuilds Incidents from the database for the current profile and attaches logs, answers
        /// and answer photos to each incident. Incidents that have a server ID join children by
        /// IncidentId. Those at 0 join by IncidentTableId. For example, an incident with Id 5 and
        /// IncidentId 0 gets the logs whose IncidentTableId is 5.
        /// </summary>
        private void LoadIncidents()
        {
            var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var conn = Database.GetConnection();
            var existingIncidents = conn.Table<Incident>().Where(n => n.ProfileId == profileID)
              .ToListAsync();            

            existingIncidents.ContinueWith(t =>
            {
                // The list is cleared and refilled in place inside the continuation, so it is
                // briefly empty while this runs.
                Incidents.Clear();
                Incidents.AddRange(t.Result);

                var tasks = new List<Task>();

                // Logs and answers are read in parallel. Each continuation assigns a new list to
                // every incident instead of appending, so repeated loads do not duplicate
                // children.
                var incidentLogs = conn.Table<IncidentLog>().Where(n => n.ProfileId == profileID)
                    .ToListAsync()
                    .ContinueWith(t1 =>
                    {
                        var logs = t1.Result.ToList();

                        //Join the logs to the incidents
                        foreach (var incident in Incidents)
                        {
                            incident.Logs = new List<IncidentLog>(logs.Where(n => 
                                 (incident.IncidentId > 0 && n.IncidentId == incident.IncidentId)
                                 || (incident.IncidentId == 0 && n.IncidentTableId == incident.Id)));
                        }
                    });

                tasks.Add(incidentLogs);

                var incidentAnswers = conn.Table<IncidentQuestionAnswer>().Where(n => n.ProfileId == profileID)
                    .ToListAsync()
                    .ContinueWith(t1 =>
                    {
                        var answers = t1.Result.ToList();

                        // Photos are grouped by QuestionAnswerId and appended to the answer with
                        // that Id. A photo whose answer was not loaded is not attached. Photos
                        // stays null on answers without photos.
                        var incidentAnswerPhotos = conn.Table<IncidentAnswerPhoto>().Where(n => n.ProfileId == profileID)
                            .ToListAsync()
                            .ContinueWith(tp =>
                            {
                                //Join the photos to the answers
                                foreach (var photo in tp.Result.GroupBy(p => p.QuestionAnswerId).ToList())
                                {
                                    var answer = answers.FirstOrDefault(a => a.Id == photo.Key);

                                    if (answer != null)
                                    {
                                        if (answer.Photos == null)
                                            answer.Photos = new List<IncidentAnswerPhoto>();

                                        answer.Photos.AddRange(photo);
                                    }
                                }
                            });


                        tasks.Add(incidentAnswerPhotos);

                        //Join the answers to the incidents
                        foreach (var incident in Incidents)
                        {
                            // This replaces every incident's Answers with the answers loaded here,
                            // dropping any in-memory answers that were not read from the database.
                            incident.Answers = new List<IncidentQuestionAnswer>(answers.Where(n => 
                                (incident.IncidentId > 0 && n.IncidentId == incident.IncidentId)
                                || (incident.IncidentId == 0 && n.IncidentTableId == incident.Id)));
                        }
                    });

                tasks.Add(incidentAnswers);

                //When all are finished, we can notify!
                Task.WhenAll(tasks)
                    .ContinueWith(t1 =>
                    {                                                
                        if (IncidentsUpdated != null)
                            IncidentsUpdated(Incidents);
                    });                                
            });
        }

        /// <summary>
        /// Asks the server for an incident's answers. The reply arrives in
        /// DataHandler_OnIncidentExtraDataReceived, which replaces the stored answers.
        /// </summary>
        internal void RefreshIncidentAnswer(int incidentId)
        {
            var comms = ServicesList.Instance["Mcc"] as InterfaceCommsService;
            var dataHandler = comms.DataHandler as LogisticsDataHandler;
            var seg = new IncidentReqExtraDataSegment { IncidentId = incidentId };

            dataHandler.SendIncidentReqExtraData(seg);
        }

        /// <summary>
        /// Deletes the rows of a unit-created incident by primary key: photos, answers, logs and
        /// then the incident itself. Only the children currently held in memory are deleted. The
        /// Incident object stays in the Incidents list, and no event is raised.
        /// </summary>
        internal void CancelIncident(UnitCreatedIncident incident)
        {
            var conn = Database.GetConnection();
            // Matched by the table Id that SendNewIncident placed in UnitCreatedId. When no
            // incident matches, nothing is deleted.
            var cancelledIncident = Incidents.FirstOrDefault(inc => inc.Id == incident.UnitCreatedId);

            if (cancelledIncident != null)
            {
                foreach (var ans in cancelledIncident.Answers)
                {
                    if (ans.Photos != null)
                    {
                        foreach (var photo in ans.Photos)
                        {
                            conn.DeleteAsync(photo);
                        }
                    }

                    conn.DeleteAsync(ans);
                }

                foreach (var log in cancelledIncident.Logs)
                {
                    conn.DeleteAsync(log);
                }

                conn.DeleteAsync(cancelledIncident);
            }
        }       
    }
}
