/*
 * Keeps the current profile's defect reports in an in-memory list (Defects) and in SQLite tables,
 * and reconciles both with defect data pushed through the "Mcc" comms data handler. Run loads the
 * stored defects, attaches handlers to the data handler's events and picks the defect template
 * list. Incoming segments are converted into Defect rows, matched to held ones by DefectId, and
 * written back mostly with async calls that are not awaited, after which DefectsUpdated or
 * DefectUpdated is raised. Defects made on the unit start with DefectId 0 and are linked to their
 * logs, answers and photos by table Id until an acknowledgement stamps the base's DefectId onto
 * all of them. Each handler looks up the current profile id when it runs and scopes its queries by
 * it.
 */
using log4net;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.DefectReport;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using ListId = MelbeMex.Transport.GenericProtocol.Logistics.Lists.ListId;
using QuestionItem = MelbeMex.Transport.GenericProtocol.Logistics.Lists.QuestionItem;
using DefectLog = MelbeMex.Transport.Mobile.Logistics.Data.DefectReport.DefectLog;
using EventRefreshSegment = MelbeMex.Transport.GenericProtocol.Logistics.EventRefreshSegment;
using EventType = MelbeMex.Transport.GenericProtocol.Logistics.EventType;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    /// <summary>
    /// Handlers are attached only in Run, so until Run is called the model neither loads stored
    /// defects nor receives pushed defect data.
    /// </summary>
    public class DefectReportModel:BaseModel, IRunnable
    {
        private static ILog _log = LogManager.GetLogger(typeof(DefectReportModel));
        #region Properties
        /// <summary>
        /// The same list instance is handed to DefectsUpdated subscribers, and it is changed in
        /// place by handlers and task continuations. LoadDefects clears and refills it.
        /// </summary>
        public List<Defect> Defects { get; private set; }

        

        /// <summary>
        /// Set in Run from the stored lists and replaced by OnDefectTemplateListReceived when a
        /// pushed list contains the profile's DefectTemplateUniqueKey. It stays null when no list
        /// matches.
        /// </summary>
        public Transport.GenericProtocol.Logistics.Lists.List DefectTemplateList { get; private set; }

        #endregion

        #region events
        /// <summary>
        /// Raised with the whole Defects list after bulk changes: load, per-asset merge, event
        /// refresh and new defect.
        /// </summary>
        public event Action<List<Defect>> DefectsUpdated;

        /// <summary>
        /// Raised for one defect after its extra answer data is stored or its acknowledgement is
        /// applied.
        /// </summary>
        public event Action<Defect> DefectUpdated;
        #endregion
        /// <summary>
        /// Starts empty, so callers and handlers can use Defects before LoadDefects' async query
        /// has filled it.
        /// </summary>
        public DefectReportModel()
        {
            Defects = new List<Defect>();
        }

        #region Public Methods

        

        public void Run()
        {
            // LoadDefects returns before its query completes, so the subscriptions below can be in
            // place before Defects is filled.
            LoadDefects();

            // The "Mcc" service must be an InterfaceCommsService. Otherwise the as-cast yields
            // null and the DataHandler access throws.
            var dataHandler = ((ServicesList.Instance["Mcc"] as InterfaceCommsService).DataHandler);
            dataHandler.OnDefectsReceived += DataHandler_OnDefectsReceived;
            dataHandler.OnUnitCreatedDefectAck += DataHandler_OnUnitCreatedDefectAck;
            dataHandler.OnDefectExtraDataReceived += DataHandler_OnDefectExtraDataReceived;
            dataHandler.OnEventRefreshReceived += DataHandler_OnEventRefreshReceived;
            dataHandler.OnDefectTemplateListReceived += DataHandler_OnDefectTemplateListReceived;
            dataHandler.OnDefectsForAssetReceived += DataHandler_OnDefectsForAssetReceived;

            var profile = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
            var uniqueKey = profile.DefectTemplateUniqueKey;
            var listModel = GetModel<ListModel>("Lists");
            var allLists = listModel.GetDefectTemplateLists();
            // Among stored template lists that contain the profile's key, the highest Id.Version
            // wins. For example, with versions 3 and 5 both matching, version 5 is taken. The
            // as-cast gives null if the winner is not a List.
            DefectTemplateList = allLists.Where(n => n.ListItems.Any(m => m.UniqueKey == uniqueKey)).OrderByDescending(n => n.Id.Version).FirstOrDefault() as List;

            if (DefectTemplateList != null)
            {
                // Records the chosen list's id and version on the profile so they persist with it.
                profile.DefectTemplateListId = DefectTemplateList.Id.Id;
                profile.DefectTemplateListVersion = DefectTemplateList.Id.Version;
                profile.SaveProfile();
            }
        }

        /// <summary>
        /// Merges the base's defect list for one asset into Defects and the database: it adds new
        /// defects, replaces matched ones and drops held ones the base no longer lists.
        /// </summary>
        private void DataHandler_OnDefectsForAssetReceived(DefectsForAssetSegment data)
        {
            var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var conn = Database.GetConnection(CancellationToken.None);

            var existingDefects = Defects.FindAll(d =>
            {
                // Assets are matched by AssetUniqueKey when the segment has one. Otherwise they
                // are matched by slave fleet and vehicle id. For example, with AssetUniqueKey 0,
                // SlaveFleetId 2 and SlaveVehicleId 7, only held defects with FleetID 2 and
                // VehicleID 7 of this profile are selected.
                if (d.ProfileId == profileID &&
                    ((data.AssetUniqueKey > 0 && d.AssetUniqueKey == data.AssetUniqueKey) ||
                     (data.AssetUniqueKey == 0 && d.FleetID == data.SlaveFleetId && d.VehicleID == data.SlaveVehicleId)))
                {
                    return true;
                }
                
                return false;
            }).ToList();
            var newDefects = data.DefectItems.Select(n => ConvertDefect(n, profileID)).ToList();
            var idComparer = new DefectIDComparer();
            // Incoming defects that the DefectIDComparer treats as equal to a held one are
            // dropped. Except also removes duplicates within the incoming list under the same
            // comparer.
            var newDefectToAdd = newDefects.Except(existingDefects, idComparer).ToList();

            var newDefectLogs = newDefectToAdd.SelectMany(n => n.Logs).ToList();
            this.Defects.AddRange(newDefectToAdd);
            // These inserts are not awaited, and the in-memory list has already been updated
            // before they run.
            conn.InsertAllAsync(newDefectToAdd);
            conn.InsertAllAsync(newDefectLogs);

            // The join on DefectId keeps the local table Id, DefectId, ProfileId and Answers from
            // the held row and takes everything else from the incoming item. Because Id is
            // preserved, UpdateAsync rewrites the existing row.
            foreach (var d in newDefects.Join(existingDefects, n => n.DefectId, e => e.DefectId,
                                            (n, e) => new Defect
                                            {
                                                Id = e.Id,
                                                DefectId = e.DefectId,
                                                ProfileId = e.ProfileId,
                                                AssesmentResult = n.AssesmentResult,
                                                Status = n.Status,
                                                Severity = n.Severity,
                                                Asset = n.Asset,
                                                CreateTime = n.CreateTime,
                                                DefectType = n.DefectType,
                                                Description = n.Description,
                                                Driver = n.Driver,
                                                ExpireTime = n.ExpireTime,
                                                Logs = n.Logs,
                                                DefectTypeUniqueKey = n.DefectTypeUniqueKey,
                                                AssetUniqueKey = n.AssetUniqueKey,
                                                FleetID = n.FleetID,
                                                VehicleID = n.VehicleID,
                                                Answers = e.Answers
                                            }).ToList())
            {
                // The held object is swapped for the merged one rather than changed, so any
                // reference kept elsewhere to the old object no longer tracks Defects.
                Defects.RemoveAll(oldD => oldD.DefectId == d.DefectId);
                Defects.Add(d);

                conn.UpdateAsync(d);
                // Logs are replaced wholesale. The insert runs in the continuation so it happens
                // only after the old rows for this DefectId are deleted.
                conn.ExecuteAsync("DELETE FROM DefectLog WHERE ProfileId = ? AND DefectId = ?", profileID, d.DefectId).ContinueWith(
                    t =>
                    {
                        conn.InsertAllAsync(d.Logs);
                    });
            }

            // A held defect for this asset that is absent from the incoming list is dropped. Its
            // logs, answers and answer photos are deleted along with it, by profile and DefectId,
            // and by its table Id while it still awaits its DefectId.
            foreach (var d in existingDefects.Except(newDefects, idComparer).ToList())
            {
                // For an acknowledged defect, every held entry with that DefectId is removed. For
                // DefectId 0, only the entry with the same table Id is removed. For example, two
                // unacknowledged defects with Id 17 and 18: dropping 17 leaves 18 in the list.
                Defects.RemoveAll(oldD => oldD.DefectId == d.DefectId && (d.DefectId > 0 || oldD.Id == d.Id));

                conn.DeleteAsync(d);
                conn.ExecuteAsync("DELETE FROM DefectLog WHERE ProfileId = ? AND DefectId = ? AND (DefectId > 0 OR DefectTableId = ?)", profileID, d.DefectId, d.Id);
                // Photos are deleted before answers because, for an unacknowledged defect, the
                // subquery finds the photos through answer rows that must still exist.
                conn.ExecuteAsync("DELETE FROM DefectAnswerPhoto WHERE ProfileId = ? AND DefectId = ? AND (DefectId > 0 OR QuestionAnswerId IN (SELECT Id FROM DefectQuestionAnswer WHERE ProfileId = ? AND DefectTableId = ?))", profileID, d.DefectId, profileID, d.Id).ContinueWith(t =>
                    conn.ExecuteAsync("DELETE FROM DefectQuestionAnswer WHERE ProfileId = ? AND DefectId = ? AND (DefectId > 0 OR DefectTableId = ?)", profileID, d.DefectId, d.Id));
            }

            // Raised right away, while the database writes above may still be pending.
            if (DefectsUpdated != null)
                DefectsUpdated(Defects);
        }

        /// <summary>
        /// A pushed list is accepted only if it contains an item with the profile's template key.
        /// No version comparison is made, so any matching list replaces the current one.
        /// </summary>
        void DataHandler_OnDefectTemplateListReceived(Transport.GenericProtocol.Logistics.Lists.IList data)
        {
            var profile = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
            var uniqueKey = profile.DefectTemplateUniqueKey;
            if (data.ListItems.Any(n => n.UniqueKey == uniqueKey))
            {
                // If data is another IList implementation, the as-cast gives null here while the
                // profile still records that list's id and version.
                DefectTemplateList = data as Transport.GenericProtocol.Logistics.Lists.List;

                profile.DefectTemplateListId = data.Id.Id;
                profile.DefectTemplateListVersion = data.Id.Version;
                profile.SaveProfile();
            }
        }

        /// <summary>
        /// Replaces the stored answers and photos of a defect already held for this profile. The
        /// segment is ignored when no such defect is held. Locality is resolved up front for
        /// formatting date answers.
        /// </summary>
        void DataHandler_OnDefectExtraDataReceived(DefectExtraDataSegment data)
        {
            var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var conn = Database.GetConnection(CancellationToken.None);
            var locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

            var defect = Defects.Find(d => d.DefectId == data.DefectId && d.ProfileId == profileID);
            if (defect != null)
            {
                var answers = data.Answers.Select(n => ConvertAnswer(n, profileID, data.DefectId, locality)).ToList();
                // Both deletes must finish before the insert, so old and new rows never coexist.
                Task.WhenAll(new List<Task>
                {
                    conn.ExecuteAsync("DELETE FROM DefectQuestionAnswer WHERE ProfileId = ? AND DefectId = ?", profileID, defect.DefectId),
                    conn.ExecuteAsync("DELETE FROM DefectAnswerPhoto WHERE ProfileId = ? AND DefectId = ?", profileID, defect.DefectId)
                }).ContinueWith(t =>
                {
                    // The photo loop runs after the answers are inserted, so that each answer's
                    // Id, filled by the insert, can be copied into its photos' QuestionAnswerId.
                    conn.InsertAllAsync(answers).ContinueWith(t1 =>
                    {
                        // Answers are swapped onto the held defect only in this continuation, so
                        // the defect shows its old answers until the insert completes.
                        defect.Answers = answers;                        

                        foreach (var a in answers)
                        {
                            foreach (var p in a.Photos)
                            {
                                p.QuestionAnswerId = a.Id;
                                conn.InsertAsync(p);
                            }
                        }

                        // Raised before the photo inserts started above have completed.
                        if (DefectUpdated != null)
                            DefectUpdated(defect);
                    });
                });
            }
        }

        /// <summary>
        /// Upserts each refreshed defect by DefectId for the current profile. Unlike the list
        /// handlers, it never deletes defects that are missing from the segment.
        /// </summary>
        void DataHandler_OnEventRefreshReceived(EventRefreshSegment data)
        {
            var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var conn = Database.GetConnection(CancellationToken.None);
            var tasks = new List<Task<int>>();            
            Task<int> t;
            foreach (var item in data.DefectItems)
            {
                // Converted once and then copied field by field, either into a new Defect or onto
                // the held one.
                var d = ConvertDefect(item, profileID);

                var defect = Defects.Find(n => n.DefectId == item.DefectID && n.ProfileId == profileID);
                if (defect == null)
                {
                    defect = new Defect();
                    defect.DefectId = d.DefectId;
                    defect.ProfileId = d.ProfileId;
                    defect.AssesmentResult = d.AssesmentResult;
                    defect.Status = d.Status;
                    defect.Severity = d.Severity;
                    defect.Asset = d.Asset;
                    defect.CreateTime = d.CreateTime;
                    defect.DefectType = d.DefectType;
                    defect.Description = d.Description;
                    defect.Driver = d.Driver;
                    defect.ExpireTime = d.ExpireTime;
                    defect.Logs = d.Logs;
                    // New defects start with no answers. Their answers arrive separately through
                    // extra data.
                    defect.Answers = new List<DefectQuestionAnswer>();
                    defect.DefectTypeUniqueKey = d.DefectTypeUniqueKey;
                    defect.AssetUniqueKey = d.AssetUniqueKey;
                    defect.FleetID = d.FleetID;
                    defect.VehicleID = d.VehicleID;
                    t = conn.InsertAsync(defect);
                    tasks.Add(t);
                    Defects.Add(defect);
                }
                else
                {
                    // Held defects are changed in place, so references elsewhere keep seeing the
                    // current values. Answers are left untouched.
                    defect.AssesmentResult = d.AssesmentResult;
                    defect.Status = d.Status;
                    defect.Severity = d.Severity;
                    defect.Asset = d.Asset;
                    defect.CreateTime = d.CreateTime;
                    defect.DefectType = d.DefectType;
                    defect.Description = d.Description;
                    defect.Driver = d.Driver;
                    defect.ExpireTime = d.ExpireTime;
                    defect.Logs = d.Logs;
                    defect.DefectTypeUniqueKey = d.DefectTypeUniqueKey;
                    defect.AssetUniqueKey = d.AssetUniqueKey;
                    defect.FleetID = d.FleetID;
                    defect.VehicleID = d.VehicleID;
                    t = conn.UpdateAsync(defect);
                    tasks.Add(t);
                }
                // Old logs are deleted and the new ones inserted only after the delete completes.
                // The defect captured here is the one from this iteration.
                t = conn.ExecuteAsync("DELETE FROM DefectLog WHERE ProfileId = ? AND DefectId = ?", profileID, defect.DefectId);

                tasks.Add(t);

                t.ContinueWith(t1 =>
                {
                    tasks.Add(conn.InsertAllAsync(defect.Logs));
                });
            }

            // Raised once after the loop, before the database work has completed.
            if (DefectsUpdated != null)
                DefectsUpdated.Invoke(Defects);
        }

        /// <summary>
        /// Applies the base's acknowledgement of a defect created on the unit. It finds the defect
        /// by its table Id, which was sent out as UnitCreatedId, and stamps the assigned DefectId
        /// on it and on its logs, answers and photos.
        /// </summary>
        void DataHandler_OnUnitCreatedDefectAck(UnitCreatedDefectAckSegment data)
        {
            var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var conn = Database.GetConnection(CancellationToken.None);
            var tasks = new List<Task>();
            var defect = Defects.Find(n => n.Id == data.UnitCreatedId && n.ProfileId == profileID);
            if (defect != null)
            {
                // After this change, LoadDefects links the defect's logs and answers by DefectId
                // instead of by table Id.
                defect.DefectId = data.DefectId;
                var t = conn.UpdateAsync(defect);
                tasks.Add(t);

                foreach (var l in defect.Logs)
                {
                    l.DefectId = data.DefectId;
                    t = conn.UpdateAsync(l);
                    tasks.Add(t);
                }
                foreach (var a in defect.Answers)
                {
                    a.DefectId = data.DefectId;
                    t = conn.UpdateAsync(a);
                    tasks.Add(t);
                    if (a.Photos != null)
                    {
                        foreach (var p in a.Photos)
                        {
                            p.DefectId = data.DefectId;
                            t = conn.UpdateAsync(p);
                            tasks.Add(t);
                        }
                    }
                }
                
            }
            // When no defect matched, tasks is empty, WhenAll completes at once and subscribers
            // receive null.
            Task.WhenAll(tasks).ContinueWith(t =>
            {
                if (DefectUpdated != null)
                    DefectUpdated(defect);
            });
        }

        /// <summary>
        /// Reconciles the full defect list for the profile against the database rather than against
        /// Defects. It inserts new defects, updates matched ones and deletes absent acknowledged
        /// ones, then rebuilds Defects through LoadDefects.
        /// </summary>
        private void DataHandler_OnDefectsReceived(DefectsSegment data)
        {
            var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var conn = Database.GetConnection(CancellationToken.None);

            conn.Table<Defect>().Where(n => n.ProfileId == profileID).ToListAsync().ContinueWith(existingAllDefectsTask =>
            {
                var tasks = new List<Task>();

                var newDefects = data.DefectItems.Select(n => ConvertDefect(n, profileID)).ToList();
                // The antecedent task has completed, so Result does not block. If the query
                // faulted, Result throws an AggregateException.
                var existingDefects = existingAllDefectsTask.Result;
                var idComparer = new DefectIDComparer();

                // Any defect not yet acknowledged has DefectId 0. The base cannot list it yet, so
                // such defects are kept out of the delete set below.
                var newDefectToAdd = newDefects.Except(existingDefects, idComparer).ToList();

                // Logs of new defects are inserted alongside them. Their DefectId comes from
                // ConvertDefectLog.
                var newDefectLogs = newDefectToAdd.SelectMany(n=>n.Logs).ToList();
                var t = conn.InsertAllAsync(newDefectToAdd);
                tasks.Add(t);
                t = conn.InsertAllAsync(newDefectLogs);
                tasks.Add(t);

                // The same merge as in the per-asset handler. For example, incoming DefectId 4
                // joined with a stored row Id 17, DefectId 4 gives an update of row 17 with the
                // incoming fields and the stored answers.
                foreach (var d in newDefects.Join(existingDefects, n => n.DefectId, e => e.DefectId,
                                                    (n, e) => new Defect
                                                    {
                                                        Id = e.Id,
                                                        DefectId = e.DefectId,
                                                        ProfileId = e.ProfileId,
                                                        AssesmentResult = n.AssesmentResult,
                                                        Status = n.Status,
                                                        Severity = n.Severity,
                                                        Asset = n.Asset,
                                                        CreateTime = n.CreateTime,
                                                        DefectType = n.DefectType,
                                                        Description = n.Description,
                                                        Driver = n.Driver,
                                                        ExpireTime = n.ExpireTime,
                                                        Logs = n.Logs,
                                                        DefectTypeUniqueKey = n.DefectTypeUniqueKey,
                                                        AssetUniqueKey = n.AssetUniqueKey,
                                                        FleetID = n.FleetID,
                                                        VehicleID = n.VehicleID,
                                                        Answers = e.Answers
                                                    }).ToList())
                {
                    t = conn.UpdateAsync(d);
                    tasks.Add(t);
                    // The logs of an updated defect are deleted, then the new ones are inserted
                    // once the delete completes.
                    t = conn.ExecuteAsync("DELETE FROM DefectLog WHERE ProfileId = ? AND DefectId = ?", profileID, d.DefectId);
                    tasks.Add(t);

                    t.ContinueWith(t1 =>
                    {
                        tasks.Add(conn.InsertAllAsync(d.Logs));
                    });
                    tasks.Add(t);
                }

                var newDefectToDelete = existingDefects.Except(newDefects, idComparer).Where(n => n.DefectId != 0).ToList();
                foreach (var d in newDefectToDelete.ToList())
                {
                    t = conn.DeleteAsync(d);
                    tasks.Add(t);
                    // Logs, answers and photos of a deleted defect are removed by DefectId only.
                    // These deletes run independently of each other.
                    t = conn.ExecuteAsync("DELETE FROM DefectLog WHERE ProfileId = ? AND DefectId = ?", profileID, d.DefectId);
                    tasks.Add(t);
                    t = conn.ExecuteAsync("DELETE FROM DefectQuestionAnswer WHERE ProfileId = ? AND DefectId = ?", profileID, d.DefectId);
                    tasks.Add(t);
                    t = conn.ExecuteAsync("DELETE FROM DefectAnswerPhoto WHERE ProfileId = ? AND DefectId = ?", profileID, d.DefectId);
                    tasks.Add(t);
                }

                // The reload waits for the collected tasks, then rebuilds Defects from the
                // database and raises DefectsUpdated.
                Task.WhenAll(tasks).ContinueWith(t1 =>
                    {
                        LoadDefects();
                    }
                );
            });
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Maps a protocol defect item to a Defect row for the profile. Driver and CreateTime come
        /// from the earliest log entry of type Defect_UnitCreatedNewDefect, or are null when there
        /// is none. For example, such entries at 09:50 and 10:05 give the 09:50 entry's user and
        /// time. Errors are logged and rethrown.
        /// </summary>
        private Defect ConvertDefect(DefectItem d, int profileID)
        {
            try
            {
                // The deferred Select is materialized by the List constructor below.
                var newLogs = d.Logs.Select(n => ConvertDefectLog(n, d.DefectID, profileID));
                var createLog = (from t in d.Logs
                                 where t.EventType == EventType.Defect_UnitCreatedNewDefect
                                 orderby t.TimeStamp
                                 select t).FirstOrDefault();
                var defect = new Defect
                {
                    ProfileId = profileID,
                    DefectId = d.DefectID,
                    Status = d.Status,
                    Severity = d.Severity,
                    AssesmentResult = d.AssesmentResult,
                    DefectType = d.DefectTypeName,
                    Driver = createLog == null ? null : createLog.User,
                    Asset = d.Asset,
                    Description = d.Description,
                    CreateTime = createLog == null ? (DateTime?)null : createLog.TimeStamp,
                    ExpireTime = d.ExpireTime,
                    Logs = new List<DefectLog>(newLogs),
                    DefectTypeUniqueKey = d.DefectTypeUniqueKey,
                    AssetUniqueKey = d.AssetUniqueKey,
                    FleetID = d.FleetID,
                    VehicleID = d.VehicleID
                };
                return defect;
            }
            catch (Exception e)
            {
                _log.Error(e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Builds a stored answer row from a protocol answer. A non-blank Date answer takes its
        /// first string, parses it, converts it to local time and formats it for the locality, and
        /// yields an empty string if parsing fails. Every other case joins all strings with
        /// newlines, for example ["a","b"] gives "a\nb". A Date answer with an empty Answer array
        /// throws here, and the error is logged and rethrown.
        /// </summary>
        private DefectQuestionAnswer ConvertAnswer(DisplayAnswer a, int profileID, int defectID, Locality locality)
        {
            try
            {
                var answer = string.Empty;
                if (a.QuestionType == QuestionTypes.Date && !string.IsNullOrWhiteSpace(a.Answer[0]))
                {
                    DateTime dt;
                    if (DateTime.TryParse(a.Answer[0], out dt))
                    {
                        answer = dt.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute);
                    }
                }
                else
                {
                    answer = string.Join("\n", a.Answer);
                }
                return new DefectQuestionAnswer
                {
                    ProfileId = profileID,
                    DefectId = defectID,
                    Answer = answer,
                    Question = a.Question,
                    Photos = a.Photos.Select(n => new DefectAnswerPhoto { ProfileId = profileID, DefectId = defectID, Photo = n }).ToList()
                };
            }
            catch (Exception e)
            {
                _log.Error(e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Copies one protocol log entry and stamps the profile and DefectId on it. DefectTableId
        /// is left at its default.
        /// </summary>
        private DefectLog ConvertDefectLog(Transport.GenericProtocol.Logistics.DefectReport.DefectLog log, int defectID, int profileID)
        {
            return new DefectLog
            {
                ProfileId = profileID,
                DefectId = defectID,
                EventType = log.EventType,
                TimeStamp = log.TimeStamp,
                User = log.User,
                Description = log.Description
            };
        }

        #endregion
        #region Internal Methods

        /// <summary>
        /// Asks the base for a defect's extra answer data. The reply is handled by
        /// DataHandler_OnDefectExtraDataReceived.
        /// </summary>
        internal void RefreshDefectAnswer(int defectId)
        {
            var logistics = (((ServicesList.Instance["Mcc"] as InterfaceCommsService).DataHandler as LogisticsDataHandler));
            var seg = new DefectReqExtraDataSegment
            {
                DefectId = defectId
            };
            logistics.SendDefectReqExtraData(seg);
        }

        /// <summary>
        /// Stores the new defect locally first, raises DefectsUpdated, then sends it on a
        /// background task. The try covers only the synchronous part, so a failure inside the
        /// started task is not caught here, and a failure in SaveDefect is logged and not rethrown.
        /// </summary>
        internal void SendNewDefect(int templateID, int typeID, string typeName, int inspectedAssetId, string assetName, string driverName,
            QuestionList questionList, AnsweredQuestions answers, string comment, int? defaultSeverityListItemId, int inspectedFleetId, int inspectedVehicleId,
            int inspectedAssetUniqueKey, int typeUniqueKey)
        {
            try
            {
                var comms = (ServicesList.Instance["Mcc"] as InterfaceCommsService);
                var logistics = comms.DataHandler as LogisticsDataHandler;
                var defect = SaveDefect(typeUniqueKey, typeName, assetName, driverName, questionList, answers, comment, inspectedFleetId, inspectedVehicleId, inspectedAssetUniqueKey);


                if (DefectsUpdated != null)
                    DefectsUpdated(Defects);

                Task.Factory.StartNew(() =>
                {
                    // Runs after SaveDefect has already read the answers into the stored rows.
                    answers.EncodeSignatures();
                    var seg = new UnitCreatedDefectSegment
                    {
                        Defect = new UnitCreatedDefect
                        {
                            Answers = answers,
                            TemplateListItemId = templateID,
                            TypeListItemId = typeID,
                            UnitCreatedId = defect.Id,
                            Comment = comment,
                            DefaultSeverityListItemId = defaultSeverityListItemId,
                            AssetListItemId = inspectedAssetId,
                            FleetId = inspectedFleetId,
                            VehicleId = inspectedVehicleId
                        }
                    };
                    logistics.SendUnitCreatedDefect(seg);
                });                       
            }
            catch (Exception e)
            {
                _log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Creates an unacknowledged defect (DefectId 0) with its answers, photos and a creation
        /// log, and returns it after adding it to Defects. It blocks on the defect insert so d.Id
        /// is assigned before the answers and log use it as DefectTableId.
        /// </summary>
        private Defect SaveDefect(int typeUniqueKey, string typeName, string assetName, string driverName, QuestionList questionList,
            AnsweredQuestions answers, string comment, int? fleetId, int? vehicleId, int? assetUniqueKey)
        {
            var locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;
            var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var d = new Defect
                          {
                              Asset = assetName,
                              DefectId = 0,
                              DefectType = typeName,
                              Description = comment,
                              AssesmentResult = AssessmentResult.Undecided,
                              Severity = string.Empty,
                              Status = DefectStatus.Open,
                              ProfileId = profileID,
                              Driver = driverName,
                              CreateTime = DateTime.UtcNow,
                              ExpireTime = null,
                              Logs = new List<DefectLog>(),
                              Answers = new List<DefectQuestionAnswer>(),
                              DefectTypeUniqueKey = typeUniqueKey,
                              FleetID = fleetId,
                              VehicleID=vehicleId,
                              AssetUniqueKey=assetUniqueKey
                          };

            var conn = Database.GetConnection(CancellationToken.None);
            conn.InsertAsync(d).Wait();

            if (questionList != null)
            {
                var listModel = GetModel<ListModel>("Lists");
                // Collects the distinct list ids used by Custom questions so that each list is
                // fetched only once.
                var listIDs = (from a in questionList.OfType<QuestionItem>()
                              where a.QuestionType == QuestionTypes.Custom
                              select a).ToList().Select(n => n.ListId).Distinct().ToList();
                var lists = new Dictionary<ListId, Transport.GenericProtocol.Logistics.Lists.IList>();
                foreach (var id in listIDs)
                {
                    lists[id] = listModel.GetListNoDownload(id);
                }
                // Answers are grouped by question, so a multi-valued answer becomes one row with
                // its values joined by newlines.
                var grouppedAnswer = from a in answers.Answers
                                     group a by a.QuestionId;
                foreach (var answer in grouppedAnswer)
                {
                    var questionID = answer.Key;
                    // q is null when the question is not in the list or is not a QuestionItem. The
                    // row then keeps a null Question and the raw joined answer.
                    var q = questionList.ListItems.Find(n => n.ItemId == questionID) as QuestionItem;

                    var defectAnswer = new DefectQuestionAnswer
                    {
                        DefectTableId = d.Id,
                        ProfileId = profileID,
                        Question = q?.Name,
                        Answer = string.Join("\n", answer.Select(n=>n.QuestionAnswer))
                    };
                    if (q != null)
                    {
                        switch (q.QuestionType)
                        {
                            case QuestionTypes.Custom:
                                var list = lists[q.ListId];
                            
                                var answerID = 0;
                                var answerNames = new List<string>();
                                foreach (var ans in answer)
                                {
                                    // Numeric answers are item ids in the question's list and are
                                    // replaced by item names. For example, "12" with item 12 named
                                    // "Cracked" gives "Cracked", while "13" with no item 13, or
                                    // "n/a", stays as written.
                                    if (int.TryParse(ans.QuestionAnswer, out answerID))
                                    {
                                        var ansItem = list.ListItems.Find(n => n.ItemId == answerID);
                                        if (ansItem != null)
                                        {
                                            answerNames.Add(ansItem.Name);
                                        }
                                        else
                                        {
                                            answerNames.Add(ans.QuestionAnswer);
                                        }
                                    }
                                    else
                                    {
                                        answerNames.Add(ans.QuestionAnswer);
                                    }
                                }
                                defectAnswer.Answer = string.Join("\n", answerNames);

                                break;
                            case QuestionTypes.Photo:
                                // Each non-null entry becomes a photo row without DefectId. The
                                // acknowledgement stamps DefectId on it later.
                                foreach (var a in answer)
                                {
                                    if (a != null)
                                    {
                                        if (defectAnswer.Photos == null)
                                            defectAnswer.Photos = new List<DefectAnswerPhoto>();

                                        defectAnswer.Photos.Add(new DefectAnswerPhoto{ ProfileId = profileID, Photo = a.Photo });
                                    }
                                }
                                break;
                            case QuestionTypes.Date:
                                DateTime dateAnswer;
                                // Only the first answer is parsed. If it fails to parse, the raw
                                // joined text set above is kept.
                                if (DateTime.TryParse(answer.First().QuestionAnswer, out dateAnswer))
                                    defectAnswer.Answer = dateAnswer.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute);
                                break;
                            default:
                                break;
                        }
                    }
                    d.Answers.Add(defectAnswer);
                    // The answer insert is not awaited. Photos are inserted in its continuation,
                    // once the answer's Id is known.
                    var t = conn.InsertAsync(defectAnswer);
                    if (defectAnswer.Photos != null && defectAnswer.Photos.Count > 0)
                    {
                        t.ContinueWith(t1 =>
                        {
                            defectAnswer.Photos.ForEach(a => a.QuestionAnswerId = defectAnswer.Id);
                            conn.InsertAllAsync(defectAnswer.Photos);
                        });
                    }
                }
            }
        

            // Until the acknowledgement arrives, DefectTableId is what ties this log to the
            // defect.
            var log = new DefectLog
            {
                DefectTableId = d.Id,
                EventType = EventType.Defect_UnitCreatedNewDefect,
                TimeStamp = DateTime.UtcNow,
                User = driverName,
                ProfileId = profileID
            };
            d.Logs.Add(log);
            conn.InsertAsync(log).Wait();
            // The defect is added only after its row and log are stored. Callers raise
            // DefectsUpdated themselves.
            Defects.Add(d);
            return d;
        }



        /// <summary>
        /// Unless the asset was removed, this stores new defects and notes from the inspection,
        /// passing false so no separate note segments are sent. It then optionally sends the whole
        /// inspection in one packet. When assetRemoved is true, nothing is stored and this call
        /// does not assign UnitCreatedId.
        /// </summary>
        internal void SendInspection(InspectionDisplay inspection, bool sendToBase, bool assetRemoved = false)
        {
            if (!assetRemoved)
            {
                // Runs before the send, so each new defect in the packet carries its local
                // UnitCreatedId.
                SaveDefectsFromInspection(inspection, false);
            }

            if (sendToBase)
            {
                var comms = (ServicesList.Instance["Mcc"] as InterfaceCommsService);
                var dataHandler = (comms.DataHandler as LogisticsDataHandler);
                // The items are selected before the task starts. The task then encodes signatures
                // on the same answer objects.
                var defects = inspection.InspectedItems.FindAll(d => d.NewDefect != null);
                Task.Factory.StartNew(() =>
                    {
                        foreach (var d in defects)
                        {
                            d.NewDefect.Answers.EncodeSignatures();
                        }

                        var seg = new SendInspectionSegment { Inspection = inspection };

                        dataHandler.SendLogisticsPacket(seg, MCCPacketType.Inspection);
                    }
                );
            }
        }

        /// <summary>
        /// Stores a note log linked by both DefectId and table Id, adds it to the defect, and can
        /// send it to the base.
        /// </summary>
        internal void AddDefectNote(Defect selectedDefect, string driverName, string note, bool sendToBase)
        {
            var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var log = new DefectLog { EventType = EventType.Defect_AddNote, Description = note, User = driverName, TimeStamp = DateTime.UtcNow, ProfileId = profileID, DefectId = selectedDefect.DefectId, DefectTableId = selectedDefect.Id };
            var conn = Database.GetConnection(CancellationToken.None);

            // The log insert is not awaited. The in-memory defect gets the log immediately.
            conn.InsertAsync(log);

            selectedDefect.Logs.Add(log);


            if (sendToBase)
            {
                var comms = (ServicesList.Instance["Mcc"] as InterfaceCommsService);
                var dataHandler = (comms.DataHandler as LogisticsDataHandler);
                var seg = new DefectNoteSegment
                {
                    DefectId = selectedDefect.DefectId > 0 ? selectedDefect.DefectId : -1 * selectedDefect.Id,
                    Note = note
                };

                dataHandler.SendDefectNote(seg);
            }
        }
        #endregion
        #region private methods
        /// <summary>
        /// Reloads the profile's defects from the database. Rows with the same DefectId are
        /// collapsed to the first one, but every unacknowledged defect with DefectId 0 is kept.
        /// </summary>
        private void LoadDefects()
        {
            var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var conn = Database.GetConnection(CancellationToken.None);
            conn.Table<Defect>().Where(n => n.ProfileId == profileID).ToListAsync().ContinueWith(t =>
            {
                Defects.Clear();
                foreach (var defect in t.Result)
                {
                    // For example, rows with DefectId 5, 5, 0, 0 keep the first 5 and both 0 rows.
                    if (defect.DefectId == 0 || Defects.FirstOrDefault(d => d.DefectId == defect.DefectId) == null)
                    {
                        Defects.Add(defect);
                    }
                }

                var tasks = new List<Task>();
                var logsTask = conn.Table<DefectLog>().Where(n => n.ProfileId == profileID).ToListAsync().ContinueWith(t2 =>
                {
                    var logs = t2.Result.ToList();
                    foreach (var defect in Defects)
                    {
                        // Acknowledged defects take logs by DefectId. Unacknowledged ones take
                        // them by DefectTableId.
                        defect.Logs = new List<DefectLog>(from n in logs where (defect.DefectId > 0 && n.DefectId == defect.DefectId) || (defect.DefectId == 0 && n.DefectTableId == defect.Id) select n);
                    }

                });
                tasks.Add(logsTask);

                var answersTask = conn.Table<DefectQuestionAnswer>().Where(n => n.ProfileId == profileID).ToListAsync().ContinueWith(t2 =>
                {
                    var answers = t2.Result.ToList();

                    // This nested photo query is not part of tasks, so photos can be attached
                    // after DefectsUpdated has been raised.
                    conn.Table<DefectAnswerPhoto>().Where(n => n.ProfileId == profileID).ToListAsync().ContinueWith(tp =>
                    {
                        // Photos are grouped by answer row Id. Groups whose answer is not found
                        // are skipped.
                        foreach (var photo in tp.Result.GroupBy(p => p.QuestionAnswerId).ToList())
                        {
                            var ans = answers.FirstOrDefault(a => a.Id == photo.Key);
                            if (ans != null)
                            {
                                if (ans.Photos == null)
                                    ans.Photos = new List<DefectAnswerPhoto>();

                                ans.Photos.AddRange(photo);
                            }
                        }
                    });

                    foreach (var defect in Defects)
                    {
                        // Answers are matched with the same DefectId or DefectTableId rule as the
                        // logs.
                        defect.Answers = new List<DefectQuestionAnswer>(from n in answers where (defect.DefectId > 0 && n.DefectId == defect.DefectId) || (defect.DefectId == 0 && n.DefectTableId == defect.Id) select n);
                    }
                });

                tasks.Add(answersTask);

                // Raised once both the logs and the answers have been attached.
                Task.WhenAll(tasks).ContinueWith(t3 =>
                    {
                        if (DefectsUpdated != null)
                            DefectsUpdated(Defects);
                    }
                );
            });
        }

        #endregion
        #region inspections
        /// <summary>
        /// Saves each inspected item that has a NewDefect as a local defect and writes its table Id
        /// back as UnitCreatedId. Then it adds notes to existing defects. The driver name comes
        /// from the login data, or is "Unknown" without it.
        /// </summary>
        public void SaveDefectsFromInspection(InspectionDisplay inspection, bool sendToBase)
        {
            var defects = (from i in inspection.InspectedItems.OfType<InspectionDisplayItem>() where i.NewDefect != null select i);
            var driverName = "Unknown";
            var loginResponse = (ServicesList.Instance["Mcc"] as InterfaceCommsService).DataHandler.LoginData;
            if (loginResponse != null)
            {
                driverName = loginResponse.DriverName;
            }

            foreach (var d in defects)
            {
                // With no selected asset, the asset name and unique key are stored as null.
                var defect = SaveDefect(d.DefectTypeUniqueKey, d.DefectTypeItem?.Name ?? string.Empty, inspection.SelectedAsset?.Name, driverName, inspection.DefectQuestionList, d.NewDefect.Answers, d.NewDefect.Comment, d.NewDefect.FleetId,
                    d.NewDefect.VehicleId, inspection.SelectedAsset?.AssetUniqueId);
                d.NewDefect.UnitCreatedId = defect.Id;
            }

            // Only items that refer to an existing defect (ExistingDefectId > 0) get a note.
            foreach (var d in from i in inspection.InspectedItems.OfType<InspectionDisplayItem>() where i.ExistingDefectId > 0 select i)
            {
                AddDefectNote(d.ExistingDefect, driverName, d.ExistingDefectNote, sendToBase);
            }
        }

        /// <summary>
        /// Removes held defects for an asset, matched by AssetUniqueKey when it is positive and
        /// otherwise by VehicleID alone. Only the defect rows and their logs are deleted here.
        /// </summary>
        public void RemoveDefectsForAsset(int assetUniqueId, int slaveVehicleId)
        {
            List<Defect> matchedDefects = null;

            if (assetUniqueId > 0)
            {
                matchedDefects = Defects.FindAll(d => d.AssetUniqueKey == assetUniqueId);
            }
            else
            {
                matchedDefects = Defects.FindAll(d => d.VehicleID == slaveVehicleId);
            }

            var profileID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var conn = Database.GetConnection(CancellationToken.None);

            foreach (var d in matchedDefects)
            {
                Defects.Remove(d);
                conn.DeleteAsync(d);
                // For an acknowledged defect, every log with its DefectId is deleted. For DefectId
                // 0, only logs whose DefectTableId equals its Id are deleted, for example Id 18
                // removes only the logs linked to row 18.
                conn.ExecuteAsync("DELETE FROM DefectLog WHERE ProfileId = ? AND DefectId = ? AND (DefectId > 0 OR DefectTableId = ?)", profileID, d.DefectId, d.Id);
            }
        }
        #endregion
    }
}
