/*
 * Wraps a delivery job and handles three things: finding the lists it refers to, tallying pallets
 * on the vehicle, and copying pickup quantities onto the delivery. GetLists records every
 * customer, question and item list id the job and its legs name, and passes ListAdded to FindList
 * so a list that arrives later is stored and announced through one of five events.
 * LegStatusChanged keeps a per-pallet-type net count: arrivals add to it and dispatches subtract
 * from it. When a pickup leg completes, it also totals that order's pickup items into the matching
 * delivery leg's completed dispatch action. SaveJob and LoadJob keep that count in the
 * DeliveryJobData table.
 */
using log4net;
using MelbeMex.Sys;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs
{	
	/// <summary>
	/// Every job-derived property below casts Job to DeliveryJob, so the wrapped job must be a
	/// DeliveryJob or those getters throw InvalidCastException.
	/// </summary>
	public class ShellDeliveryJob : ShellJob
	{
        /// <summary>
        /// All five events share this signature. A handler gets this job back and reads the
        /// refreshed data through GetQuestionList, GetItemsList and the other getters.
        /// </summary>
        public delegate void ListUpdated(ShellDeliveryJob job);
        public event ListUpdated OnQuestionListUpdated;
        public event ListUpdated OnDelayListUpdated;
        public event ListUpdated OnRejectListUpdated;
        public event ListUpdated OnCustomerListUpdated;
        public event ListUpdated OnItemListUpdated;

        public ListId ItemListId
        {
            get { return ((DeliveryJob)Job).ItemsListId; }
        }

        public ListId PickupCustomerListId
        {
            get { return ((DeliveryJob)Job).PickupCustomersListId; }
        }

        public ListId PickupQuestionListId
        {
            get { return ((DeliveryJob)Job).PickupQuestionsId; }
        }

        public ListId DeliveryCustomerListId
        {
            get { return ((DeliveryJob)Job).DeliveryCustomersListId; }
        }

        public ListId DeliveryQuestionListId
        {
            get { return ((DeliveryJob)Job).DeliveryQuestionsId; }
        }

        public ListId DelayListId
        {
            get { return ((DeliveryJob)Job).DelayQuestionsId; }
        }

        public ListId RejectListId
        {
            get { return ((DeliveryJob)Job).RejectQuestionsId; }
        }

        public bool CanCreateLeg
        {
            get { return ((DeliveryJob)Job).DriverCanCreateLegs; }
        }

        public bool CanCreateActions
        {
            get { return ((DeliveryJob)Job).DriverCanCreateActions; }
        }

        public bool TotalWeightRequired
        {
            get { return ((DeliveryJob)Job).TotalWeightRequired; }
        }

        public MassDeclarationRequired MassDecRequired
        {
            get { return ((DeliveryJob)Job).MassDecRequired; }
        }

        /// <summary>
        /// Only GetLists sets this, so it is null before the first GetLists call and when no
        /// dispatched-questions action has a matching QuestionsCompletedJobAction.
        /// </summary>
        public QuestionsCompletedJobAction DispatchedQuestionsAction
        {
            get { return _dispatchedQuestionsJobAction; }
        }

        /// <summary>
        /// Yields null when there is no start action or when that action is not a
        /// QuestionsJobAction, because of the as cast and the null-conditional access.
        /// </summary>
        public ListId StartListId
        {
            get { return (GetJobActionWithType(JobActionTypes.QuestionsStartJobAction) as QuestionsJobAction)?.QuestionListId; }
        }

        public ListId FinishListId
        {
            get { return (GetJobActionWithType(JobActionTypes.QuestionsEndJobAction) as QuestionsJobAction)?.QuestionListId; }
        }

        public bool DriverAdhocItems
        {
            get { return ((DeliveryJob)Job).DriverAdhocItems; }
        }

        public bool TrackableAssetLegActionsEnabled
        {
            get { return ((DeliveryJob)Job).TrackableAssetLegActionsEnabled; }
        }

        public bool InspectAssetOnDrop
        {
            get { return ((DeliveryJob)Job).InspectAssetOnDrop; }
        }

        public bool InspectAssetOnPickup
        {
            get { return ((DeliveryJob)Job).InspectAssetOnPickup; }
        }

        private static ILog _log = LogManager.GetLogger(typeof(ShellDeliveryJob));

        /// <summary>
        /// The customer lists are kept in fields, not in the dictionaries, and stay null until
        /// GetLists or ListAdded finds them.
        /// </summary>
        private IList _pickupCustomers = null;
        private IList _deliveryCustomers = null;
        /// <summary>
        /// A key here means the list was requested, not that it loaded: the value may be null until
        /// ListAdded replaces it. IsListUsed and the getters rely on the key alone or on the value
        /// respectively.
        /// </summary>
        private Dictionary<ListId, QuestionList> _questionsLists = null;
        private Dictionary<ListId, IList> _itemsLists = null;

        private QuestionsCompletedJobAction _dispatchedQuestionsJobAction = null;
        /// <summary>
        /// Keyed by pallet type. PalletCount is a net figure, raised by completed arrivals and
        /// lowered by completed dispatches, so it can be zero or negative.
        /// </summary>
        private Dictionary<int,DeliveryJobData> _itemsLoadedOnTruck = new Dictionary<int,DeliveryJobData>();

        public ShellDeliveryJob() : base()
        {
            InitialiseLists();
        }

        public ShellDeliveryJob(IJob job) : base(job)
        {
            InitialiseLists();
        }

        /// <summary>
        /// Both constructors call this, so the dictionaries exist before GetLists, IsListUsed or
        /// ListAdded touch them.
        /// </summary>
        private void InitialiseLists()
        {
            _pickupCustomers = null;
            _deliveryCustomers = null;
            _questionsLists = new Dictionary<ListId, QuestionList>();
            _itemsLists = new Dictionary<ListId, IList>();
        }

        public override void GetLists()
        {
            // Rebuilding from empty means a list the job no longer names stops counting as used in
            // IsListUsed.
            _questionsLists.Clear();
            _itemsLists.Clear();

            _pickupCustomers = null;
            _deliveryCustomers = null;
            _dispatchedQuestionsJobAction = null;
            
            // AddItemList ignores ids whose Id is 0 or less, so a job without an item list adds
            // nothing here.
            AddItemList(ItemListId);

            if (PickupCustomerListId.Id > 0)
            {
                _pickupCustomers = FindList(PickupCustomerListId, ListAdded);    
            }

            if (DeliveryCustomerListId.Id > 0)
            {
                _deliveryCustomers = FindList(DeliveryCustomerListId, ListAdded);
            }

            // AddQuestionList skips duplicates, so a delay list and a reject list with the same id
            // are stored once.
            AddQuestionList(DelayListId);
            AddQuestionList(RejectListId);
            AddQuestionList(PickupQuestionListId);
            AddQuestionList(DeliveryQuestionListId);
            
            // If several QuestionsDispatchedJobAction entries exist, every one adds its list, but
            // only the last one's completed action stays in _dispatchedQuestionsJobAction.
            foreach (IJobAction jobActions in this.Job.JobActions)
			{
				if (jobActions.JobActionType == JobActionTypes.QuestionsDispatchedJobAction)
				{
					QuestionsJobAction questionsJobAction = jobActions as QuestionsJobAction;
					AddQuestionList(questionsJobAction.QuestionListId);
					// The as cast leaves the field null when the completed action found is not a
					// QuestionsCompletedJobAction.
					_dispatchedQuestionsJobAction = Job.GetCompletedJobActionWithId(questionsJobAction.JobActionId) as QuestionsCompletedJobAction;

				}
				else if (jobActions.JobActionType == JobActionTypes.QuestionsStartJobAction 
                    || jobActions.JobActionType == JobActionTypes.QuestionsEndJobAction)
				{
					QuestionsJobAction questionsJobAction = jobActions as QuestionsJobAction;
					AddQuestionList(questionsJobAction.QuestionListId);
				}
			}


            // Question lists come from arrival question actions, and pallet lists come from both
            // dispatched and arriving item actions, one AddItemList per PalletLoad.
            foreach (ILeg leg in this.Job)
            {
                foreach (ILegAction legAction in leg)
                {
					switch (legAction.LegActionType)
					{
						case LegActionTypes.QuestionsArrive:
							QuestionAction questionAction = legAction as QuestionAction;
							AddQuestionList(questionAction.QuestionListId);
							break;
                        case LegActionTypes.ItemsDispatched:
                        case LegActionTypes.ItemsArrive:
                            ItemsLegAction itemLegAction = legAction as ItemsLegAction;
                            foreach (PalletLoad item in itemLegAction.Items)
                            {
                                AddItemList(item.PalletListId);
                            }
							break;
                            default: break;
					}
                }
            }
            // Raises all five events once, whether or not any list changed, so listeners can
            // refresh after a full rebuild.
            SafeAllListsUpdated();
        }

        /// <summary>
        /// Uses a ref flag so a caller can pass the same flag through several jobs. Once any job
        /// sets it to true, the rest return at once.
        /// </summary>
        public override void IsListUsed(ListId listId, ref bool isBeingUsed)
        {
            if (isBeingUsed) return;

            // The customer, delay and reject ids are compared directly, so they count as used even
            // before GetLists has filled the dictionaries.
            if (this.PickupCustomerListId.Equals(listId))
            {
                isBeingUsed = true;
                return;
            }

            if (this.DeliveryCustomerListId.Equals(listId))
            {
                isBeingUsed = true;
                return;
            }

            if (this.DelayListId.Equals(listId))
            {
                isBeingUsed = true;
                return;
            }

            if (this.RejectListId.Equals(listId))
            {
                isBeingUsed = true;
                return;
            }

            // The pickup and delivery question lists, the start and finish lists, and the leg
            // lists count only through these dictionaries, that is, after GetLists.
            if (_questionsLists.ContainsKey(listId))
            {
                isBeingUsed = true;
                return;
            }

            if (_itemsLists.ContainsKey(listId))
            {
                isBeingUsed = true;
                return;
            }
        }

        /// <summary>
        /// Rewrites the tally as a whole: it deletes every stored row for this profile and job,
        /// then inserts one row per pallet type. Each Wait blocks until its database call finishes.
        /// </summary>
        public override void SaveJob()
        {
            base.SaveJob();
            int profileId = this.ProfileId;

            Database.GetConnection(CancellationToken.None).ExecuteAsync("DELETE from DeliveryJobData where ProfileId = ? and JobId = ?", profileId, this.JobDataId).Wait();

            foreach (DeliveryJobData data in _itemsLoadedOnTruck.Values)
            {
                // Stamping ProfileId and JobId on every row makes LoadJob's query, which filters
                // on the same two columns, find them again.
                data.ProfileId = profileId;
                data.JobId = this.JobDataId;
                Database.GetConnection(CancellationToken.None).InsertAsync(data).Wait();
            }

        }


        /// <summary>
        /// Runs the base load first, then blocks on the query and rebuilds the on-vehicle tally
        /// from the rows stored for this profile and jobData.Id.
        /// </summary>
        public override void LoadJob(JobData jobData)
        {
            base.LoadJob(jobData);

            var deliveryJobData = Database.GetConnection(CancellationToken.None).Table<DeliveryJobData>().Where(c => c.ProfileId == this.ProfileId && c.JobId == jobData.Id).ToListAsync();

            deliveryJobData.Wait();

            _itemsLoadedOnTruck.Clear();
            if (deliveryJobData.Result.Count > 0)
            {
                foreach (DeliveryJobData itemData in deliveryJobData.Result)
                {
                    // Rows are keyed by PalletType. SaveJob writes one row per dictionary key, so
                    // each type is stored once.
                    _itemsLoadedOnTruck.Add(itemData.PalletType, itemData);
                }
            }
        }

        /// <summary>
        /// Removes this job's tally rows before the base deletion. This delete is not awaited.
        /// </summary>
        public override void DeleteJobFromDatabase()
        {
            Database.GetConnection(CancellationToken.None).ExecuteAsync("DELETE from DeliveryJobData where ProfileId = ? and JobId = ?", this.ProfileId, this.JobDataId);

            base.DeleteJobFromDatabase();
        }



        /// <summary>
        /// Acts only when a leg becomes Complete, then passes the leg to the base handler at the
        /// end. Each completed ItemsArrive action adds to the vehicle tally and pushes pickup
        /// totals to the delivery leg. Each completed ItemsDispatched action subtracts from the
        /// tally.
        /// </summary>
        protected override void LegStatusChanged(ILeg leg)
        {
            if (leg.Status == LegStatus.Complete)
            {

                foreach (ICompetedAction action in leg.CompletedActions)
                {
                    if (action.LegActionType == LegActionTypes.ItemsArrive)
                    {
                        ItemsCompletedLegAction itemsLegAction = action as ItemsCompletedLegAction;

                        foreach (PalletLoad i in itemsLegAction.Items)
                        {
                            // For example, if 2 pallets of type 3 are already on board and 5 more
                            // arrive, the count becomes 7. A type not yet seen gets a new record
                            // starting at 5.
                            if (_itemsLoadedOnTruck.ContainsKey(i.PalletType))
                            {
                                _itemsLoadedOnTruck[i.PalletType].PalletCount += i.Count;
                            }
                            else
                            {
                                DeliveryJobData j = new DeliveryJobData();
                                j.PalletType = i.PalletType;
                                j.PalletListId = i.PalletListId.Id;
                                j.PalletListVersion = i.PalletListId.Version;
                                j.PalletCount = i.Count;
                                j.Name = i.Name;
                                _itemsLoadedOnTruck.Add(j.PalletType, j);
                            }
                        }

                        // Continues only when exactly one incomplete leg with a dispatch action
                        // shares this order number. With none, or with several, nothing is copied.
                        ILeg deliveryLeg = FindMatchingDeliveryLeg(leg.OrderNumber);

                        if (deliveryLeg != null)
                        {
                            if (deliveryLeg.CompletedActions.Count == 0)
                            {
                                // create all complete actions for leg
                                CreateCompleteActions(deliveryLeg);
                            }

                            // Includes every leg with an arrival action for the order, complete or
                            // not, so the leg that just completed is counted too.
                            List<ILeg> pickupLegs = FindMatchingPickupLegs(deliveryLeg.OrderNumber);

                            // Only pickup actions that have a completed action add their
                            // TotalWeight. Planned-only pickups add no weight.
                            int totalWeight = 0;

                            // Items are grouped by pallet type and reference together. For
                            // example, type 4 with refs A and B gives two separate totals.
                            Dictionary<Tuple<int, string>, PalletLoad> pickupsFound = new Dictionary<Tuple<int, string>, PalletLoad>();

                            foreach (ILeg pickupLeg in pickupLegs)
                            {
                                foreach (ILegAction pickupAction in pickupLeg)
                                {
                                    if (pickupAction.LegActionType == LegActionTypes.ItemsArrive)
                                    {
                                        ItemsLegAction pickupItems = pickupAction as ItemsLegAction;

                                        ItemsCompletedLegAction pickupItemsCompleted = pickupLeg.GetCompletedLegActionWithId(pickupAction.LegActionId) as ItemsCompletedLegAction;

                                        if (pickupItemsCompleted != null)
                                        {
                                            totalWeight += pickupItemsCompleted.TotalWeight;
                                        }

                                        // Completed items are read by position, with index walking
                                        // the planned items. The first planned item pairs with
                                        // completed Items[0], the second with Items[1], and so on,
                                        // and each line takes its key from the planned item.
                                        int index = 0;
                                        PalletLoad pickupItem = null;
                                        foreach (PalletLoad pickupItem1 in pickupItems.Items)
                                        {
                                            Tuple<int, string> key = new Tuple<int, string>(pickupItem1.PalletType, pickupItem1.Ref);

                                            // If the pickup has been completed, its recorded count
                                            // and weight win. If not, the planned quantities are
                                            // used.
                                            if (pickupItemsCompleted != null)
                                            {
                                                pickupItem = pickupItemsCompleted.Items[index];
                                            }
                                            else
                                            {
                                                pickupItem = pickupItem1;
                                            }

                                            if (pickupsFound.ContainsKey(key))
                                            {
                                                pickupsFound[key].Count += pickupItem.Count;
                                                pickupsFound[key].Weight += pickupItem.Weight;
                                                // Count and weight accumulate, but Name is
                                                // overwritten, so the last item seen sets it.
                                                pickupsFound[key].Name = pickupItem.Name;
                                            }
                                            else
                                            {
                                                // A new PalletLoad is built so that later += updates
                                                // change only the total, never the pickup's own
                                                // item.
                                                PalletLoad l = new PalletLoad(pickupItem.PalletType, pickupItem.Count, pickupItem.PalletListId);
                                                l.Weight = pickupItem.Weight;
                                                l.Name = pickupItem.Name;

                                                pickupsFound.Add(key, l);
                                            }

                                            index++;
                                        }

                                        if (pickupItemsCompleted != null)
                                        {
                                            // Completed items beyond the planned ones, such as a
                                            // third item when two were planned, are keyed by their
                                            // own type and ref and merged in here.
                                            for (int i = index; i < pickupItemsCompleted.Items.Count; i++)
                                            {
                                                PalletLoad pickupItem1 = pickupItemsCompleted.Items[i];

                                                Tuple<int, string> key = new Tuple<int, string>(pickupItem1.PalletType, pickupItem1.Ref);

                                                if (pickupsFound.ContainsKey(key))
                                                {
                                                    pickupsFound[key].Count += pickupItem1.Count;
                                                    pickupsFound[key].Weight += pickupItem1.Weight;
                                                    pickupsFound[key].Name = pickupItem1.Name;
                                                }
                                                else
                                                {
                                                    PalletLoad l = new PalletLoad(pickupItem1.PalletType, pickupItem1.Count, pickupItem1.PalletListId);
                                                    l.Weight = pickupItem1.Weight;
                                                    l.Name = pickupItem1.Name;

                                                    pickupsFound.Add(key, l);
                                                }
                                            }
                                        }
                                    }                                   
                                }
                            }

                            foreach (ILegAction deliveryAction in deliveryLeg)
                            {
                                if( deliveryAction.LegActionType == LegActionTypes.ItemsDispatched){

                                    ItemsLegAction deliveryItems = deliveryAction as ItemsLegAction;

                                    ItemsCompletedLegAction deliveryItemsCompleted = deliveryLeg.GetCompletedLegActionWithId(deliveryAction.LegActionId) as ItemsCompletedLegAction;
                                    // A dispatch action with no completed counterpart is left
                                    // alone.
                                    if (deliveryItemsCompleted == null)
                                    {
                                        continue;
                                    }

                                    // The delivery weight is replaced with the pickup total, not
                                    // added to.
                                    deliveryItemsCompleted.TotalWeight = totalWeight;

                                    int index = 0;
                                    List<Tuple<int, string>> used = new List<Tuple<int, string>>();

                                    foreach (PalletLoad deliveryItem in deliveryItems.Items)
                                    {
                                        Tuple<int, string> key = new Tuple<int, string>(deliveryItem.PalletType, deliveryItem.Ref);

                                        // Reads completed items by position again, matching each
                                        // planned delivery item to the completed item at the same
                                        // index.
                                        PalletLoad deliveryItemCompleted = deliveryItemsCompleted.Items[index];

                                        if (pickupsFound.ContainsKey(key))
                                        {
                                            deliveryItemCompleted.Count = pickupsFound[key].Count;
                                            deliveryItemCompleted.Weight = pickupsFound[key].Weight;
                                            deliveryItemCompleted.Name = pickupsFound[key].Name;
                                            used.Add(key);
                                        }
                                        else
                                        {
                                            // A planned delivery item with no matching pickup is
                                            // set to zero count and weight, and its name is kept.
                                            deliveryItemCompleted.Count = 0;
                                            deliveryItemCompleted.Weight = 0;
                                        }

                                        index++;
                                    }

                                    // Pickup totals that matched no planned delivery item are
                                    // appended as extra completed lines. For example, a pickup of
                                    // type 9 with nothing planned for delivery adds a type 9 line.
                                    foreach (Tuple<int, string> pickupItem in pickupsFound.Keys)
                                    {
                                        if (!used.Contains(pickupItem))
                                        {
                                            PalletLoad l = new PalletLoad(pickupsFound[pickupItem].PalletType, pickupsFound[pickupItem].Count, pickupsFound[pickupItem].PalletListId);
                                            l.Weight = pickupsFound[pickupItem].Weight;
                                            l.Name = pickupsFound[pickupItem].Name;
                                            deliveryItemsCompleted.Items.Add(l);
                                        }
                                    }

                                }

                            }
                        }


                    }
                    else if (action.LegActionType == LegActionTypes.ItemsDispatched)
                    {
                        // Dispatching lowers the tally. A type never loaded starts negative:
                        // dispatching 4 gives -4.
                        ItemsCompletedLegAction itemsLegAction = action as ItemsCompletedLegAction;

                        foreach (PalletLoad i in itemsLegAction.Items)
                        {
                            if (_itemsLoadedOnTruck.ContainsKey(i.PalletType))
                            {
                                _itemsLoadedOnTruck[i.PalletType].PalletCount -= i.Count;
                            }
                            else
                            {
                                DeliveryJobData j = new DeliveryJobData();
                                j.PalletType = i.PalletType;
                                j.PalletListId = i.PalletListId.Id;
                                j.PalletListVersion = i.PalletListId.Version;
                                j.PalletCount = i.Count * -1;
                                j.Name = i.Name;
                                _itemsLoadedOnTruck.Add(j.PalletType, j);
                            }
                        }
                    }
                }
            }
            base.LegStatusChanged(leg);
        }

        public override bool UseStandardLegFilter
        {
            get { return true; }
        }


        /// <summary>
        /// The base handler runs first. On completion, a job that is not AutoComplete reports its
        /// new status through the service registered as "Mcc", which must be an
        /// InterfaceCommsService or the cast throws.
        /// </summary>
        protected override void JobStatusChanged(IJob job)
        {
            base.JobStatusChanged(job);
            
            if (job.Status == JobStatus.Complete)
            {
                if (!((DeliveryJob)job).AutoComplete)
                {
                    ((InterfaceCommsService)MelbeMex.Sys.Services.ServicesList.Instance["Mcc"]).DataHandler.SendJobStatusChanged(job.DispatchId, job.Status);    
                }
            }
        }

        /// <summary>
        /// Returns null for a null id, for an id never requested, and for a requested list that has
        /// not yet arrived.
        /// </summary>
        public QuestionList GetQuestionList(ListId listId)
        {
            if (listId != null
                && _questionsLists.ContainsKey(listId))
            {
                return _questionsLists[listId];
            }

            return null;
        }

        public IList GetItemsList(ListId listId)
        {
            if (listId != null
                && _itemsLists.ContainsKey(listId))
            {
                return _itemsLists[listId];
            }

            return null;
        }

        /// <summary>
        /// Looks the pallet type up only in item lists that GetLists requested. Otherwise it
        /// returns null.
        /// </summary>
        public IListItem FindItemDefinition(PalletLoad item)
        {
            if (_itemsLists.ContainsKey(item.PalletListId))
            {
                return GetListItem(_itemsLists[item.PalletListId], item.PalletType);
            }
            return null;
        }

        /// <summary>
        /// Returns the net count, which may be negative, and returns 0 for a type never loaded or
        /// dispatched.
        /// </summary>
        public int GetItemCountOnVehicle(int palletType)
        {
            if (_itemsLoadedOnTruck.ContainsKey(palletType))
            {
                return _itemsLoadedOnTruck[palletType].PalletCount;
            }
            return 0;
        }

        /// <summary>
        /// Reports only whether the type has a record, so it is true even when the net count is
        /// zero or negative.
        /// </summary>
        public bool IsItemOnVehicle(int palletType)
        {
            return _itemsLoadedOnTruck.ContainsKey(palletType);
        }

        /// <summary>
        /// Checks completed actions only, of any item kind, arrival or dispatch. Planned-only items
        /// on the leg are not found.
        /// </summary>
        public bool IsItemOnLeg(ILeg _leg, int palletType)
        {
            foreach (ICompetedAction action in _leg.CompletedActions)
            {
                ItemsCompletedLegAction itemsCompletedLegAction = action as ItemsCompletedLegAction;

                if (itemsCompletedLegAction != null)
                {
                    foreach (PalletLoad palletLoad in itemsCompletedLegAction.Items)
                    {
                        if (palletLoad.PalletType == palletType)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Skips ids whose Id is 0 or less, and ids already present. Whatever FindList returns is
        /// stored, even null, and the key is kept so ListAdded can fill it later.
        /// </summary>
        void AddQuestionList(ListId id)
        {
            if(id.Id > 0 && !_questionsLists.ContainsKey(id))
            {
                QuestionList questionList = FindList(id, ListAdded) as QuestionList;
                _questionsLists.Add(id, questionList);
            }
        }

        /// <summary>
        /// Same rules as AddQuestionList, applied to pallet item lists.
        /// </summary>
        void AddItemList(ListId id)
        {
            if (id.Id > 0 && !_itemsLists.ContainsKey(id))
            {
                IList list = FindList(id, ListAdded) as IList;
                _itemsLists.Add(id, list);
            }
        }

        /// <summary>
        /// Each check is independent, so one list can raise several events. For example, a delay
        /// list was also put in _questionsLists by GetLists, so it raises both the delay event and
        /// the question event. A list whose id matches nothing is ignored.
        /// </summary>
        void ListAdded(IList list)
        {
            if (this.PickupCustomerListId.Equals(list.Id))
            {
                _pickupCustomers = list;
                SafeCustomerListUpdated();
            }

            if (this.DeliveryCustomerListId.Equals(list.Id))
            {
                _deliveryCustomers = list;
                SafeCustomerListUpdated();
            }
            
            if (this.DelayListId.Equals(list.Id))
            {
                // Assigning through the indexer adds the entry even if GetLists has not yet
                // requested it.
                _questionsLists[list.Id] = list as QuestionList;
                SafeDelayListUpdated();
            }

            if (this.RejectListId.Equals(list.Id))
            {
                _questionsLists[list.Id] = list as QuestionList;
                SafeRejectListUpdated();
            }

            if (_questionsLists.ContainsKey(list.Id))
            {
                _questionsLists[list.Id] = list as QuestionList;
                SafeQuestionListUpdated();
            }
            
            if (_itemsLists.ContainsKey(list.Id))
            {
                _itemsLists[list.Id] = list;
                SafeItemListUpdated();
            }

        }

        /// <summary>
        /// A null or empty order number matches any incomplete leg with a dispatch action. The
        /// break stops one leg from being added twice. For example, two open delivery legs and an
        /// empty order number give null.
        /// </summary>
        ILeg FindMatchingDeliveryLeg(string orderNumber)
        {
            List<ILeg> matchingLegs = new List<ILeg>();

            foreach (ILeg leg in this.Job)
            {
                if (!leg.IsLegComplete)
                {
                    foreach (ILegAction action in leg)
                    {
                        if (action.LegActionType == LegActionTypes.ItemsDispatched)
                        {
                            if (string.IsNullOrEmpty(orderNumber) || orderNumber.Equals(leg.OrderNumber))
                            {
                                matchingLegs.Add(leg);
                                break;
                            }
                        }
                    }
                }
            }

            if (matchingLegs.Count == 1)
            {
                return matchingLegs[0];
            }

            return null;
        }

        /// <summary>
        /// Unlike the delivery search, this does not filter on completion. The break keeps a leg
        /// with several arrival actions from being listed twice.
        /// </summary>
        List<ILeg> FindMatchingPickupLegs(string orderNumber)
        {
            List<ILeg> matchingLegs = new List<ILeg>();

            foreach (ILeg leg in this.Job)
            {
                foreach (ILegAction action in leg)
                {
                    if (action.LegActionType == LegActionTypes.ItemsArrive)
                    {
                        if (string.IsNullOrEmpty(orderNumber) || orderNumber.Equals(leg.OrderNumber))
						{
							matchingLegs.Add(leg);
							break;
						}
                    }
                }
            }

            return matchingLegs;
        }

        /// <summary>
        /// Raises all five events in a fixed order: questions, delay, reject, customers, items.
        /// </summary>
        void SafeAllListsUpdated()
        {
            SafeQuestionListUpdated();
            SafeDelayListUpdated();
            SafeRejectListUpdated();
            SafeCustomerListUpdated();
            SafeItemListUpdated();
        }

        /// <summary>
        /// The null check lets these raise methods run when nothing has subscribed, without a
        /// NullReferenceException.
        /// </summary>
        void SafeQuestionListUpdated()
        {
            if (OnQuestionListUpdated != null)
            {
                OnQuestionListUpdated(this);
            }
        }

        void SafeDelayListUpdated()
        {
            if (OnDelayListUpdated != null)
            {
                OnDelayListUpdated(this);
            }
        }

        void SafeRejectListUpdated()
        {
            if (OnRejectListUpdated != null)
            {
                OnRejectListUpdated(this);
            }
        }

        void SafeCustomerListUpdated()
        {
            if (OnCustomerListUpdated != null)
            {
                OnCustomerListUpdated(this);
            }
        }

        void SafeItemListUpdated()
        {
            if (OnItemListUpdated != null)
            {
                OnItemListUpdated(this);
            }
        }
    }
}
