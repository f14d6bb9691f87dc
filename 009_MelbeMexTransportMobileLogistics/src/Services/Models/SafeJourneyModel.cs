/*
 * Keeps the device's Safe Journey Plans, their messages and the fleet's trailer lists in step
 * between a local SQLite store and the comms data handler. Run loads plans, messages and trailers
 * for the current profile into the public lists and then subscribes to the handler's events.
 * Incoming plans, status changes, messages and trailer lists are acknowledged where the protocol
 * asks for it, written to the store, mirrored in the lists and raised as events or alerts. Driver
 * actions such as declare, reject, complete and send message go out through LogisticsDataHandler
 * and then update or delete the cached rows. Every query is scoped by the profile id read from the
 * CurrentProfile service at the time of the call.
 */
using log4net;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.Message;
using MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using SQLite;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public class SafeJourneyModel : BaseModel, IRunnable
    {
        /// <summary>
        /// Plan and message lists are replaced by new instances when loaded, while Trailers and
        /// AssetTrailers are cleared and refilled in place, so a held reference to Trailers sees
        /// later loads.
        /// </summary>
        public List<SafeJourneyPlan> SafeJourneyPlans { get; private set; }
        public List<SafeJourneyMessage> SafeJourneyMessages { get; private set; }
        public List<FleetTrailer> Trailers { get; private set; }
        public List<AssetTrailerList> AssetTrailers { get; private set; }
        public List<ListItem> AssetTrailerItems { get; private set; }

        /// <summary>
        /// Raised by SaveSJP and, for a newly received plan, only when the logged-in driver matches
        /// the plan's driver.
        /// </summary>
        public event Action<SafeJourneyPlan> OnSafeJourneyPlanUpdated;
        public event Action<SafeJourneyMessage> OnSafeJourneyMessageReceived;
        /// <summary>
        /// Receives the Trailers list itself, after it has been reloaded from the store.
        /// </summary>
        public event Action<List<FleetTrailer>> OnTrailerUpdated;
        /// <summary>
        /// Taken only by LoadTrailers, so two trailer reloads cannot interleave their clear and
        /// refill of the shared lists.
        /// </summary>
        private readonly object _loadTrailerLock = new object();

        #region Logs
        private static ILog _log = LogManager.GetLogger(typeof(SafeJourneyModel));
        #endregion       



        /// <summary>
        /// Lists start empty, so readers before Run see no plans, messages or trailers rather than
        /// null.
        /// </summary>
        public SafeJourneyModel()
        {
            SafeJourneyPlans = new List<SafeJourneyPlan>();
            SafeJourneyMessages = new List<SafeJourneyMessage>();
            Trailers = new List<FleetTrailer>();
            AssetTrailers = new List<AssetTrailerList>();
            AssetTrailerItems = new List<ListItem>();
        }

        /// <summary>
        /// Sends the text first and only then records a local copy marked Sent with a UTC
        /// timestamp; if any step throws, the error is logged and swallowed, so a failed send
        /// leaves no local record and the caller gets no exception.
        /// </summary>
        public void SendSJPMessage(int sjpId, string message)
        {
            try
            {
                var dataHandler = (ServicesList.Instance["Mcc"] as InterfaceCommsService).DataHandler as LogisticsDataHandler;
                dataHandler.SendSJPMessage(sjpId, message);

                var newMessage = new SafeJourneyMessage
                {
                    SjpId = sjpId,
                    Message = message,
                    Sent = true,
                    TimeStamp = DateTime.UtcNow,
                    ProfileId = ProfileId
                };

                var conn = Data.Database.GetConnection(CancellationToken.None);
                conn.InsertAsync(newMessage);
                // Keeps the in-memory list in step with the row just queued for insert, so views
                // reading SafeJourneyMessages show the outgoing message at once.
                SafeJourneyMessages.Add(newMessage);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Read from the CurrentProfile service on every access, so each query uses whichever
        /// profile is current at that moment; methods copy it to a local when they use it several
        /// times.
        /// </summary>
        internal int ProfileId
        {
            get { return ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId; }
        }

        #region Run

        /// <summary>
        /// Loads from the store come before the event subscriptions, so a handler that looks up
        /// SafeJourneyPlans by SjpId finds plans saved in earlier sessions.
        /// </summary>
        public void Run()
        {
            LoadSafeJourneyPlans();
            LoadMessages();
            LoadTrailers();

            var mcc = (ServicesList.Instance["Mcc"] as InterfaceCommsService).DataHandler;

            mcc.OnSafeJourneyPlanReceived += DataHandler_OnSafeJourneyPlanReceived;
            mcc.OnSafeJourneyPlanStatusChangeReceived += DataHandler_OnSafeJourneyPlanStatusChangeReceived;
            mcc.OnSafeJourneyMessageReceived += DataHandler_OnSafeJourneyMessageReceived;
            mcc.OnFleetTrailersReceived += DataHandler_OnFleetTrailersReceived;
        }
        #endregion
        #region DeclareSJP

        /// <summary>
        /// Builds the declaration from the plan's estimates and addresses, with the driver's
        /// answers after their signatures are encoded, sends it, then marks the plan Declared and
        /// saves it without rewriting its trailer or task rows.
        /// </summary>
        public void DeclareSJP(SafeJourneyPlan sjp, AnsweredQuestions answers)
        {
            var dataHandler = (ServicesList.Instance["Mcc"] as InterfaceCommsService).DataHandler as LogisticsDataHandler;
            answers.EncodeSignatures();
            var declare = new SafeJourneyDeclarationSegment
            {
                SjpId = sjp.SjpId,
                AmendFlag = sjp.ActualAmendFlag,
                DistanceMetres = sjp.DistanceMetresEstimate,
                DrivingMins = sjp.DrivingMinsEstimate,
                NonDrivingWorkMins = sjp.NonDrivingWorkMinsEstimat,
                LongRestMins = sjp.LongRestMinEstimate,
                ShortRestMins = sjp.ShortRestMinEstimate,
                Start = sjp.StartEstimate,
                Consignee = ConvertAddress(sjp.Consignee),
                Consignor = ConvertAddress(sjp.Consignor),
                Contractor = ConvertAddress(sjp.Contractor),
                DeliveryAddress = ConvertAddress(sjp.DeliveryAddress),
                PickupAddress = ConvertAddress(sjp.PickupAddress),
                TrailerAssets = new List<SafeJourneyTrailerAssets>(),
                Tasks = new List<MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney.SafeJourneyTask>(),
                Answers = answers
            };

            // Tasks and trailers are sent only when the plan's actual amend flag says they were
            // changed; otherwise the segment carries empty lists. For example, a flag holding only
            // Task sends the tasks and an empty trailer list.
            if (sjp.ActualAmendFlag.HasFlag(SafeJourneyAmendFlag.Task))
                declare.Tasks.AddRange(sjp.Tasks.Select(n => ConvertTask(n)));

            if (sjp.ActualAmendFlag.HasFlag(SafeJourneyAmendFlag.TrailerAssets))
                declare.TrailerAssets.AddRange(sjp.Trailers.Select(n => ConvertTrailer(n)));

            dataHandler.DeclareSJP(declare);
            sjp.Status = SafeJourneyStatus.Declared;
            SaveSJP(sjp);
        }
        #endregion
        #region RejectSJP

        /// <summary>
        /// The status is set on the passed object only; the plan's stored rows are then deleted,
        /// not updated, once the Rejected event has been sent with no answers.
        /// </summary>
        public void RejectSJP(SafeJourneyPlan sjp)
        {
            sjp.Status = SafeJourneyStatus.Rejected;
            var dataHandler = (ServicesList.Instance["Mcc"] as InterfaceCommsService).DataHandler as LogisticsDataHandler;
            dataHandler.SendSJPEvent(sjp.SjpId, SafeJourneyEventType.Rejected, null);
            DeleteSJPCache(sjp.SjpId);
        }
        #endregion

        /// <summary>
        /// Removes every cached row tied to the plan in the five plan tables, scoped to the current
        /// profile so another profile's copy of the same SjpId is kept, then drops the plan and its
        /// messages from the in-memory lists.
        /// </summary>
        private void DeleteSJPCache(int SjpId)
        {
            var profileid = ProfileId;
            var conn = Data.Database.GetConnection(CancellationToken.None);
            conn.ExecuteAsync("DELETE FROM SafeJourneyPlanAddress WHERE ProfileId = ? AND SjpId = ?",
                profileid, SjpId);
            conn.ExecuteAsync("DELETE FROM SafeJourneyTrailer WHERE ProfileId = ? AND SjpId = ?",
                profileid, SjpId);
            conn.ExecuteAsync("DELETE FROM SafeJourneyTask WHERE ProfileId = ? AND SjpId = ?",
                profileid, SjpId);
            conn.ExecuteAsync("DELETE FROM SafeJourneyMessage WHERE ProfileId = ? AND SjpId = ?",
                profileid, SjpId);
            conn.ExecuteAsync("DELETE FROM SafeJourneyPlan WHERE ProfileId = ? AND SjpId = ?",
                profileid, SjpId);
            SafeJourneyPlans.RemoveAll(n => n.SjpId == SjpId);
            SafeJourneyMessages.RemoveAll(n => n.SjpId == SjpId);
        }

        /// <summary>
        /// Updates the plan row and, when asked, replaces its trailer and task rows with the ones
        /// on the object; a failed plan update is logged and the amend steps still run, and
        /// OnSafeJourneyPlanUpdated is raised at the end in every case.
        /// </summary>
        internal void SaveSJP(SafeJourneyPlan sjp, bool amendTrailers = false, bool amendTasks = false)
        {
            var conn = Data.Database.GetConnection(CancellationToken.None);

            try
            {
                conn.UpdateAsync(sjp).Wait();
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message, ex);
            }

            var profileid = ProfileId;
            if (amendTrailers)
            {
                // The delete is started before the loop and waited on after it, so stamping SjpId
                // and ProfileId on the trailers overlaps the delete, but the new rows are inserted
                // only after the old ones are gone.
                var deleteSjp = conn.ExecuteAsync(
                    "DELETE FROM SafeJourneyTrailer WHERE ProfileId = ? AND SjpID = ?", profileid,
                        sjp.SjpId);
                foreach (var trailer in sjp.Trailers)
                {
                    trailer.SjpId = sjp.SjpId;
                    trailer.ProfileId = profileid;
                }
                deleteSjp.Wait();
                var newTrailers = sjp.Trailers;
                conn.InsertAllAsync(newTrailers);
            }

            if (amendTasks)
            {
                try
                {
                    // Old task rows for this plan and profile are cleared before reinsertion; a
                    // failure here is logged and the loop below still runs.
                    conn.ExecuteAsync(
                        "DELETE FROM SafeJourneyTask WHERE ProfileId = ? AND SjpID = ?", profileid,
                            sjp.SjpId)
                        .Wait();

                }
                catch (Exception ex)
                {
                    _log.Error(ex.Message, ex);
                }

                foreach (var task in sjp.Tasks)
                {
                    task.SjpId = sjp.SjpId;
                    task.ProfileId = profileid;
                    // A task carrying an address object without an AddressID gets its address
                    // inserted first, and the id read back after the insert completes links the
                    // task to it; tasks that already have an AddressID keep it.
                    if (!task.AddressID.HasValue && task.Address != null)
                    {
                        conn.InsertAsync(task.Address).Wait();
                        task.AddressID = task.Address.Id;
                    }
                }
                conn.InsertAllAsync(sjp.Tasks);
            }

            if (OnSafeJourneyPlanUpdated != null)
                OnSafeJourneyPlanUpdated(sjp);
        }

        #region Convert Address
        /// <summary>
        /// Maps a stored address to its protocol form field by field; a null input yields null, so
        /// absent addresses stay absent in the outgoing segment.
        /// </summary>
        public MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney.SafeJourneyPlanAddress ConvertAddress(Data.SafeJourney.SafeJourneyPlanAddress original)
        {
            if (original == null)
                return null;

            return new MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney.SafeJourneyPlanAddress
            {
                Name = original.Name,
                Street = original.Street,
                Suburb = original.Suburb,
                State = original.State,
                Postcode = original.Postcode,
                Latitude = original.Latitude,
                Longitude = original.Longitude
            };
        }
        #endregion

        #region Convert Trailer
        /// <summary>
        /// Rebuilds the protocol ListId from the stored list id and version pair and maps
        /// ListItemID to TrackableAssetListItemID; a null input yields null.
        /// </summary>
        public SafeJourneyTrailerAssets ConvertTrailer(SafeJourneyTrailer original)
        {
            if (original == null)
                return null;

            return new SafeJourneyTrailerAssets
            {
                FleetID = original.FleetID,
                VehicleID = original.VehicleID,
                ListId = new ListId(original.ListId, original.ListVersion),
                Name = original.Name,
                TrackableAssetListItemID = original.ListItemID,
                Type = original.TrailerType
            };
        }
        #endregion

        #region Convert Task
        /// <summary>
        /// Nested addresses go through ConvertAddress, so a task without an address is sent with a
        /// null Address.
        /// </summary>
        private MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney.SafeJourneyTask ConvertTask(Data.SafeJourney.SafeJourneyTask original)
        {
            if (original == null)
                return null;

            return new MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney.SafeJourneyTask
            {
                Description = original.Description,
                AddressListItemId = original.AddressListItemId,
                AdditionalAddressId = original.AdditionalAddressId,
                AddressAdHocId = original.AddressAdHocId,
                Address = ConvertAddress(original.Address)
            };
        }
        #endregion

        /// <summary>
        /// Marks the plan Completed in memory, sends a Completed event with the encoded answers,
        /// and then deletes the plan's cached rows, so a completed plan does not reappear on the
        /// next load.
        /// </summary>
        public void CompleteSJP(SafeJourneyPlan selectedSJP, AnsweredQuestions answers)
        {
            selectedSJP.Status = SafeJourneyStatus.Completed;
            var dataHandler = (ServicesList.Instance["Mcc"] as InterfaceCommsService).DataHandler as LogisticsDataHandler;
            answers.EncodeSignatures();
            var segment = new SafeJourneySimpleEventSegment
            {
                SjpId = selectedSJP.SjpId,
                Answers = answers,
                EventType = SafeJourneyEventType.Completed
            };
            dataHandler.CompleteSJP(segment);
            DeleteSJPCache(selectedSJP.SjpId);
        }

        #region Loads
        /// <summary>
        /// Rebuilds every stored plan for the current profile with its addresses, trailers and
        /// tasks, each read by a separate blocking query, and swaps the result in as
        /// SafeJourneyPlans only after all of them are filled.
        /// </summary>
        private void LoadSafeJourneyPlans()
        {
            var conn = Data.Database.GetConnection(CancellationToken.None);
            var profileID = ProfileId;
            var slist = conn.Table<SafeJourneyPlan>().Where(n => n.ProfileId == profileID).ToListAsync();
            slist.Wait();
            var sjps = new List<SafeJourneyPlan>(slist.Result);

            foreach (var sjp in sjps)
            {

                // An address id of zero or below means the plan has no such address, and the
                // property stays unset; an id with no matching row leaves the property null.
                if (sjp.ConsigneeID > 0)
                {
                    var data = conn.Table<Data.SafeJourney.SafeJourneyPlanAddress>().Where(n => n.Id == sjp.ConsigneeID).FirstOrDefaultAsync();
                    data.Wait();
                    sjp.Consignee = data.Result;
                }

                if (sjp.ConsignorID > 0)
                {
                    var data = conn.Table<Data.SafeJourney.SafeJourneyPlanAddress>().Where(n => n.Id == sjp.ConsignorID).FirstOrDefaultAsync();
                    data.Wait();
                    sjp.Consignor = data.Result;
                }

                if (sjp.ContractorID > 0)
                {
                    var data = conn.Table<Data.SafeJourney.SafeJourneyPlanAddress>().Where(n => n.Id == sjp.ContractorID).FirstOrDefaultAsync();
                    data.Wait();
                    sjp.Contractor = data.Result;
                }

                if (sjp.PickupAddressID > 0)
                {
                    var data = conn.Table<Data.SafeJourney.SafeJourneyPlanAddress>().Where(n => n.Id == sjp.PickupAddressID).FirstOrDefaultAsync();
                    data.Wait();
                    sjp.PickupAddress = data.Result;
                }

                if (sjp.DeliveryAddressID > 0)
                {
                    var data = conn.Table<Data.SafeJourney.SafeJourneyPlanAddress>().Where(n => n.Id == sjp.DeliveryAddressID).FirstOrDefaultAsync();
                    data.Wait();
                    sjp.DeliveryAddress = data.Result;
                }

                // Trailers and tasks are matched by the plan's own SjpId and ProfileId, the pair
                // under which DataHandler_OnSafeJourneyPlanReceived and SaveSJP store them.
                var trailers = conn.Table<SafeJourneyTrailer>().Where(n => n.SjpId == sjp.SjpId && n.ProfileId == sjp.ProfileId).ToListAsync();
                trailers.Wait();
                sjp.Trailers = new List<SafeJourneyTrailer>(trailers.Result);

                var tasks = conn.Table<Data.SafeJourney.SafeJourneyTask>().Where(n => n.SjpId == sjp.SjpId && n.ProfileId == sjp.ProfileId).ToListAsync();
                tasks.Wait();
                var tasksStore = new List<Data.SafeJourney.SafeJourneyTask>(tasks.Result);

                foreach (var task in tasksStore)
                {
                    // Only a positive AddressID is looked up, the id that SaveSJP or the receive
                    // handler set after inserting the task's address.
                    if (task.AddressID.HasValue && task.AddressID > 0)
                    {
                        var data = conn.Table<Data.SafeJourney.SafeJourneyPlanAddress>().Where(n => n.Id == task.AddressID).FirstOrDefaultAsync();
                        data.Wait();
                        task.Address = data.Result;
                    }
                }

                sjp.Tasks = tasksStore;

            }
            SafeJourneyPlans = sjps;
        }

        /// <summary>
        /// Replaces the message list with every stored message of the current profile, across all
        /// plans.
        /// </summary>
        private void LoadMessages()
        {
            var conn = Data.Database.GetConnection(CancellationToken.None);
            var profileID = ProfileId;
            var m = conn.Table<SafeJourneyMessage>().Where(n => n.ProfileId == profileID).ToListAsync();
            m.Wait();
            SafeJourneyMessages = new List<SafeJourneyMessage>(m.Result);
        }

        #endregion

        /// <summary>
        /// Merges the incoming vehicle trailers, then the asset trailer lists, then rereads both
        /// from the store so the lists reflect the deletions and dedupes done by LoadTrailers
        /// before subscribers are told.
        /// </summary>
        private void DataHandler_OnFleetTrailersReceived(SendFleetTrailersSegment data)
        {
            MergeFleetTrailer(data).Wait();
            MergeAssetTrailerList(data);
            LoadTrailers();

            if (OnTrailerUpdated != null)
                OnTrailerUpdated(Trailers);

        }
        /// <summary>
        /// Diffs the fleet's asset trailer lists against the cached AssetTrailers by list id and
        /// version and inserts or deletes rows to match; a segment for a fleet other than the
        /// current one is logged and ignored. Only the store changes here; the list is refreshed by
        /// LoadTrailers afterwards.
        /// </summary>
        private void MergeAssetTrailerList(SendFleetTrailersSegment data)
        {
            var conn = Data.Database.GetConnection(CancellationToken.None);

            var currentFleetID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentFleetId;
            int fleetID = data.FleetID;
            if (currentFleetID != fleetID)
            {
                _log.ErrorFormat("Received FleetTrailers for fleet {0}, but current fleet is {1}", fleetID, currentFleetID);
                return;
            }

            int profileID = ProfileId;

            // find FleetTrailer for fleet from AssetTrailers
            var aat = AssetTrailers
                .Where(n => n.FleetID == data.FleetID && n.ProfileId == profileID);

            // Find new trailers (IDs not in aat)
            var newTrailerIDs = data.TrackableAssetTrailerLists
                .Except(aat.Select(n => new ListId(n.ListID, n.ListVersion)));

            // and create records for the list IDs in data
            var newTrailersLists = newTrailerIDs.Select(n => new AssetTrailerList { FleetID = fleetID, ProfileId = profileID, ListID = n.Id, ListVersion = n.Version });

            // Find deleted trailers (IDs not in data)
            var skpTrailerListIds = aat.Select(n => new ListId(n.ListID, n.ListVersion));
            // Except and Contains compare ListId values by ListId's own equality. For example,
            // cached lists (5,1) and (6,2) against incoming (6,2) and (7,1) insert (7,1) and
            // delete (5,1); a version change from (6,2) to (6,3) counts as one insert plus one
            // delete.
            var deletedTrailerIDs = skpTrailerListIds.Except(data.TrackableAssetTrailerLists);

            // Inserts are awaited before the delete pass so both finish before the caller goes on
            // to LoadTrailers.
            conn.InsertAllAsync(newTrailersLists.ToList()).Wait();

            // and remove from the database
            AssetTrailers
                .Where(n => n.FleetID == fleetID && n.ProfileId == profileID && deletedTrailerIDs.Contains(new ListId(n.ListID, n.ListVersion)))
                .ToList().ForEach(t => conn.DeleteAsync(t).Wait());
        }

        /// <summary>
        /// Diffs incoming trailers against cached Trailers by VehicleID: unknown vehicles are
        /// inserted, vanished ones deleted, and matching ones updated where name, type or defect
        /// template changed. A segment for a fleet other than the current one is logged and
        /// ignored.
        /// </summary>
        private async System.Threading.Tasks.Task MergeFleetTrailer(SendFleetTrailersSegment data)
        {
            var conn = Data.Database.GetConnection(CancellationToken.None);

            var currentFleetID = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentFleetId;
            int fleetID = data.FleetID;
            if (currentFleetID != fleetID)
            {
                _log.ErrorFormat("Received FleetTrailers for fleet {0}, but current fleet is {1}", fleetID, currentFleetID);
                return;
            }
            int profileID = ProfileId;

            // find FleetTrailer for fleet from Trailers
            var ft = Trailers
                .Where(n => n.FleetID == data.FleetID && n.ProfileId == profileID);

            // Find new trailers (IDs not in ft)
            var newTrailerIDs = data.Trailers.Select(n => n.VehicleID)
                .Except(ft.Select(n => n.VehicleID));

            // and replace with the keys in data (Vehicle ID)
            IEnumerable<FleetTrailer> newTrailers = data.Trailers.Where(n => newTrailerIDs.Contains(n.VehicleID))
                .Select(n => new FleetTrailer
                    {
                        FleetID = fleetID,
                        ProfileId = profileID,
                        VehicleID = n.VehicleID,
                        Name = n.Name,
                        VehicleType = n.VehicleTypeDescription,
                        DefectTemplateUniqueKey = n.DefectTemplateUniqueKey,
                        DefectTemplateListId = n.DefectTemplateListId
                    });


            // New rows take the current fleet and profile plus the incoming name, vehicle type
            // description and defect template fields.
            await conn.InsertAllAsync(newTrailers.ToList());

            // Find deleted trailers (IDs not in sfft)
            var sfftVehicles = data.Trailers.Select(n => n.VehicleID);
            var deletedTrailerIDs = ft.Select(n => n.VehicleID).Except(sfftVehicles);

            // and remove from the database
            foreach (var t in Trailers
                .Where(n => n.FleetID == fleetID && n.ProfileId == profileID && deletedTrailerIDs.Contains(n.VehicleID))
                .ToList())
                await conn.DeleteAsync(t);

            // Find altered trailers and update the datastore
            var updateTrailers = Trailers
                .Join(data.Trailers, n => new Tuple<int, int, int>(n.FleetID, n.VehicleID, n.ProfileId),
                     m => new Tuple<int, int, int>(m.FleetID, m.VehicleID, profileID),
                    (n, m) => new System.Tuple<FleetTrailer, SafeJourneyTrailerAssets>(n, m))
                    .Where(a => a.Item2.Name != a.Item1.Name || a.Item1.VehicleType != a.Item2.VehicleTypeDescription ||
                                   a.Item2.DefectTemplateUniqueKey != a.Item1.DefectTemplateUniqueKey ||
                                   a.Item2.DefectTemplateListId != a.Item1.DefectTemplateListId).Select(a => new FleetTrailer
                    {
                        Id = a.Item1.Id,
                        FleetID = a.Item1.FleetID,
                        VehicleID = a.Item1.VehicleID,
                        ProfileId = a.Item1.ProfileId,
                        Name = a.Item2.Name,
                        VehicleType = a.Item2.VehicleTypeDescription,
                        DefectTemplateUniqueKey = a.Item2.DefectTemplateUniqueKey,
                        DefectTemplateListId = a.Item2.DefectTemplateListId,
                    });

            updateTrailers.ToList().ForEach(async t => await conn.UpdateAsync(t));
        }

        /// <summary>
        /// Reloads trailers and asset trailer lists for the current profile and fleet, keeps the
        /// first row per VehicleID or per ListId, deletes the rest from the store, and refills the
        /// shared lists in place under the lock.
        /// </summary>
        private void LoadTrailers()
        {
            lock (_loadTrailerLock)
            {
                var conn = Data.Database.GetConnection(CancellationToken.None);
                int currentFleetid = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentFleetId;
                var profileID = ProfileId;
                var list = conn.Table<FleetTrailer>().Where(n => n.ProfileId == profileID && n.FleetID == currentFleetid).ToListAsync();
                list.Wait();
                var ftrailors = list.Result;

                // For example, rows A and B both for vehicle 7 leave A in Trailers and queue B for
                // deletion; a vehicle with a single row is kept as it is.
                var filteredTrailors = ftrailors.GroupBy(n => n.VehicleID).Select(n => n.First());

                var ftfVehicle = ftrailors.Where(n => !filteredTrailors.Contains(n));
                foreach (var t in ftfVehicle)
                    conn.DeleteAsync(t);

                Trailers.Clear();
                Trailers.AddRange(filteredTrailors);

                var list2 = conn.Table<AssetTrailerList>().Where(n => n.ProfileId == profileID && n.FleetID == currentFleetid).ToListAsync();
                list2.Wait();
                var aftrailors = list2.Result;
                // Asset lists are deduplicated the same way, keyed by list id and version through
                // ListId equality.
                var filteredAssetTrailors = aftrailors.GroupBy(n => new ListId(n.ListID, n.ListVersion)).Select(n => n.First());

                var ftfAssetTrailors = aftrailors.Where(n => !filteredAssetTrailors.Contains(n));
                foreach (var t in ftfAssetTrailors)
                    conn.DeleteAsync(t);

                AssetTrailers.Clear();
                AssetTrailers.AddRange(filteredAssetTrailors);
            }
        }


        /// <summary>
        /// Stores an incoming message as not sent, with a UTC timestamp and the current profile,
        /// adds it to the list and raises OnSafeJourneyMessageReceived; an alert follows only for a
        /// known plan whose driver is the one logged in.
        /// </summary>
        private void DataHandler_OnSafeJourneyMessageReceived(SendMessageToUnitSegment data)
        {
            var newMessage = new SafeJourneyMessage
            {
                ProfileId = ProfileId,
                SjpId = data.SjpId,
                Message = data.Message,
                Sent = false,
                TimeStamp = DateTime.UtcNow
            };

            var conn = Data.Database.GetConnection(CancellationToken.None);
            conn.InsertAsync(newMessage).Wait();
            SafeJourneyMessages.Add(newMessage);

            if (OnSafeJourneyMessageReceived != null)
                OnSafeJourneyMessageReceived(newMessage);


            var sjp = SafeJourneyPlans.Where(n => n.SjpId == data.SjpId).FirstOrDefault();
            if (sjp != null)
            {
                var loginService = ServicesList.Instance["LoginService"] as LoginService;
                var mcc = ServicesList.Instance["Mcc"] as InterfaceCommsService;
                // The alert needs a user logged in through the MCC provider whose DriverId equals
                // the plan's DriverID, so messages for another driver's plan are stored without
                // any alert.
                if (loginService.AnyUserLoggedIn("MccLoginProvider"))
                {
                    var loginData = mcc.DataHandler.LoginData;
                    if (loginData != null && loginData.DriverId == sjp.DriverID)
                    {
                        var alertModel = this.GetModel<AlertModel>("Alert");
                        if (alertModel != null)
                        {
                            // AlertData carries the plan's SjpId so the Read button can open the
                            // matching plan; the alert asks for speech, a shown message and a
                            // login before it acts.
                            var alert = new Alert
                            {
                                AlertType = Alert.AlertTypes.NewSafeJourneyPlanMessage,
                                NotificationContent = "You have a new Safe Journey Plan Message",
                                NotificationCount = 0,
                                NotificationTitle = string.Format
                                ("{0} Safe Journey Plan Message", ServiceContainer.AppName),
                                MessageMain =
                                    "You have a <b>new Safe Journey Plan Message</b>.  Would you like to read it now?",
                                Buttons =
                                {
                                    new Alert.Button(Alert.ButtonTypes.Later),
                                    new Alert.Button(Alert.ButtonTypes.Read)
                                },
                                ActionFlags =
                                    Alert.AlertActionFlags.PlaySpeech | Alert.AlertActionFlags.ShowMessage |
                                    Alert.AlertActionFlags.LoginRequired,
                                AlertData = data.SjpId,
                                Speech = "You have a new Safe Journey Plan Message"
                            };
                            alertModel.AddAlert(alert, true);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Acknowledges the event before anything else, so even events for plans not in the list
        /// are acknowledged; for a known plan, Accepted, Cancelled and Failed update the status and
        /// save it, while the three ending events delete the plan's cache.
        /// </summary>
        private void DataHandler_OnSafeJourneyPlanStatusChangeReceived(SafeJourneyPlanSimpleEventBaseSegment data)
        {
            var dataHandler = (ServicesList.Instance["Mcc"] as InterfaceCommsService).DataHandler as LogisticsDataHandler;

            var eventid = data.EventBaseId;
            dataHandler.SendSJPAck(eventid);

            var sjp = SafeJourneyPlans.Where(n => n.SjpId == data.SjpId).FirstOrDefault();
            var conn = Data.Database.GetConnection(CancellationToken.None);
            if (sjp != null)
            {
                switch (data.EventType)
                {
                    // An accepted plan is stored as Declared, the same status DeclareSJP sets, so
                    // the status alone does not tell sent from accepted.
                    case SafeJourneyEventType.Accepted:
                        {
                            sjp.Status = SafeJourneyStatus.Declared;
                            SaveSJP(sjp);
                            break;
                        }
                    case SafeJourneyEventType.Cancelled:
                        {
                            sjp.Status = SafeJourneyStatus.Cancelled;
                            SaveSJP(sjp);
                            break;
                        }
                    case SafeJourneyEventType.Failed:
                        {
                            sjp.Status = SafeJourneyStatus.Failed;
                            SaveSJP(sjp);
                            break;
                        }
                    // A completed, rejected or manually completed plan leaves the device entirely,
                    // messages included, rather than being kept with a final status.
                    case SafeJourneyEventType.Completed:
                    case SafeJourneyEventType.Rejected:
                    case SafeJourneyEventType.ManuallyCompleted:
                        {
                            DeleteSJPCache(data.SjpId);
                            break;
                        }
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Acknowledges the plan, then only for a New or unset status builds a local plan with its
        /// addresses, trailers and tasks, stores it and adds it to the list; plans with other
        /// statuses and plans already stored for this profile are acknowledged but otherwise
        /// ignored.
        /// </summary>
        private void DataHandler_OnSafeJourneyPlanReceived(SafeJourneyPlanSegment data)
        {
            var dataHandler = (ServicesList.Instance["Mcc"] as InterfaceCommsService).DataHandler as LogisticsDataHandler;

            var eventid = data.EventId;
            dataHandler.SendSJPAck(eventid);

            var conn = Data.Database.GetConnection(CancellationToken.None);
            var profileID = ProfileId;

            if (data.Status == SafeJourneyStatus.New || data.Status == default(SafeJourneyStatus))
            {
                var alreadyExists = conn.Table<Data.SafeJourney.SafeJourneyPlan>().Where(
                    n => n.SjpId == data.Id && n.ProfileId == profileID).FirstOrDefaultAsync();
                alreadyExists.Wait();
                // An existing plan with the same SjpId and profile makes this a repeat, which
                // returns without storing anything or raising an alert.
                if (alreadyExists.Result != null)
                    return;
                // A missing question list is stored as id and version -1, so code reading
                // StartQuestionID or EndQuestionID can tell it from a real list.
                var sjp = new Data.SafeJourney.SafeJourneyPlan
                {
                    ProfileId = profileID,
                    SjpId = data.Id,
                    Status = data.Status,
                    AllowedAmendFlag = data.AmendFlag,
                    StartQuestionID = data.StartQuestionListId == null ? -1 : data.StartQuestionListId.Id,
                    StartQuestionVersion = data.StartQuestionListId == null ? -1 : data.StartQuestionListId.Version,
                    EndQuestionID = data.EndQuestionListId == null ? -1 : data.EndQuestionListId.Id,
                    EndQuestionVersion = data.EndQuestionListId == null ? -1 : data.EndQuestionListId.Version,
                    DrivingMinsEstimate = data.DrivingMinsEstimate,
                    LongRestMinEstimate = data.LongRestMinsEstimate,
                    ShortRestMinEstimate = data.ShortRestMinsEstimate,
                    NonDrivingWorkMinsEstimat = data.NonDrivingWorkMinsEstimate,
                    StartEstimate = data.StartEstimate,
                    DistanceMetresEstimate = data.DistanceMetresEstimate,
                    Comments = data.Comments
                };

                // Only the first listed driver is kept; with no drivers DriverID keeps its default
                // and the alert check below matches no logged-in driver unless that driver's id is
                // also the default.
                if (data.Drivers != null && data.Drivers.Count > 0)
                    sjp.DriverID = data.Drivers[0];

                if (data.Consignee != null)
                {
                    var original = data.Consignee;
                    var newLocation = new Data.SafeJourney.SafeJourneyPlanAddress
                    {
                        ProfileId = profileID,
                        SjpId = data.Id,
                        Name = original.Name,
                        Street = original.Street,
                        Suburb = original.Suburb,
                        State = original.State,
                        Postcode = original.Postcode,
                        Latitude = original.Latitude,
                        Longitude = original.Longitude
                    };
                    // Each address insert is waited on because the row id read from newLocation.Id
                    // right after it is what links the plan to the address on later loads.
                    conn.InsertAsync(newLocation).Wait();
                    sjp.ConsigneeID = newLocation.Id;
                    sjp.Consignee = newLocation;
                }

                if (data.Consignor != null)
                {
                    var original = data.Consignor;
                    var newLocation = new Data.SafeJourney.SafeJourneyPlanAddress
                    {
                        ProfileId = profileID,
                        SjpId = data.Id,
                        Name = original.Name,
                        Street = original.Street,
                        Suburb = original.Suburb,
                        State = original.State,
                        Postcode = original.Postcode,
                        Latitude = original.Latitude,
                        Longitude = original.Longitude
                    };
                    conn.InsertAsync(newLocation).Wait();
                    sjp.ConsignorID = newLocation.Id;
                    sjp.Consignor = newLocation;
                }

                if (data.Contractor != null)
                {
                    var original = data.Contractor;
                    var newLocation = new Data.SafeJourney.SafeJourneyPlanAddress
                    {
                        ProfileId = profileID,
                        SjpId = data.Id,
                        Name = original.Name,
                        Street = original.Street,
                        Suburb = original.Suburb,
                        State = original.State,
                        Postcode = original.Postcode,
                        Latitude = original.Latitude,
                        Longitude = original.Longitude
                    };
                    conn.InsertAsync(newLocation).Wait();
                    sjp.ContractorID = newLocation.Id;
                    sjp.Contractor = newLocation;
                }

                if (data.PickupAddress != null)
                {
                    var original = data.PickupAddress;
                    var newLocation = new Data.SafeJourney.SafeJourneyPlanAddress
                    {
                        ProfileId = profileID,
                        SjpId = data.Id,
                        Name = original.Name,
                        Street = original.Street,
                        Suburb = original.Suburb,
                        State = original.State,
                        Postcode = original.Postcode,
                        Latitude = original.Latitude,
                        Longitude = original.Longitude
                    };
                    conn.InsertAsync(newLocation).Wait();
                    sjp.PickupAddressID = newLocation.Id;
                    sjp.PickupAddress = newLocation;
                }

                if (data.DeliveryAddress != null)
                {
                    var original = data.DeliveryAddress;
                    var newLocation = new Data.SafeJourney.SafeJourneyPlanAddress
                    {
                        ProfileId = profileID,
                        SjpId = data.Id,
                        Name = original.Name,
                        Street = original.Street,
                        Suburb = original.Suburb,
                        State = original.State,
                        Postcode = original.Postcode,
                        Latitude = original.Latitude,
                        Longitude = original.Longitude
                    };
                    conn.InsertAsync(newLocation).Wait();
                    sjp.DeliveryAddressID = newLocation.Id;
                    sjp.DeliveryAddress = newLocation;
                }

                if (data.TrailerAssets != null && data.TrailerAssets.Count > 0)
                {
                    var trailers = data.TrailerAssets.Select(n => new SafeJourneyTrailer
                    {
                        FleetID = n.FleetID,
                        VehicleID = n.VehicleID,
                        ListItemID = n.TrackableAssetListItemID,
                        ListId = n.ListId == null ? 0 : n.ListId.Id,
                        ListVersion = n.ListId == null ? 0 : n.ListId.Version,
                        TrailerType = n.Type,
                        Name = n.Name,
                        ProfileId = profileID,
                        SjpId = sjp.SjpId
                    }).ToList();
                    // Trailers get a 1-based Sequence in arrival order; three incoming trailers
                    // get 1, 2 and 3.
                    for (int i = 0; i < trailers.Count; i++)
                        trailers[i].Sequence = i + 1;
                    conn.InsertAllAsync(trailers).Wait();
                    sjp.Trailers = trailers;
                }
                else { sjp.Trailers = new List<SafeJourneyTrailer>(); }

                if (data.Tasks != null && data.Tasks.Count > 0)
                {
                    var tasks = data.Tasks.Select(n => new Data.SafeJourney.SafeJourneyTask
                    {
                        ProfileId = profileID,
                        SjpId = sjp.SjpId,
                        Description = n.Description,
                        AddressListItemId = n.AddressListItemId,
                        AdditionalAddressId = n.AdditionalAddressId,
                        AddressAdHocId = n.AddressAdHocId,
                        Address = n.Address == null ? null : new Data.SafeJourney.SafeJourneyPlanAddress()
                        {
                            ProfileId = profileID,
                            SjpId = sjp.SjpId,
                            Name = n.Address.Name,
                            Street = n.Address.Street,
                            Suburb = n.Address.Suburb,
                            State = n.Address.State,
                            Postcode = n.Address.Postcode,
                            Latitude = n.Address.Latitude,
                            Longitude = n.Address.Longitude
                        }
                    }).ToList();

                    // Task addresses are inserted before the tasks so their ids exist when
                    // AddressID is set in the loop below; tasks without an address get a null
                    // AddressID.
                    var locationsList = tasks.Where(n => n.Address != null).Select(n => n.Address);
                    conn.InsertAllAsync(locationsList).Wait();

                    for (int i = 0; i < tasks.Count; i++)
                    {
                        var t = tasks[i];
                        // Tasks are numbered from 1 in arrival order, the same as trailers.
                        t.Sequence = i + 1;
                        t.AddressID = t.Address == null ? null : new int?(t.Address.Id);
                    }

                    conn.InsertAllAsync(tasks).Wait();
                    sjp.Tasks = tasks.ToList();
                }
                else { sjp.Tasks = new List<Data.SafeJourney.SafeJourneyTask>(); }

                // Any stored plan row with this SjpId and profile is removed before the insert, so
                // one row per plan and profile remains.
                conn.ExecuteAsync("DELETE FROM SafeJourneyPlan WHERE SjpId = ? AND ProfileId = ?", sjp.SjpId, sjp.ProfileId).Wait();
                conn.InsertAsync(sjp).Wait();

                SafeJourneyPlans.Add(sjp);

                var loginService = ServicesList.Instance["LoginService"] as LoginService;
                var mcc = ServicesList.Instance["Mcc"] as InterfaceCommsService;
                // The new-plan alert and OnSafeJourneyPlanUpdated both depend on the logged-in MCC
                // driver matching the plan's driver; otherwise the plan is stored and listed
                // silently.
                if (loginService.AnyUserLoggedIn("MccLoginProvider"))
                {
                    var loginData = mcc.DataHandler.LoginData;
                    if (loginData != null && loginData.DriverId == sjp.DriverID)
                    {
                        var alertModel = this.GetModel<AlertModel>("Alert");
                        if (alertModel != null)
                        {
                            var alert = new Alert
                            {
                                AlertType = Alert.AlertTypes.NewSafeJourneyPlan,
                                NotificationContent = "You have a new Safe Journey Plan",
                                NotificationCount = 0,
                                NotificationTitle = string.Format("{0} Safe Journey Plan", ServiceContainer.AppName),
                                MessageMain =
                            "You have a <b>new Safe Journey Plan</b>.  Would you like to read it now?",
                                Buttons =
                            {
                                new Alert.Button(Alert.ButtonTypes.Later),
                                new Alert.Button(Alert.ButtonTypes.Read)
                            },
                                ActionFlags =
                            Alert.AlertActionFlags.PlaySpeech | Alert.AlertActionFlags.ShowMessage |
                            Alert.AlertActionFlags.LoginRequired,
                                AlertData = sjp.SjpId,
                                Speech = "You have a new Safe Journey Plan"
                            };
                            alertModel.AddAlert(alert, true);
                        }

                        if (OnSafeJourneyPlanUpdated != null)
                            OnSafeJourneyPlanUpdated(sjp);
                    }
                }
            }
        }
    }
}
