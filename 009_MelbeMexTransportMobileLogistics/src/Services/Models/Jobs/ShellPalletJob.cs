/*
 * Wraps a pallet job on top of ShellJob with pallet-specific behaviour. It auto-completes legs
 * whose earlier legs are done, creates or refreshes a leg that returns rejected pallets, tracks
 * the net items still on the truck, and asks for out-of-sequence and delay reasons. GetLists
 * gathers every list that the job settings and leg actions name into two dictionaries, where a
 * null value marks a list not yet available; GenericListAdded fills these in later and raises the
 * update events. Per-job extras are read in LoadJob, written in SaveJob or as they change, and
 * removed in DeleteJobFromDatabase. These extras are the out-of-sequence flag, the legs whose
 * rejects were returned, and the leg arrival times.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using log4net;

using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;

using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs
{
    public class ShellPalletJob : ShellJob
    {
        /// <summary>
        /// Signature shared by OnQuestionListsUpdated and OnPalletListsUpdated; the argument is the
        /// job whose lists changed.
        /// </summary>
        public delegate void QuestionListUpdated(ShellPalletJob job);

        static ILog _log = LogManager.GetLogger(typeof(ShellPalletJob));

        /// <summary>
        /// Records of delivery legs whose rejected pallets have already gone onto a return leg.
        /// UpdateReturnRejectedItems skips these legs, and SaveJob rewrites all of them to
        /// PalletRejectedLegJobData.
        /// </summary>
        List<PalletRejectedLegJobData> _rejectItemsReturned = new List<PalletRejectedLegJobData>();

        /// <summary>
        /// Question lists this job needs, keyed by list id. A null value means the list was asked
        /// for but is not yet available, and GenericListAdded replaces it when the list arrives.
        /// </summary>
        Dictionary<ListId, QuestionList> _legQuestionsList = new Dictionary<ListId, QuestionList>();

        /// <summary>
        /// Item lists keyed by list id, filled the same way as the question lists. A key with
        /// Version -1 stands for a list of unknown version, and GenericListAdded swaps it for the
        /// real id.
        /// </summary>
        Dictionary<ListId, IList> _palletLists = new Dictionary<ListId, IList>();

        PalletJobTemplateInfo _palletJobTemplateInfo;

        /// <summary>
        /// Net items still on the truck, keyed by (PalletType, ItemUnitType) and rebuilt from
        /// completed legs by CalculateItemsOnTruck.
        /// </summary>
        Dictionary<Tuple<int, string>, PalletLoad> _itemsLoadedOnTruck = new Dictionary<Tuple<int, string>, PalletLoad>();

        /// <summary>
        /// An Id of -1 marks this row as not yet stored, which makes SaveJob insert rather than
        /// update. The row also carries the OutOfSequenceComplete flag.
        /// </summary>
        PalletJobData _palletJobData = new PalletJobData { Id = -1 };
        /// <summary>
        /// Cached arrival time per leg, loaded in LoadJob and added to by InsertArriveTime;
        /// LegRequiresDelayReason reads it.
        /// </summary>
        List<PalletLegArriveTimes> _palletLegArriveTimes = new List<PalletLegArriveTimes>();


        /// <summary>
        /// True only when exactly one leg is not auto-complete. Legs [auto, manual, auto] give
        /// true, and [manual, manual] returns false on the second manual leg. A job of only auto
        /// legs, or with no legs, gives false.
        /// </summary>
        public bool IsSingleNonAutoLegJob
        {
            get
            {
                var singleNonAutoLeg = false;
                foreach (ILeg leg in Job)
                {
                    if (!IsLegAutoCompete(leg))
                    {
                        if (!singleNonAutoLeg)
                        {
                            singleNonAutoLeg = true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }

                return singleNonAutoLeg;
            }
        }

        /// <summary>
        /// Returns that one manual leg, or null whenever IsSingleNonAutoLegJob is false.
        /// </summary>
        public ILeg SingleNonAutoLegJob
        {
            get
            {
                if (IsSingleNonAutoLegJob)
                {
                    foreach (ILeg leg in Job)
                    {
                        if (!IsLegAutoCompete(leg))
                        {
                            return leg;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Job types other than Pallet always allow a reject leg, while a pallet job decides
        /// through CreateRejectItemsLeg. LegStatusChanged checks this before it builds or refreshes
        /// a return leg.
        /// </summary>
        public bool UseRejectLeg
        {
            get
            {
                var canReject = true;
                if (Job.JobType == JobTypes.Pallet)
                {
                    canReject = ((PalletsJob)Job).CreateRejectItemsLeg;
                }
                return canReject;
            }
        }

        /// <summary>
        /// This and the settings below cast Job straight to PalletsJob, so reading them on any
        /// other job type throws InvalidCastException.
        /// </summary>
        public bool ShowTimes
        {
            get { return ((PalletsJob)Job).ShowTimes; }
        }

        public bool AutoCompleteJob
        {
            get { return ((PalletsJob)Job).AutoComplete; }
        }

        public ListId ItemsListId
        {
            get { return ((PalletsJob)Job).ItemsListId; }
        }

        public ListId EmptiesItemsListId
        {
            get
            {
                var pj = Job as PalletsJob;
                // Falls back to the main items list when no empties list is set (null, or an Id of
                // 0 or less). GetLists can then see both ids equal and hold the list once.
                if (pj.EmptyItemsListId != null && pj.EmptyItemsListId.Id > 0)
                {
                    return pj.EmptyItemsListId;
                }
                return pj.ItemsListId;
            }
        }

        public ListId PickupCustomersListId
        {
            get { return ((PalletsJob)Job).PickupCustomersListId; }
        }

        public ListId PickupQuestionsId
        {
            get { return ((PalletsJob)Job).PickupQuestionsId; }
        }

        public ListId DeliveryCustomersListId
        {
            get { return ((PalletsJob)Job).DeliveryCustomersListId; }
        }

        public ListId DeliveryQuestionsId
        {
            get { return ((PalletsJob)Job).DeliveryQuestionsId; }
        }

        public ListId RejectItemsQuestionListId
        {
            get { return ((PalletsJob)Job).RejectReasonListId; }
        }

        public ListId OutOfSequenceListId
        {
            get { return ((PalletsJob)Job).OutOfSequenceListId; }
        }

        public ListId EmptiesItemsQuestionListId
        {
            get { return ((PalletsJob)Job).EmptyItemsQuestionListId; }
        }

        public bool DriverCanCreateLegs
        {
            get { return ((PalletsJob)Job).DriverCanCreateLegs; }
        }

        public PalletJobTemplateInfo PalletJobTemplateInfo
        {
            get { return _palletJobTemplateInfo; }
            set { _palletJobTemplateInfo = value; }
        }

        public Dictionary<Tuple<int, string>, PalletLoad> ItemsLoadedOnTruck
        {
            get { return _itemsLoadedOnTruck; }
        }

        /// <summary>
        /// Sums the counts over every key; entries of 3 and 5 give 8.
        /// </summary>
        public int ItemsLoadedOnTruckCount
        {
            get
            {
                var itemCount = 0;
                foreach (var pallets in _itemsLoadedOnTruck.Values)
                {
                    itemCount += pallets.Count;
                }
                return itemCount;
            }
        }

        public bool DriverAdhocItems
        {
            get { return ((PalletsJob)Job).DriverAdhocItems; }
        }

        public bool PalletTransferUsed
        {
            get { return ((PalletsJob)Job).PalletTransferUsed; }
        }

        public ListId PalletTransferCustomerListId
        {
            get { return ((PalletsJob)Job).PalletTransferCustomerListId; }
        }

        /// <summary>
        /// Held as a bare int; GetLists turns it into a ListId with version -1 when it differs from
        /// the customer list id.
        /// </summary>
        public int PalletTransferClientListId
        {
            get { return ((PalletsJob)Job).PalletTransferClientListId; }
        }

        public int PalletTransferClientUniqueKey
        {
            get { return ((PalletsJob)Job).PalletTransferClientUniqueKey; }
        }

        public ListId PalletTransferVendorsListId
        {
            get { return ((PalletsJob)Job).PalletTransferVendorsListId; }
        }

        public ListId PalletTransferAccountIdsListId
        {
            get { return ((PalletsJob)Job).PalletTransferAccountIdsListId; }
        }

        public bool TrackableAssetLegActionsEnabled
        {
            get { return ((PalletsJob)Job).TrackableAssetLegActionsEnabled; }
        }

        public bool InspectAssetOnDrop
        {
            get { return ((PalletsJob)Job).InspectAssetOnDrop; }
        }

        public bool InspectAssetOnPickup
        {
            get { return ((PalletsJob)Job).InspectAssetOnPickup; }
        }

        /// <summary>
        /// Raised at the end of every GetLists and whenever a question list this job waits for
        /// arrives.
        /// </summary>
        public event QuestionListUpdated OnQuestionListsUpdated;
        /// <summary>
        /// Raised only when a pallet list arrives under an id already held as a key; swapping an
        /// unknown-version key does not raise it.
        /// </summary>
        public event QuestionListUpdated OnPalletListsUpdated;

        public ShellPalletJob() : base()
        {
            // Set again so that a job built with no data also starts with an unstored pallet
            // record.
            _palletJobData.Id = -1;  
        }

        public ShellPalletJob(IJob job) : base(job)
        {
            _palletJobData.Id = -1;    
            // Auto-completion at construction only happens for a logged-in user and a job with a
            // dispatch id. Otherwise eligible legs wait for LoggedStatusChanged or CompleteLeg.
            if (IsUserLoggedIn() && job.DispatchId > 0)    
            {
                foreach (ILeg leg in Job)
                {
                    if (!leg.IsLegComplete && IsLegAutoCompete(leg) && IsAllPreviousLegsCompleted(leg))
                    {
                        AutoComplete(leg);
                    }
                }
            }
            // Runs in every case so that ItemsLoadedOnTruck reflects legs already completed in the
            // job passed in.
            CalculateItemsOnTruck();
        }

        public override void AddLeg(ILeg leg)
        {
            base.AddLeg(leg);
            // Delivery actions with DivisionId -1 take the division of the pallet pickup action in
            // the first pickup leg that has one. If that leg has several pickup actions, the last
            // one wins; with no pickup at all the value stays -1. For example, pickup division 7
            // sets an unset delivery action to 7.
            if (leg.LegType == LegTypes.Delivery)
            {
                //if the delivery action has a default division then take this. OTherwise assign the pickup division to the delivery action.
                bool foundDeliveryDivision = false;
                int divisionId = -1;
                foreach (ILegAction action in leg)
                {
                    if (action.LegActionType == LegActionTypes.PalletDelivery)
                    {
                        PalletsDeliveryAction deliveryAction = (PalletsDeliveryAction)action;

                        if (deliveryAction.DivisionId == -1)
                        {
                            // The search runs at most once per added leg, and later unset delivery
                            // actions reuse the divisionId already found.
                            if (!foundDeliveryDivision)
                            {
                                for (int legIdx = 0; legIdx < Job.LegsCount && !foundDeliveryDivision; legIdx++)
                                {
                                    if (Job[legIdx].LegType == LegTypes.Pickup)
                                    {
                                        foreach (ILegAction subaction in Job[legIdx])
                                        {
                                            if (subaction.LegActionType == LegActionTypes.PalletPickup)
                                            {
                                                divisionId = ((PalletsPickupAction)subaction).DivisionId;
                                                foundDeliveryDivision = true;
                                            }
                                        }
                                    }
                                }
                            }
                            deliveryAction.DivisionId = divisionId;
                        }
                    }
                }
            }

            // A return leg gets its pallets gathered from each completed delivery leg whose
            // rejects have not yet been returned. This is also how a return leg built in
            // LegStatusChanged gets filled.
            if (leg.LegType == LegTypes.Delivery && ((PalletsDeliveryLeg)leg).IsReturnRejectedItemsLeg)
            {
                UpdateReturnRejectedItems(leg);
            }

            // A new auto-complete leg is completed at once when the user is logged in and all
            // earlier legs are done.
            if (IsUserLoggedIn() && !leg.IsLegComplete && IsLegAutoCompete(leg) && IsAllPreviousLegsCompleted(leg))
            {
                AutoComplete(leg);
            }

            // Lists are rebuilt because the new leg's actions may name question or pallet lists
            // not yet held, and the truck contents are recomputed in case the leg is already
            // complete.
            GetLists();
            CalculateItemsOnTruck();
        }

        public override void LoadJob(JobData jobData)
        {
            base.LoadJob(jobData);

            // Reads are waited on synchronously, and only the first matching row is used. With no
            // row, the current record is kept, which for a new job has Id -1.
            var palletLoadTask = Database.GetConnection().Table<PalletJobData>().Where(x => x.ProfileId == ProfileId && x.JobId == jobData.Id).ToListAsync();

            palletLoadTask.Wait();

            if (palletLoadTask.Result.Count > 0)
            {
                _palletJobData = palletLoadTask.Result[0];
            }

            var finishedLoadedTask = Database.GetConnection().Table<PalletRejectedLegJobData>().Where(x => x.ProfileId == ProfileId && x.JobId == jobData.Id).ToListAsync();

            finishedLoadedTask.Wait();
            // The list is replaced rather than merged, so loading twice does not duplicate
            // records.
            _rejectItemsReturned.Clear();

            if (finishedLoadedTask.Result.Count > 0)
            {
                foreach (var leg in finishedLoadedTask.Result)
                {
                    _rejectItemsReturned.Add(leg);
                }
            }
            // Any failure while reading arrival times is ignored. The cache then holds whatever
            // was added before the failure, possibly nothing, and LegRequiresDelayReason reports
            // false for legs without a time.
            try
            {
                // Arrival times are selected by JobDataId, where the two reads above use
                // jobData.Id.
                var palletLegArriveTask = Database.GetConnection().Table<PalletLegArriveTimes>().Where(pat => pat.ProfileId == this.ProfileId && pat.JobId == JobDataId).ToListAsync();
                palletLegArriveTask.Wait();
                _palletLegArriveTimes.Clear();
                if (palletLegArriveTask != null && palletLegArriveTask.Result != null)
                {
                    foreach (var arriveTime in palletLegArriveTask.Result)
                    {
                        _palletLegArriveTimes.Add(arriveTime);
                    }
                }
            }
            catch
            {
            }

            // Truck contents are rebuilt from the legs as they stand after loading.
            CalculateItemsOnTruck();
        }

        public override void SaveJob()
        {
            base.SaveJob();

            // The profile comes from the CurrentProfile service here, while LoadJob,
            // DeleteJobFromDatabase and InsertArriveTime use ProfileId.
            var profileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"])
                .CurrentProfileId;

            _palletJobData.ProfileId = profileId;
            _palletJobData.JobId = JobDataId;

            // A record never stored (Id below zero) is inserted; otherwise its existing row is
            // updated.
            if (_palletJobData.Id < 0)
            {
                Database.GetConnection().InsertAsync(_palletJobData);
            }
            else
            {
                Database.GetConnection()
                    .UpdateAsync(_palletJobData);
            }

            // Rejected-leg records are rewritten as a whole. Every row for this profile and job is
            // deleted, then each record in memory is inserted with the current profile and job
            // ids.
            Database.GetConnection().ExecuteAsync(string.Format("DELETE from PalletRejectedLegJobData where ProfileId = {0} and JobId = {1}", profileId, JobDataId));

            foreach (var rejectedLeg in _rejectItemsReturned)
            {
                rejectedLeg.ProfileId = profileId;
                rejectedLeg.JobId = JobDataId;
                Database.GetConnection().InsertAsync(rejectedLeg);
            }
        }

        public override void DeleteJobFromDatabase()
        {
            var profileId = ProfileId;

            // The three pallet tables are cleared for this profile and job before the base removes
            // the job itself.
            Database.GetConnection().ExecuteAsync(string.Format("DELETE from PalletJobData where ProfileId = {0} and JobId = {1}", profileId, JobDataId));
            Database.GetConnection().ExecuteAsync(string.Format("DELETE from PalletRejectedLegJobData where ProfileId = {0} and JobId = {1}", profileId, JobDataId));
            Database.GetConnection().ExecuteAsync(string.Format("DELETE from PalletLegArriveTimes where ProfileId = {0} and JobId = {1}", profileId, JobDataId));
            base.DeleteJobFromDatabase();
        }

        protected override void LegStatusChanged(ILeg leg)
        {
            if (leg.LegType == LegTypes.Delivery)
            {
                // When a delivery leg ends, whether completed or rejected, its rejected pallets go
                // to a return leg. An open return leg is refreshed; otherwise a new one is built.
                if (leg.Status == LegStatus.CompletedSuccesfully || leg.Status == LegStatus.Rejected)
                {
                    if (UseRejectLeg)
                    {
                        // Only an incomplete return leg is reused, so once a return leg is
                        // complete the next rejection builds a new one.
                        PalletsDeliveryLeg deliveryLeg = FindReturnItemsLeg();
                        foreach (ILegAction action in leg)
                        {
                            if (action.LegActionType == LegActionTypes.PalletDelivery)
                            {
                                PalletsDeliveryCompletedAction deliveryCompletedAction = (PalletsDeliveryCompletedAction)leg.GetCompletedLegActionWithId(action.LegActionId);

                                // Each pallet delivery action is checked. Once a new leg has been
                                // built here, deliveryLeg is no longer null, so a second action
                                // with rejects refreshes that leg instead of building another.
                                if (deliveryCompletedAction.RejectedPallets.Count > 0)
                                {
                                    if (deliveryLeg != null)
                                    {
                                        UpdateReturnRejectedItems(deliveryLeg);
                                        AwaitingNewLeg = false;

                                    }
                                    else
                                    {
                                        deliveryLeg = new PalletsDeliveryLeg();

                                        deliveryLeg.Title = string.Format("Return Rejected {0}", ((PalletsJob)Job).LoadType);
                                        deliveryLeg.Location.Name = "Waiting for more information...";
                                        deliveryLeg.DispatchId = Job.DispatchId;
                                        deliveryLeg.IsReturnRejectedItemsLeg = true;

                                        deliveryLeg.LegId = -1;
                                        // The new leg has LegId -1 and a LegNumber equal to the
                                        // current leg count, which numbers it after the existing
                                        // legs.
                                        deliveryLeg.LegNumber = Job.LegsCount;

                                        // The delivery action (id 0) takes the division of the
                                        // completed delivery it returns from. The question action
                                        // (id 1) uses the job's delivery question list and needs
                                        // no delay reason or proof of delivery.
                                        PalletsDeliveryAction deliveryAction = new PalletsDeliveryAction();
                                        deliveryAction.LegActionId = 0;
                                        deliveryAction.LegId = deliveryLeg.LegId;
                                        deliveryAction.Status = LegActionStatus.New;
                                        deliveryAction.DivisionId = deliveryCompletedAction.DivisionId; 

                                        deliveryLeg.AddLegAction(deliveryAction);

                                        PalletsQuestionAction questionAction = new PalletsQuestionAction();
                                        questionAction.LegActionNumber = 1;
                                        questionAction.DelayReasonRequired = false;
                                        questionAction.QuestionListId = DeliveryQuestionsId;
                                        questionAction.LegActionId = 1;
                                        questionAction.LegId = deliveryLeg.LegId;
                                        questionAction.Status = LegActionStatus.New;
                                        questionAction.PodRequired = false;

                                        deliveryLeg.AddLegAction(questionAction);

                                        // AddLeg fills the leg's pallets through
                                        // UpdateReturnRejectedItems, gathers its lists, and
                                        // completes it at once if it is auto-complete and
                                        // eligible.
                                        AddLeg(deliveryLeg);
                                    }
                                }
                            }
                        }
                    }

                    // When the return leg itself completes, each completed delivery leg not yet
                    // recorded is recorded, including the return leg. Their rejects are then not
                    // offered again to a later return leg.
                    if (((PalletsDeliveryLeg)leg).IsReturnRejectedItemsLeg)
                    {
                        foreach (ILeg j in Job)
                        {
                            if (j.LegType == LegTypes.Delivery && j.IsLegComplete && !ContainsReturnedRejectedLeg(j.LegId))
                            {
                                _rejectItemsReturned.Add(new PalletRejectedLegJobData
                                {
                                    ReturnedRejectedLegId = j.LegId
                                });
                            }
                        }
                    }
                }
            }

            /*Some jobs require all the other legs on the same workflow to be put back to 'OnRoute' when the current leg is being executed*/
            if (leg.LegType == LegTypes.Delivery && leg.Status == LegStatus.Loading)
            {
                // An arrival is stamped each time a delivery leg enters Loading, and a repeat
                // overwrites the earlier time for that leg.
                InsertArriveTime(leg.LegId);
                foreach (ILeg otherJobLeg in Job)
                {
                    if (otherJobLeg.LegType == LegTypes.Delivery && otherJobLeg.LegId != leg.LegId && otherJobLeg.Status == LegStatus.Loading)
                    {
                        otherJobLeg.Status = LegStatus.OnRoute;
                    }
                }
            }
            if (leg.LegType == LegTypes.Delivery && (leg.Status == LegStatus.CompletedSuccesfully || leg.Status == LegStatus.Rejected))
            {
                // With a single pickup/delivery template, finishing the delivery marks the whole
                // job completed.
                if (PalletJobTemplateInfo != null && PalletJobTemplateInfo.SinglePickupDeliveryLeg)
                {
                    (Job as PalletsJob).Status = JobStatus.CompletedSuccesfully;
                }
            }

            if (leg.Status == LegStatus.CompletedSuccesfully || leg.Status == LegStatus.Rejected)
            {
                // Truck contents only change when a leg ends, so the recalculation is limited to
                // completed or rejected legs.
                CalculateItemsOnTruck();
            }

            // The base handling runs last, after the pallet bookkeeping above.
            base.LegStatusChanged(leg);
        }

        public override void LoggedStatusChanged(bool login)
        {
            // On login, legs that became eligible while logged out are auto-completed before the
            // base reacts.
            if (login)
            {
                foreach (ILeg fl in Job)
                {
                    if (!fl.IsLegComplete && IsLegAutoCompete(fl) && IsAllPreviousLegsCompleted(fl))
                    {
                        AutoComplete(fl);
                    }
                }
            }
            base.LoggedStatusChanged(login);
        }

        protected override void CompleteLeg(ILeg leg)
        {
            base.CompleteLeg(leg);

            // Completing a leg can make later auto-complete legs eligible, so after the base call
            // each leg is checked in job order.
            foreach (ILeg j in Job)
            {
                if (!j.IsLegComplete && IsLegAutoCompete(j) && IsAllPreviousLegsCompleted(j))
                {
                    AutoComplete(j);
                }
            }

            if (IsLegAutoCompete(leg))
            {
                RemoveLegFromWaypointsModel(leg);
            }

            // Once the out-of-sequence answers exist, the flag is kept only while some completed
            // leg still follows an incomplete one. Through the loop, previousLegComplete holds the
            // state of the first leg only.
            if (_palletJobData.OutOfSequenceComplete)
            {
                var previousLegComplete = false;
                var initialLeg = true;
                var foundOutOfSequence = false;
                var outOfSequenceAvailable = false;

                // For example, [done, open, done] sets outOfSequenceAvailable, while [done, done,
                // open] and [open, open] do not. In those cases the flag is cleared and saved, and
                // IsLegOutOfSequence will ask again.
                foreach (ILeg j in Job)
                {
                    if (initialLeg)
                    {
                        initialLeg = false;
                        previousLegComplete = j.IsLegComplete;
                        continue;
                    }

                    if (j.IsLegComplete)
                    {
                        if (foundOutOfSequence)
                        {
                            outOfSequenceAvailable = true;
                            break;
                        }
                        if (previousLegComplete)
                        {
                            continue;
                        }
                        outOfSequenceAvailable = true;
                        break;
                    }

                    if (previousLegComplete)
                    {
                        foundOutOfSequence = true;
                    }
                }

                if (!outOfSequenceAvailable)
                {
                    _palletJobData.OutOfSequenceComplete = false;
                    SaveJob();
                }
            }
        }

        /// <summary>
        /// Only pickup and delivery legs can auto-complete, and any other leg type returns false.
        /// The casts expect pickup legs to be PalletsPickupLeg and delivery legs to be
        /// PalletsDeliveryLeg.
        /// </summary>
        public bool IsLegAutoCompete(ILeg leg)
        {
            if (leg.LegType == LegTypes.Pickup)
            {
                return ((PalletsPickupLeg)leg).AutoComplete;
            }
            if (leg.LegType == LegTypes.Delivery)
            {
                return ((PalletsDeliveryLeg)leg).AutoComplete;
            }
            return false;
        }

        public override void GetLists()
        {
            // Both maps are rebuilt from scratch, so a list that is no longer named stops counting
            // as used in IsListUsed. Clearing also keeps the Add calls below from hitting keys
            // left from an earlier run.
            _legQuestionsList.Clear();
            _palletLists.Clear();

            // Customer lists are requested without being stored, and the pickup and delivery
            // question lists are only gathered when the job is not auto-complete.
            if (!AutoCompleteJob)
            {
                FindList(PickupCustomersListId);

                FindList(DeliveryCustomersListId);

                var list = FindList(PickupQuestionsId, GenericListAdded) as QuestionList;

                // FindList's result is stored even when it is null or not a QuestionList, which
                // leaves a placeholder for GenericListAdded to fill.
                _legQuestionsList.Add(PickupQuestionsId, list);

                // The delivery questions may share the pickup list id, in which case the list is
                // held once.
                if (!_legQuestionsList.ContainsKey(DeliveryQuestionsId))
                {
                    list = FindList(DeliveryQuestionsId, GenericListAdded) as QuestionList;

                    _legQuestionsList.Add(DeliveryQuestionsId, list);
                }
            }

            // An Id of 0 or less means no list, and such ids are skipped.
            if (ItemsListId.Id > 0 && !_palletLists.ContainsKey(ItemsListId))
            {
                IList list = FindList(ItemsListId, GenericListAdded);
                _palletLists.Add(ItemsListId, list);
            }

            if (EmptiesItemsListId.Id > 0 && !_palletLists.ContainsKey(EmptiesItemsListId))
            {
                /*this could return an unknown version*/
                IList emptiesList = FindList(EmptiesItemsListId, GenericListAdded);

                if (emptiesList != null)
                {

                    // A found list is stored under its own id, which may differ in version from
                    // the id asked for. If nothing is found, the requested id is held with a null
                    // value.
                    if (!_palletLists.ContainsKey(emptiesList.Id))
                    {
                        _palletLists.Add(emptiesList.Id, emptiesList);
                    }
                }
                else
                {
                    _palletLists.Add(EmptiesItemsListId, emptiesList);
                }
            }

            // These three lists are held whatever their Id, and each is skipped if an earlier step
            // already holds it.
            if (!_legQuestionsList.ContainsKey(RejectItemsQuestionListId))
            {
                var list = FindList(RejectItemsQuestionListId, GenericListAdded) as QuestionList;
                _legQuestionsList.Add(RejectItemsQuestionListId, list);
            }

            if (!_legQuestionsList.ContainsKey(OutOfSequenceListId))
            {
                var list = FindList(OutOfSequenceListId, GenericListAdded) as QuestionList;
                _legQuestionsList.Add(OutOfSequenceListId, list);
            }

            if (!_legQuestionsList.ContainsKey(EmptiesItemsQuestionListId))
            {
                var list = FindList(EmptiesItemsQuestionListId, GenericListAdded) as QuestionList;
                _legQuestionsList.Add(EmptiesItemsQuestionListId, list);
            }

            // Every list a leg action names is gathered. Question actions give question lists;
            // pickup actions give the lists of their pallets; delivery actions give the lists of
            // their delivered and exchanged pallets.
            foreach (ILeg leg in Job)
            {
                if (leg.LegType == LegTypes.Pickup || leg.LegType == LegTypes.Delivery)
                {
                    foreach (ILegAction action in leg)
                    {
                        // These are reset for each action so that only the current action's
                        // pallets are scanned.
                        List<PalletLoad> deliveryPallets = null;
                        List<PalletLoad> exchangedPallets = null;

                        switch (action.LegActionType)
                        {
                            case LegActionTypes.PalletQuestions:
                                var questionAction = (PalletsQuestionAction)action;

                                if (questionAction != null && questionAction.QuestionListId.Id > 0)
                                {
                                    if (!_legQuestionsList.ContainsKey(questionAction.QuestionListId))
                                    {
                                        var list = FindList(questionAction.QuestionListId, GenericListAdded) as QuestionList;

                                        _legQuestionsList.Add(questionAction.QuestionListId, list);
                                    }
                                }
                                break;
                            case LegActionTypes.PalletPickup:
                                deliveryPallets = ((PalletsPickupAction)action).Pallets;
                                break;
                            case LegActionTypes.PalletDelivery:
                                deliveryPallets = ((PalletsDeliveryAction)action).Pallets;
                                exchangedPallets = ((PalletsDeliveryAction)action).ExchangePallets;
                                break;
                        }

                        if (deliveryPallets != null)
                        {
                            foreach (var palletload in deliveryPallets)
                            {
                                if (palletload.PalletListId.Id > 0 && !_palletLists.ContainsKey(palletload.PalletListId))
                                {
                                    IList list = FindList(palletload.PalletListId, GenericListAdded);
                                    _palletLists.Add(palletload.PalletListId, list);
                                }
                            }
                        }

                        if (exchangedPallets != null)
                        {
                            foreach (var palletload in exchangedPallets)
                            {
                                if (palletload.PalletListId.Id > 0 && !_palletLists.ContainsKey(palletload.PalletListId))
                                {
                                    IList list = FindList(palletload.PalletListId, GenericListAdded);
                                    _palletLists.Add(palletload.PalletListId, list);
                                }
                            }
                        }
                    }
                }
            }

            // Pallet transfer lists are requested but not stored in either map.
            if (PalletTransferUsed)
            {
                FindList(PalletTransferCustomerListId);

                // The client list id is a bare int. It is requested with version -1 only when it
                // differs from the customer list's id.
                if (PalletTransferCustomerListId.Id != PalletTransferClientListId)
                {
                    ListId palletTransferCLientsId = new ListId(PalletTransferClientListId, -1);

                    FindList(palletTransferCLientsId);
                }

                FindList(PalletTransferVendorsListId);

                FindList(PalletTransferAccountIdsListId);
            }

            // Raise lists updated event if we have been added.
            SafeQuestionListsUpdated();
        }

        public override void IsListUsed(ListId listId, ref bool isBeingUsed)
        {
            // A flag that is already true comes back unchanged; this method only ever sets the
            // flag and never clears it.
            if (isBeingUsed)
            {
                return;
            }

            // Customer lists count only for jobs that are not auto-complete, matching what
            // GetLists requests.
            if (!AutoCompleteJob)
            {
                if (PickupCustomersListId.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
                if (DeliveryCustomersListId.Equals(listId))
                {
                    isBeingUsed = true;
                    return;
                }
            }

            // A key counts even while its value is still a null placeholder.
            if (_legQuestionsList.ContainsKey(listId))
            {
                isBeingUsed = true;
                return;
            }

            if (_palletLists.ContainsKey(listId))
            {
                isBeingUsed = true;
            }
        }

        /// <summary>
        /// The callback handed to FindList in GetLists. A question list replaces a waiting entry
        /// under the same id. A pallet list does the same, or else takes over a key of the same Id
        /// held with version -1.
        /// </summary>
        private void GenericListAdded(IList list)
        {
            var questionList = list as QuestionList;
            // check to see if we are waiting for this list.
            if (questionList != null)
            {
                _log.DebugFormat("list {0}, {1} added is a question list", list.Id.Id, list.Id.Version);
                if (_legQuestionsList.ContainsKey(list.Id))
                {
                    _log.Debug("list is required");
                    _legQuestionsList[list.Id] = questionList;
                    SafeQuestionListsUpdated();
                }
            }
            else if (list.ListType == ListTypes.Pallet)
            {
                _log.DebugFormat("list {0}, {1} added is a pallet list", list.Id.Id, list.Id.Version);
                if (_palletLists.ContainsKey(list.Id))
                {
                    _log.Debug("list is required");
                    _palletLists[list.Id] = list;
                    SafePalletsListsUpdated();
                }
                // look for a list downloaded unknown version.
                else
                {
                    // Only the first matching key is swapped, and the method returns at once. This
                    // also keeps the dictionary from being changed while the foreach is still
                    // enumerating its keys.
                    foreach (ListId listId in _palletLists.Keys)
                    {
                        if (listId.Version == -1 && listId.Id == list.Id.Id)
                        {
                            _palletLists.Remove(listId);
                            _palletLists.Add(list.Id, list);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the truck load from completed legs in job order. Picked-up pallets add to a
        /// (PalletType, ItemUnitType) entry, delivered and rejected pallets subtract, and exchanged
        /// pallets are ignored. For example, picking up 10 of type 3 and then delivering 4 and
        /// rejecting 2 leaves 4, while delivering 12 removes the entry.
        /// </summary>
        private void CalculateItemsOnTruck()
        {
            _itemsLoadedOnTruck.Clear();

            /*loop through all loaded and offloaded (across all legs, ignore deliver exchange pallets) */
            foreach (ILeg leg in Job)
            {
                if (leg.LegType == LegTypes.Pickup && leg.IsLegComplete)
                {
                    foreach (var completedAction in leg.CompletedActions)
                    {
                        if (completedAction.LegActionType == LegActionTypes.PalletPickup)
                        {
                            PalletsPickupCompletedAction pickupCompletedAction = completedAction as PalletsPickupCompletedAction;

                            foreach (var pallet in pickupCompletedAction.Pallets)
                            {
                                var itemKey = new Tuple<int, string>(pallet.PalletType, pallet.ItemUnitType);

                                if (_itemsLoadedOnTruck.ContainsKey(itemKey))
                                {
                                    _itemsLoadedOnTruck[itemKey].Count += pallet.Count;
                                }
                                else
                                {
                                    // A fresh PalletLoad is stored, so later additions change this
                                    // copy rather than the completed action's pallet.
                                    PalletLoad pl = new PalletLoad();
                                    pl.PalletType = pallet.PalletType;
                                    pl.PalletListId = pallet.PalletListId;
                                    pl.Count = pallet.Count;
                                    pl.Name = pallet.Name;
                                    _itemsLoadedOnTruck.Add(itemKey, pl);
                                }
                            }

                        }
                    }
                }
                else if (leg.LegType == LegTypes.Delivery && leg.IsLegComplete)
                {
                    foreach (var completedAction in leg.CompletedActions)
                    {
                        if (completedAction.LegActionType == LegActionTypes.PalletDelivery)
                        {
                            PalletsDeliveryCompletedAction deliveryCompletedAction = completedAction as PalletsDeliveryCompletedAction;

                            foreach (var pallet in deliveryCompletedAction.Pallets)
                            {
                                var itemKey = new Tuple<int, string>(pallet.PalletType, pallet.ItemUnitType);

                                // Deliveries of an item not on the truck are ignored, including
                                // those from a leg that comes before its pickup in job order. An
                                // entry that reaches zero or below is removed.
                                if (_itemsLoadedOnTruck.ContainsKey(itemKey))
                                {
                                    _itemsLoadedOnTruck[itemKey].Count -= pallet.Count;
                                    if (_itemsLoadedOnTruck[itemKey].Count <= 0)
                                    {
                                        _itemsLoadedOnTruck.Remove(itemKey);
                                    }
                                }
                            }

                            // Rejected pallets also leave the truck count here, while the return
                            // leg lists them separately.
                            foreach (var pallet in deliveryCompletedAction.RejectedPallets)
                            {
                                var itemKey = new Tuple<int, string>(pallet.PalletType, pallet.ItemUnitType);

                                if (_itemsLoadedOnTruck.ContainsKey(itemKey))
                                {
                                    _itemsLoadedOnTruck[itemKey].Count -= pallet.Count;
                                    if (_itemsLoadedOnTruck[itemKey].Count <= 0)
                                    {
                                        _itemsLoadedOnTruck.Remove(itemKey);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear search of the returned-rejects records by leg id.
        /// </summary>
        private bool ContainsReturnedRejectedLeg(int legId)
        {
            foreach (PalletRejectedLegJobData rejectedLegJob in _rejectItemsReturned)
            {
                if (rejectedLegJob.ReturnedRejectedLegId == legId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the first question action whose list id is held. The result is null when no action
        /// matches, or when that list has not arrived yet.
        /// </summary>
        public QuestionList GetLegQuestions(ILeg leg)
        {
            foreach (ILegAction action in leg)
            {
                if (action.LegActionType == LegActionTypes.PalletQuestions)
                {
                    var qAction = (PalletsQuestionAction)action;

                    if (qAction != null && _legQuestionsList.ContainsKey(qAction.QuestionListId))
                    {
                        return _legQuestionsList[qAction.QuestionListId];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Seconds are dropped, so 14:35 gives 875.
        /// </summary>
        private int GetMinutesFromMidnight(DateTime localTime)
        {
            return (localTime.Hour * 60) + localTime.Minute;
        }

        public string GetPalletItemName(PalletLoad pallet)
        {
            // The job's items list is preferred, and the pallet's own list id is used when that is
            // unset (null, or an Id of 0 or less). The item is looked up by PalletType, and null
            // comes back when the list is not held, not yet arrived, or lacks the item.
            ListId itemsListId = null;

            if (this.Job is PalletsJob && this.Job != null)
            {
                itemsListId = (this.Job as PalletsJob).ItemsListId;
            }

            if (itemsListId == null || itemsListId.Id <= 0)
                itemsListId = pallet.PalletListId;

            if (_palletLists.ContainsKey(itemsListId))
            {
                IList palletsList = _palletLists[itemsListId];
                if (palletsList != null)
                {
                    try
                    {
                        var listItem = palletsList[pallet.PalletType];

                        if (listItem != null)
                            return listItem.Name;
                    }
                    catch (Exception)
                    {
                        //name not found, maybe they havent downloaded the full list
                    }
                }
            }
            return null;
        }

        public override bool UseStandardLegFilter
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Returns null for a null id, for an id not held, or for a list still waiting to arrive.
        /// </summary>
        public IList GetItemsList(ListId listId)
        {
            if (listId != null && _palletLists.ContainsKey(listId))
            {
                return _palletLists[listId];
            }
            return null;
        }

        public IListItem FindItemDefinition(PalletLoad item)
        {
            // Uses the list stored under the item's own list id, not the job's items list that
            // GetPalletItemName prefers; returns null when that id is not held.
            if (_palletLists.ContainsKey(item.PalletListId))
            {
                return GetListItem(_palletLists[item.PalletListId], item.PalletType);
            }
            return null;
        }

        protected override void JobStatusChanged(IJob job)
        {
            base.JobStatusChanged(job);

            // After the base handling, completion of a job that is not auto-complete is reported
            // through the data handler of the Mcc comms service.
            if (job.Status == JobStatus.CompletedSuccesfully && !((PalletsJob)job).AutoComplete)
            {
                var iCommsService = ServicesList.Instance["Mcc"] as InterfaceCommsService;
                var dataHandler = iCommsService.DataHandler;


                dataHandler.SendJobStatusChanged(job.DispatchId, job.Status);
            }
        }

        /*Out of Sequence Member Functions*/
        public bool IsLegOutOfSequence(ILeg leg)
        {
            /*if they have a questionlist, start questions at first pickup*/
            if (OutOfSequenceListId != null && OutOfSequenceListId.Id > 0)
            {
                // Once the out-of-sequence answers are recorded, no leg is flagged until
                // CompleteLeg clears the flag again.
                if (_palletJobData.OutOfSequenceComplete)
                {
                    return false;
                }

                // A leg is out of sequence when any leg before it in job order is incomplete. For
                // example, [done, open, target] gives true and [done, done, target] gives false; a
                // leg not found in the job gives false.
                var previousLegNotComplete = false;
                foreach (ILeg thisLeg in Job)
                {
                    if (thisLeg.LegId == leg.LegId)
                    {
                        return previousLegNotComplete;
                    }
                    if (!thisLeg.IsLegComplete)
                    {
                        previousLegNotComplete = true;
                    }
                }
            }
            return false;
        }

        public void CompleteOutOfSequence(ILeg leg, AnsweredQuestions answers)
        {
            // Records the driver's answers on the leg as a completed question action of type
            // NonStartedLegsRsn. The action is numbered after the leg's existing actions and given
            // a fresh id from the Jobs model; then the flag that stops further prompts is set and
            // saved.
            var iCommsService = ServicesList.Instance["Mcc"] as InterfaceCommsService;
            var dataHandler = iCommsService.DataHandler;

            var outOfSequenceQuestionsAction = new QuestionAction(LegActionTypes.NonStartedLegsRsn);
            outOfSequenceQuestionsAction.LegId = leg.LegId;
            outOfSequenceQuestionsAction.LegActionNumber = leg.ActionsCount;
            outOfSequenceQuestionsAction.QuestionListId = answers.QuestionListId;

            var m = (JobsModel)((IModelList)ServicesList.Instance["Models"]).GetModel("Jobs");
            outOfSequenceQuestionsAction.LegActionId = m.NewJobItemId;

            outOfSequenceQuestionsAction.Status = LegActionStatus.Completed;

            ICompetedAction completedAction = new QuestionCompletedAction(outOfSequenceQuestionsAction.LegActionId, answers, LegActionTypes.NonStartedLegsRsn);

            AddUserCreatedLegAction(leg, outOfSequenceQuestionsAction, completedAction);

            _palletJobData.OutOfSequenceComplete = true;
            SaveJob();
        }

        /*Arrive Times Member Functions*/
        public void InsertArriveTime(int legId)
        {
            // An existing entry for the leg has its time overwritten in memory and in the
            // database; otherwise a new row is added to both.
            if (_palletLegArriveTimes.Exists(pat => pat.LegId == legId))
            {
                var palletLegArrive = _palletLegArriveTimes.First(pat => pat.LegId == legId);
                palletLegArrive.UtcArriveTime = DateTime.UtcNow;
                Database.GetConnection().UpdateAsync(palletLegArrive);
            }
            else
            {
                var palletLegArrive = new PalletLegArriveTimes
                {
                    ProfileId = this.ProfileId,
                    JobId = this.JobDataId,
                    LegId = legId,
                    UtcArriveTime = DateTime.UtcNow
                };
                _palletLegArriveTimes.Add(palletLegArrive);
                Database.GetConnection().InsertAsync(palletLegArrive);
            }
        }

        public bool LegRequiresDelayReason(ILeg leg)
        {
            // Returns true only for a delivery leg with a scheduled window whose recorded arrival
            // is after DeliveryWindowEnd and whose first question completed action has no delay
            // reason above 0. The arrival is taken as minutes from midnight of LocalArriveTime.
            if (leg == null)
                return false;

            // A delay reason is only required for delivery legs
            if (leg.LegType != LegTypes.Delivery)
                return false;

            // And when there is an actual schedule
            if (leg.Time.DeliveryWindowEnd < 0)
                return false;

            try
            {
                // First throws when no arrival is recorded for the leg or when the leg has no
                // question completed action, and the catch turns both cases into false.
                var palletLegArriveTime = _palletLegArriveTimes.First(pat => pat.LegId == leg.LegId);

                if (palletLegArriveTime == null)
                    return false;

                // For example, arriving at 10:15 gives 615, which is later than a window end of
                // 600.
                var arrivedAfterDeliveryWindow = GetMinutesFromMidnight(palletLegArriveTime.LocalArriveTime) > leg.Time.DeliveryWindowEnd;

                var hasDelayReason = false;
                var deliveryCompletedAction = leg.CompletedActions.First(act => act.LegActionType == LegActionTypes.PalletQuestions) as PalletsQuestionCompletedAction;
                if (deliveryCompletedAction != null && deliveryCompletedAction.DelayReasonId > 0)
                {
                    hasDelayReason = true;
                }

                // arrived late without a delay reason, so one is required
                if (arrivedAfterDeliveryWindow && !hasDelayReason)
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        public void CompleteDelayed(ListId delayReasonsListId, ILeg leg, AnsweredQuestions answers)
        {
            // Stores the delay reason on the leg's first question completed action: the list id as
            // given, and the first answer converted to an int. This expects such an action and at
            // least one numeric answer; otherwise First or Convert.ToInt32 throws.
            var deliveryCompletedAction = leg.CompletedActions.First(act => act.LegActionType == LegActionTypes.PalletQuestions) as PalletsQuestionCompletedAction;

            var answer = answers.Answers.First();

            deliveryCompletedAction.DelayListId = delayReasonsListId;
            deliveryCompletedAction.DelayReasonId = Convert.ToInt32(answer.QuestionAnswer);

            SaveJob();
        }

        private void AutoComplete(ILeg leg)
        {
            // Completes a leg without driver input. After CreateCompleteActions, the planned
            // pallets are copied into the matching completed actions, rejects and delay reasons
            // are zeroed, and each action is marked completed before the leg is set to
            // CompletedSuccesfully.
            CreateCompleteActions(leg);

            foreach (ILegAction action in leg)
            {
                switch (action.LegActionType)
                {
                    case LegActionTypes.PalletPickup:
                        PalletsPickupCompletedAction pickupCompletedAction = (PalletsPickupCompletedAction)leg.GetCompletedLegActionWithId(action.LegActionId);
                        // The planned pallets come from the leg's first action cast to the
                        // matching type, so a pallet leg is expected to start with its pickup or
                        // delivery action.
                        PalletsPickupAction pickupAction = (PalletsPickupAction)leg[0];
                        pickupCompletedAction.Pallets.Clear();

                        foreach (PalletLoad pl in pickupAction.Pallets)
                        {
                            pickupCompletedAction.Pallets.Add(pl);
                        }
                        break;
                    case LegActionTypes.PalletDelivery:
                        PalletsDeliveryCompletedAction deliveryCompletedAction = (PalletsDeliveryCompletedAction)leg.GetCompletedLegActionWithId(action.LegActionId);
                        PalletsDeliveryAction deliveryAction = (PalletsDeliveryAction)leg[0];
                        // Only delivered and exchanged pallets are filled in here; the completed
                        // action's rejected pallets are left untouched.
                        deliveryCompletedAction.RejectReasonId = 0;
                        deliveryCompletedAction.Pallets.Clear();

                        foreach (PalletLoad pl in deliveryAction.Pallets)
                        {
                            deliveryCompletedAction.Pallets.Add(pl);
                        }

                        //if driver exchanged pallets add those
                        deliveryCompletedAction.ExchangedPallets.Clear();
                        foreach (PalletLoad pl in deliveryAction.ExchangePallets)
                        {
                            deliveryCompletedAction.ExchangedPallets.Add(pl);
                        }
                        break;
                    case LegActionTypes.PalletQuestions:
                        var questionCompletedAction = (PalletsQuestionCompletedAction)leg.GetCompletedLegActionWithId(action.LegActionId);
                        questionCompletedAction.DelayReasonId = 0;
                        questionCompletedAction.HasDocumentation = true;
                        break;
                }
                action.Status = LegActionStatus.Completed;
            }
            // The leg status is set last, after all its completed actions are filled and marked.
            leg.Status = LegStatus.CompletedSuccesfully;
        }

        private void UpdateReturnRejectedItems(ILeg rejectLeg)
        {
            // Adds the return leg to the waypoints model and refills its first action, which must
            // be a PalletsDeliveryAction, with the rejected pallets of completed delivery legs not
            // yet recorded as returned. Loads are appended as they are rather than merged, so one
            // leg rejecting two loads and another rejecting one load gives three entries.
            AddLegToWaypointsModel(rejectLeg);
            PalletsDeliveryAction deliveryReturnAction = (PalletsDeliveryAction)rejectLeg[0];
            deliveryReturnAction.Pallets.Clear();
            foreach (ILeg leg in Job)
            {
                if (leg.LegType == LegTypes.Delivery && leg.IsLegComplete && !ContainsReturnedRejectedLeg(leg.LegId))
                {
                    foreach (ILegAction action in leg)
                    {
                        if (action.LegActionType == LegActionTypes.PalletDelivery)
                        {
                            PalletsDeliveryCompletedAction deliveryCompletedAction = (PalletsDeliveryCompletedAction)leg.GetCompletedLegActionWithId(action.LegActionId);

                            if (deliveryCompletedAction.RejectedPallets.Count > 0)
                            {
                                deliveryReturnAction.Pallets.AddRange(deliveryCompletedAction.RejectedPallets);
                            }
                        }
                    }
                }
            }
        }

        private PalletsDeliveryLeg FindReturnItemsLeg()
        {
            // Finds the first delivery leg that is still open and marked as a return leg. Null
            // means LegStatusChanged builds a new one.
            foreach (ILeg leg in Job)
            {
                if (leg.LegType == LegTypes.Delivery && !leg.IsLegComplete)
                {
                    PalletsDeliveryLeg pdl = (PalletsDeliveryLeg)leg;
                    if (pdl.IsReturnRejectedItemsLeg)
                    {
                        return pdl;
                    }
                }
            }
            return null;
        }

        private void SafeQuestionListsUpdated()
        {
            // The event is raised only when something is subscribed.
            if (OnQuestionListsUpdated != null)
            {
                OnQuestionListsUpdated.Invoke(this);
            }
        }

        private void SafePalletsListsUpdated()
        {
            if (OnPalletListsUpdated != null)
            {
                OnPalletListsUpdated.Invoke(this);
            }
        }
    }
}
