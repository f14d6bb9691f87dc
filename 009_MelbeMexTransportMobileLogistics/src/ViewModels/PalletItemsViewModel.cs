/*
 * Builds the data for the pallet screens from the selected leg of a job. On construction, and
 * whenever the jobs view model reports a new SelectedLeg, Initialise walks the leg's actions and
 * wraps each pickup, delivery, exchange and question action, paired with its completed action,
 * into PalletOrder objects. Each PalletOrder holds PalletItem entries that group loads by pallet
 * type and notes. The view drives everything after that: it asks single questions through the
 * questions view model, and SingleQuestionAnswered writes reject counts, pickup counts or new
 * items back into the completed actions' PalletLoad objects before raising OnQuestionAnswered. The
 * jobs view model and the hide flags are static, so the nested classes read the same values as the
 * outer class.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.PartsCollection;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class PalletItemsViewModel : ViewModelBase
    {
        //Services
        private static JobsViewModel _jobsViewModel;
        /// <summary>
        /// Resolved on first use by AddNewItem or GetAddingItems, then shared by every instance
        /// because the field is static.
        /// </summary>
        private static QuestionsViewModel _questionsViewModel;

        //Variables

        List<PalletOrder> _orders;

        /// <summary>
        /// A delivery action with exchange pallets gets a second PalletOrder of type Exchange here,
        /// kept apart from the main orders.
        /// </summary>
        List<PalletOrder> _exchangeOrders;

        /// <summary>
        /// The leg's PalletQuestions action. If a leg holds several, the last one Initialise meets
        /// wins, and the field is null when there is none.
        /// </summary>
        PalletsQuestionAction _questionAction;

        /// <summary>
        /// Completed counterpart of the question action, looked up by the same action id.
        /// </summary>
        PalletsQuestionCompletedAction _questionCompletedAction;

        /// <summary>
        /// Set by StartRejectWholeOrder. Null means the rejection applies to every main order in
        /// the leg.
        /// </summary>
        PalletOrder _rejectOrder;

        /// <summary>
        /// The answer set the current reject flow fills in. It is taken from the chosen order or
        /// item, or created fresh for a whole-leg rejection.
        /// </summary>
        AnsweredQuestions _rejectedAnswers;

        PalletItem _rejectItem;

        PickupItemsScreen _pickupItemsScreenType;

        /// <summary>
        /// Read from profile overrides on every Initialise and consulted by PalletItem.SecondLine
        /// and Notes. Being static, they apply to every instance at once.
        /// </summary>
        public static bool HideItemRef;
        public static bool HideItemNotes;

        public PalletsQuestionAction QuestionAction
        {
            get { return _questionAction; }
        }

        public PalletsQuestionCompletedAction QuestionCompletedAction
        {
            get { return _questionCompletedAction; }
        }

        /// <summary>
        /// Evaluated live against the jobs view model, so it follows leg changes without waiting
        /// for Initialise.
        /// </summary>
        public bool IsPickup
        {
            get { return _jobsViewModel.SelectedLeg.LegType == LegTypes.Collection; }
        }

        public List<PalletOrder> Orders
        {
            get { return _orders; }
        }

        /// <summary>
        /// Exposes the exchange orders built by Initialise, under the name as it stands.
        /// </summary>
        public List<PalletOrder> ExcahngeOrders
        {
            get { return _exchangeOrders; }
        }

        public PalletOrder RejectOrder
        {
            get { return _rejectOrder; }
        }

        public PalletItem RejectItem
        {
            get { return _rejectItem; }
        }

        public AnsweredQuestions RejectedAnswers
        {
            get { return _rejectedAnswers; }
        }

        public bool ShowExchange { get; set; }

        public PickupItemsScreen PickupItemsScreenType
        {
            get { return _pickupItemsScreenType; }
            // Choosing Returns builds the Return order from the leg's first PalletDelivery action
            // and prepares the empties answer set. Any other value is only stored and announced.
            set
            {
                _pickupItemsScreenType = value;
                if (_pickupItemsScreenType == PickupItemsScreen.Returns)
                {
                    var leg = _jobsViewModel.SelectedLeg;
                    foreach (var action in leg)
                    {
                        if (action.LegActionType == LegActionTypes.PalletDelivery)
                        {
                            var deliveryAction = action as PalletsDeliveryAction;
                            // A Return order starts with no planned loads, so each entry in the
                            // completed action's ReturnedPallets becomes an actual-only
                            // PalletItem.
                            _returnsOrder = new PalletOrder(deliveryAction,                                
                                leg.GetCompletedLegActionWithId(action.LegActionId) as PalletsDeliveryCompletedAction, PalletOrderTypes.Return);

                            var shellPalletJob = (ShellPalletJob)_jobsViewModel.SelectedJob;
                            // An empties question list is used only when its id is set and
                            // positive. Otherwise EmptiesAnswers is cleared, so no empties
                            // questions are attached to the completed action.
                            if (shellPalletJob.EmptiesItemsQuestionListId != null && shellPalletJob.EmptiesItemsQuestionListId.Id > 0)
                            {
                                EmptiesAnswers = new AnsweredQuestions();
                                EmptiesAnswers.QuestionListId =
                                    ServiceContainer.Resolve<QuestionsViewModel>()
                                        .ListModel.GetListNoDownload(shellPalletJob.EmptiesItemsQuestionListId).Id;
                            }
                            else
                            {
                                EmptiesAnswers = null;
                            }
                            ((PalletsDeliveryCompletedAction)leg.GetCompletedLegActionWithId(action.LegActionId)).EmptyAnswers = EmptiesAnswers;

                            // By this point the answer set, or null, is already stored on the
                            // completed delivery action, so answers given later travel with that
                            // action.
                            OnPropertyChanged("PickupItemsScreenType");
                            // Only the first PalletDelivery action is used. The early return also
                            // keeps the notification below from firing a second time.
                            return;
                        }
                    }

                }
                // Reached when the screen is not Returns or the leg has no PalletDelivery action.
                // In that case ReturnsOrder keeps its previous value.
                OnPropertyChanged("PickupItemsScreenType");
            }
        }

        /// <summary>
        /// Built only by the PickupItemsScreenType setter. AddNewItem on the Returns screen adds to
        /// it, so the screen must be set first.
        /// </summary>
        PalletOrder _returnsOrder;

        public PalletOrder ReturnsOrder
        {
            get { return _returnsOrder; }
        }

        public AnsweredQuestions OutOfSequenceAnswers { get; set; }
        public AnsweredQuestions DelayReasonAnswers { get; set; }
        public AnsweredQuestions EmptiesAnswers { get; set; }

        /// <summary>
        /// Index into RejectItem.ActualItems that the Reject question reads. It is reset to -1 once
        /// the answer is applied.
        /// </summary>
        public int SelectedRejectedItemsIndex { get; set; }

        /// <summary>
        /// Together with SelectedPickupItem, picks the load that the Pickup question updates. Both
        /// are cleared when the answer arrives.
        /// </summary>
        public int SelectedPickupItemsIndex { get; set; }

        public PalletItem SelectedPickupItem { get; set; }

        public int LastScrollerYPosition { get; set; }

        /// <summary>
        /// The handler is attached before the first Initialise, so every later SelectedLeg change
        /// rebuilds the orders.
        /// </summary>
        public PalletItemsViewModel()
        {
            _orders = new List<PalletOrder>();

            _exchangeOrders = new List<PalletOrder>();

            _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
            _jobsViewModel.PropertyChanged += JobsViewModelPropertyChanged;


            Initialise();
        }

        void JobsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only a leg change triggers a rebuild; other notifications from the jobs view model
            // are ignored. A rebuild replaces the order lists, so PalletOrder objects the view
            // still holds no longer appear in Orders.
            if (args.PropertyName.Equals("SelectedLeg"))
            {
                Initialise();
            }
        }

        void Initialise()
        {
            // A null leg leaves every list empty and the question action null.
            var leg = _jobsViewModel.SelectedLeg;

            _orders = new List<PalletOrder>();

            _exchangeOrders = new List<PalletOrder>();

            //This is opimistic but some times they do deliverys on a number of properties
            _deliveredPallets = new List<PalletLoad>();
            // Reset so that UpdateDeliveredItems has nothing to add unless this leg contains a
            // delivery action with no pallets.
            _compDeliveredPallets = new List<PalletLoad>();
            _compDeliveredAction = null;
            _questionAction = null;
            _questionCompletedAction = null;

            // Only the first delivery action without pallets is filled from the truck's load.
            // Later empty ones contribute only their exchange pallets.
            bool returnsCollected = false;

            //Get additional stuff
            var profile = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
            // Both flags default to false when the profile has no override.
            HideItemRef = profile.GetOverrideBool("HideItemRef", false);
            HideItemNotes = profile.GetOverrideBool("HidePalletItemNotes", false);

            if (leg != null)
            {
                foreach (var action in leg)
                {
                    // Actions are matched by type and paired with the completed action that has
                    // the same id.
                    if (action.LegActionType == LegActionTypes.Collection)
                    {
                        var palletAction = action as PalletsPickupAction;
                        _orders.Add(new PalletOrder(palletAction,
                            leg.GetCompletedLegActionWithId(action.LegActionId) as
                                PalletsPickupCompletedAction));
                    }
                    else if (action.LegActionType == LegActionTypes.PalletDelivery)
                    {
                        var deliveryAction = action as PalletsDeliveryAction;

                        // A delivery that lists its own pallets becomes an ordinary Delivery
                        // order.
                        if (deliveryAction.Pallets.Count > 0)
                        {
                            _orders.Add(new PalletOrder(deliveryAction,
                                leg.GetCompletedLegActionWithId(action.LegActionId) as
                                    PalletsDeliveryCompletedAction, PalletOrderTypes.Delivery));
                        }
                        else if (!returnsCollected)
                        {
                            returnsCollected = true;

                            // With no pallets listed, the delivery is filled with whatever the
                            // truck carries, copied from the shell job's loaded items. Nothing is
                            // copied when the job is not a ShellPalletJob.
                            var shell = _jobsViewModel.SelectedJob as ShellPalletJob;

                            _deliveredPallets = new List<PalletLoad>();
                            _compDeliveredPallets = new List<PalletLoad>();
                            if (shell != null)
                            {
                                foreach (var p in shell.ItemsLoadedOnTruck.Values)
                                {
                                    // Each entry yields two separate PalletLoad objects, one for
                                    // the planned side and one for the actual side, so editing
                                    // actual counts leaves the planned figures intact for the
                                    // reject difference. For example, an entry of 12 gives both
                                    // lists a load of 12, and setting the actual to 9 leaves the
                                    // planned 12 unchanged.
                                    _deliveredPallets.Add(new PalletLoad(p.PalletType, p.Count, p.PalletListId) { Name = p.Name });
                                    _compDeliveredPallets.Add(new PalletLoad(p.PalletType, p.Count, p.PalletListId) { Name = p.Name });
                                }
                            }

                            // Kept so UpdateDeliveredItems can later append these copied loads to
                            // the action and its completed pair.
                            _deliveredAction = deliveryAction;
                            _compDeliveredAction =
                                    leg.GetCompletedLegActionWithId(action.LegActionId) as PalletsDeliveryCompletedAction;


                            // Uses the explicit-lists constructor, so the items come from the
                            // copied loads rather than from the action's own empty Pallets list.
                            _orders.Add(new PalletOrder(deliveryAction,
                                _compDeliveredAction, _deliveredPallets, _compDeliveredPallets));
                        }

                        // Independent of the branch above, so one delivery can yield both a main
                        // order and an exchange order.
                        if (deliveryAction.ExchangePallets.Count > 0)
                        {
                            _exchangeOrders.Add(new PalletOrder(deliveryAction,
                                leg.GetCompletedLegActionWithId(action.LegActionId) as
                                    PalletsDeliveryCompletedAction, PalletOrderTypes.Exchange));
                        }
                    }
                    else if (action.LegActionType == LegActionTypes.PalletQuestions)
                    {
                        _questionAction = action as PalletsQuestionAction;
                        _questionCompletedAction = leg.GetCompletedLegActionWithId(action.LegActionId) as PalletsQuestionCompletedAction;
                    }
                }
            }
        }

        /// <summary>
        /// First half of a whole-order rejection. With an order, its answer set (created on first
        /// read) is reused so earlier answers stay. With null, a fresh set bound to the jobs view
        /// model's rejected-reason list is made for the whole leg.
        /// </summary>
        public void StartRejectWholeOrder(PalletOrder order)
        {
            _rejectOrder = order;
            if (_rejectOrder == null)
            {
                _rejectedAnswers = new AnsweredQuestions();
                _rejectedAnswers.QuestionListId = _jobsViewModel.RejectedReasonListId;
            }
            else
            {
                _rejectedAnswers = _rejectOrder.RejectedAnswers;
            }            
        }

        /// <summary>
        /// Second half: applies the answers prepared by StartRejectWholeOrder. With no order
        /// chosen, every main order receives the same AnsweredQuestions instance and has its
        /// completed counts zeroed. Exchange orders are not touched.
        /// </summary>
        public void RejectWholeOrder()
        {
            if (_rejectOrder != null)
            {
                _rejectOrder.RejectWholeOrder(_rejectedAnswers);
            }
            else
            {
                //Reject everything
                foreach (var order in _orders)
                {
                    order.RejectWholeOrder(_rejectedAnswers);
                }
            }
            // Raised under a name that is not a property, as a signal the view can listen for.
            OnPropertyChanged("OrderRejected");
        }

        /// <summary>
        /// Rejection of a single item works on the answer set of its first actual load, which
        /// PalletItem.RejectedAnswers creates on demand.
        /// </summary>
        public void StartRejectPalletItem(PalletItem item)
        {
            _rejectItem = item;
            _rejectedAnswers = _rejectItem.RejectedAnswers;
        }

        /// <summary>
        /// Looks the id up in the shell job's item list, or in the empties list on the Returns
        /// screen, and adds the item to ReturnsOrder. On any other screen, or when the list or id
        /// is not found, nothing changes.
        /// </summary>
        public void AddNewItem(int itemId)
        {
            if (_questionsViewModel == null)
                _questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();

            var shell = _jobsViewModel.SelectedJob as ShellPalletJob; 

            var itemList = _questionsViewModel.ListModel.GetListNoDownload(shell.ItemsListId);
            if (_pickupItemsScreenType == PickupItemsScreen.Returns)
            {
                itemList = _questionsViewModel.ListModel.GetListNoDownload(shell.EmptiesItemsListId);
            }
            if (itemList != null)
            {
                foreach (var item in itemList)
                {
                    if (item.ItemId == itemId)
                    {
                        switch (_pickupItemsScreenType)
                        {                            
                            case PickupItemsScreen.Returns:
                                // The list's own id becomes the new load's PalletListId.
                                _returnsOrder.AddNewItem(itemList.Id, item);
                                OnPropertyChanged("NewItemAdded");
                                return;
                            default:
                                //None of the above            
                                return;
                        }
                    }
                }
            }
        }
        List<PalletLoad> _deliveredPallets;

        List<PalletLoad> _compDeliveredPallets;
        
        PalletsDeliveryCompletedAction _compDeliveredAction;

        PalletsDeliveryAction _deliveredAction;

        /// <summary>
        /// Appends the truck-load copies made by Initialise to the empty delivery action and its
        /// completed pair. Each call appends the same loads again.
        /// </summary>
        public void UpdateDeliveredItems()
        {
            if (_deliveredPallets != null)
            {
                foreach (var palletLoad in _deliveredPallets)
                {
                    _deliveredAction.Pallets.Add(palletLoad);
                }
            }
            if (_compDeliveredPallets != null)
            {
                foreach (var palletLoad in _compDeliveredPallets)
                {
                    _compDeliveredAction.Pallets.Add(palletLoad);                    
                }
            }
        }

        /// <summary>
        /// For every main order, records how far each actual count fell short of its planned count.
        /// Exchange orders are left out.
        /// </summary>
        public void CompleteRejectedItems()
        {
            foreach (PalletOrder order in _orders)
            {
                order.CompleteRejectedItems();
            }
        }

        /// <summary>
        /// Builds one question of the given kind and hands it to the questions view model, with
        /// SingleQuestionAnswered as the callback. Reject and Pickup need their selected item and
        /// index set beforehand, because the prompt reads that load's unit type.
        /// </summary>
        public void AskSingleQuestion(PalletItemsQuestions questionType)
        {
            QuestionItem item = null;
            string title = null;
            string question = null;
            OnAdditionalValidationRequired validator = null;
            QuestionList standaloneQuestionList = null;

            // Set for the two count questions so the entry hides the decimal point. This keeps
            // answers to whole numbers for int.Parse in the callback.
            bool modifyDecimalPoint = false;

            switch (questionType)
            {
                case PalletItemsQuestions.Reject:
                    {
                        title = "REJECTED  ITEMS";
                        // The index picks which merged load the count applies to. For example,
                        // index 1 on an item merged from two loads asks about the second load's
                        // unit type.
                        question = "Please type the number of " + _rejectItem.ActualItems[SelectedRejectedItemsIndex].ItemUnitType + " rejected";
                        item = new QuestionItem(
                            (int)questionType,
                            question,
                            (QuestionTypes)QuestionTypesExt.ShortInt);
                            modifyDecimalPoint = true;
                        break;
                    }
                case PalletItemsQuestions.Pickup:
                    {
                        title = "PICKUP  ITEMS";
                        question = "Please type the number of " + this.SelectedPickupItem.ActualItems[SelectedPickupItemsIndex].ItemUnitType + " picked up";
                        item = new QuestionItem(
                            (int)questionType,
                            question,
                            (QuestionTypes)QuestionTypesExt.ShortInt);
                        modifyDecimalPoint = true;
                        break;
                    }
                case PalletItemsQuestions.AddItem:
                    {
                        title = "ADD  ITEM";
                        question = "Please select the item to add";
                        item = new QuestionItem(
                            (int)questionType,
                            question,
                            (QuestionTypes)QuestionTypesExt.LookupList);
                        // The lookup choices are built at ask time from the same list that
                        // AddNewItem later searches.
                        standaloneQuestionList = GetAddingQuestions();
                        break;
                    }
                case PalletItemsQuestions.ConfirmPalletReturns:
                    {
                        item = new QuestionItem(
                            (int)questionType,
                            "Are there any returns available (collected or not)?",
                            QuestionTypes.YesOrNo);
                        title = "Any Returns";
                        break;
                    }
            }
            // Any other question type leaves item null, so nothing is asked.
            if (item != null)
            {
                var asker = new QuestionTag(item);
                asker.QuestionTitle = title;
                asker.AdditionalValidationRequired = validator;
                asker.StandaloneQuestionList = standaloneQuestionList;
                asker.HideDecimalPoint = modifyDecimalPoint;

                ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(asker, SingleQuestionAnswered, null, null);
            }

        }

        public event OnQuestionAnswer OnQuestionAnswered;

        public delegate void OnQuestionAnswer(PalletItemsQuestions palletQuestion, string answer);

        /// <summary>
        /// Callback for every question asked by AskSingleQuestion. The QuestionId carries the
        /// PalletItemsQuestions value it was created with, and that value selects the branch.
        /// </summary>
        private void SingleQuestionAnswered(Answer answer)
        {
            //It is a good chance to investigate the answer
            PalletItemsQuestions palletQuestion = (PalletItemsQuestions) answer.QuestionId;
            switch (palletQuestion)
            {
                case PalletItemsQuestions.Reject:
                    // The answer is the number rejected. The index is read and cleared before
                    // SetRejectCount runs, so the selection does not linger.
                    int count = int.Parse(answer.QuestionAnswer);
                    var index = this.SelectedRejectedItemsIndex;
                    this.SelectedRejectedItemsIndex = -1;
                    // For example, planned 10 and an answer of 3 make the actual count 7.
                    this.RejectItem.SetRejectCount(index, count);
                    break;
                case PalletItemsQuestions.Pickup:
                    int count2 = int.Parse(answer.QuestionAnswer);
                    var index2 = this.SelectedPickupItemsIndex;
                    // The item and index are copied into locals because the properties are cleared
                    // before the count is written.
                    var item = this.SelectedPickupItem;
                    this.SelectedPickupItemsIndex = -1;
                    this.SelectedPickupItem = null;
                    item.SetActualCount(index2, count2);
                    break;
                case PalletItemsQuestions.AddItem:
                    // The lookup answer is the chosen item's id, which AddNewItem resolves against
                    // the same list the choices came from.
                    int itemId = int.Parse(answer.QuestionAnswer);
                    this.AddNewItem(itemId);
                    break;
                case PalletItemsQuestions.ConfirmPalletReturns:
                    // Y moves to the Returns screen, whose setter builds ReturnsOrder. N ends the
                    // leg directly or, when a pallet transfer is required, asks about that first.
                    // Any other answer is only passed on to listeners.
                    if (answer.QuestionAnswer.Equals("Y"))
                    {                        
                        this.PickupItemsScreenType = PickupItemsScreen.Returns;
                    }
                    else if(answer.QuestionAnswer.Equals("N"))
                    {
                        //Completes the leg                        
                        if (!_jobsViewModel.IsPalletTransferRequired)
                            _jobsViewModel.CompleteSelectedLeg();
                        else
                            _jobsViewModel.QuestionToAsk = JobsViewModel.JobQuestions.ConfirmPalletTransfer;
                    }
                    break;
            }
            // Listeners hear about every answer, after the state changes above have been made.
            if (OnQuestionAnswered != null)
            {
                OnQuestionAnswered((PalletItemsQuestions) answer.QuestionId, answer.QuestionAnswer);
            }
        }

        /// <summary>
        /// Returns the items of the list the add question offers, or an empty list when that list
        /// cannot be found.
        /// </summary>
        List<IListItem> GetAddingItems()
        {
            if (_questionsViewModel == null)
                _questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();

            var shell = _jobsViewModel.SelectedJob as ShellPalletJob;  

            var itemList = _questionsViewModel.ListModel.GetListNoDownload(shell.ItemsListId);
            if (_pickupItemsScreenType == PickupItemsScreen.Returns)
            {
                itemList = _questionsViewModel.ListModel.GetListNoDownload(shell.EmptiesItemsListId);
            }

            List<IListItem> items = new List<IListItem>();
            if (itemList != null)
            {
                foreach (var item in itemList)
                {
                    items.Add(item);
                }
            }
            return items;
        }

        /// <summary>
        /// Copies the id and name of each item into a standalone list. If anything fails along the
        /// way, whatever was copied so far is returned instead of an error.
        /// </summary>
        QuestionList GetAddingQuestions()
        {
            QuestionList list = new QuestionList();
            try
            {
                foreach (var item in GetAddingItems())
                {
                    list.ListItems.Add(new ListItem(item.ItemId, item.Name));
                }
                return list;
            }
            catch
            {
                return list;
            }
        }

        /// <summary>
        /// The values are passed as question ids and cast back in SingleQuestionAnswered, so each
        /// must stay distinct.
        /// </summary>
        public enum PalletItemsQuestions
        {
            Reject = 0,
            Pickup = 1,
            AddItem = 2,
            ConfirmPalletReturns = 3
        }

        /// <summary>
        /// Selects which list of the completed action a PalletOrder reads and writes: Pallets for
        /// Pickup and Delivery, ExchangedPallets for Exchange, ReturnedPallets for Return.
        /// </summary>
        public enum PalletOrderTypes
        {
            Pickup,
            Delivery,
            Exchange,
            Return
        }

        #region PalletOrder

        /// <summary>
        /// Wraps one pickup or delivery action and its completed pair. Each constructor fills only
        /// one of the two pairs, and the getters use the delivery side whenever no pickup action is
        /// set.
        /// </summary>
        public class PalletOrder
        {
            PalletsPickupAction _pickupAction;

            PalletsPickupCompletedAction _pickupCompletedAction;

            PalletsDeliveryAction _deliveryAction;

            PalletsDeliveryCompletedAction _deliveryCompletedAction;

            List<PalletItem> _items;

            PalletOrderTypes _type;

            public List<PalletItem> Items
            {
                get { return _items; }
            }

            /// <summary>
            /// Both arguments must be present, because their Pallets lists are read straight away.
            /// </summary>
            public PalletOrder(PalletsPickupAction pickupAction, PalletsPickupCompletedAction pickupCompletedAction)
            {
            	_pickupAction = pickupAction;
            	_pickupCompletedAction = pickupCompletedAction;

                _items = new List<PalletItem>();

                _type = PalletOrderTypes.Pickup;

                Initialise(_pickupAction.Pallets, _pickupCompletedAction.Pallets);
            }

            public PalletOrder(PalletsDeliveryAction deliveryAction,
                PalletsDeliveryCompletedAction deliveryCompletedAction, PalletOrderTypes orderType)
            {
                _deliveryAction = deliveryAction;
                _deliveryCompletedAction = deliveryCompletedAction;

                _items = new List<PalletItem>();
                _type = orderType;

                // Any other order type leaves the item list empty.
                switch (_type)
                {
                    case PalletOrderTypes.Delivery:
                        Initialise(_deliveryAction.Pallets, _deliveryCompletedAction.Pallets);
                        break;
                    case PalletOrderTypes.Exchange:
                        Initialise(_deliveryAction.ExchangePallets, _deliveryCompletedAction.ExchangedPallets);
                        break;
                    case PalletOrderTypes.Return:
                        // Returns have no planned loads, so every returned pallet becomes an item
                        // through the trailing loop in Initialise.
                        Initialise(new List<PalletLoad>(),  _deliveryCompletedAction.ReturnedPallets);
                        break;
                }
            }

            /// <summary>
            /// Used for the truck-load case, where the planned and actual lists are supplied
            /// directly instead of being read from the actions.
            /// </summary>
            public PalletOrder(PalletsDeliveryAction deliveryAction,
                PalletsDeliveryCompletedAction deliveryCompletedAction, List<PalletLoad> pallets, List<PalletLoad> completedPallets)
            {
                _deliveryAction = deliveryAction;
                _deliveryCompletedAction = deliveryCompletedAction;
                _items = new List<PalletItem>();
                _type = PalletOrderTypes.Delivery;

                Initialise(pallets, completedPallets);
            }

            /// <summary>
            /// Groups planned loads into items by pallet type and notes, pairing each with the
            /// completed load at the same position, so completedPallets needs at least as many
            /// entries as pallets. For example, pallets [A, B, A] with completed [a0, b1, a2] give
            /// two items: A holding loads 0 and 2, and B holding load 1. Completed loads past the
            /// end of pallets have no planned counterpart and become items of their own.
            /// </summary>
            void Initialise(List<PalletLoad> pallets, List<PalletLoad> completedPallets)
            {
                int numLoads = 0;
                foreach (var p in pallets)
                {
                    // Set to true once the load has been merged into an existing item, so no new
                    // item is created for it.
                    bool addNew = false;
                    foreach (var i in _items)
                    {
                        // Every item at this point was built from a planned load, so its
                        // PalletType and NotesRaw come from its first planned load.
                        if (i.PalletType == p.PalletType && i.NotesRaw == p.Notes)
                        {
                            addNew = true;
                            i.Merge(p, completedPallets[numLoads]);
                            break;
                        }
                    }

                    if (!addNew)
                    {
                        _items.Add(new PalletItem(p, completedPallets[numLoads]));
                    }
                    // Advances in step with pallets, so the trailing loop starts at the first
                    // completed load with no planned partner.
                    numLoads++;
                }

                //Deal with returned pallets which are not initialised by
                //Delivery action
                for (int i = numLoads; i < completedPallets.Count; i++)
                {
                    _items.Add(new PalletItem(null, completedPallets[i]));
                }
            }

            /// <summary>
            /// Like Order, CustomData and TotalWeight below, reads from the pickup action when
            /// there is one and otherwise from the delivery action.
            /// </summary>
            public string DivisionName
            {
                get
                {
                    if (_pickupAction != null)
                    {
                        return _pickupAction.DivisionName;
                    }
                    return _deliveryAction.DivisionName;
                }
            }

            public string Order
            {
                get
                {
                    if (_pickupAction != null)
                    {
                        return _pickupAction.ExternalReference;
                    }
                    return _deliveryAction.ExternalReference;
                }
            }

            /// <summary>
            /// Created on first read with the jobs view model's rejected-reason list and stored on
            /// the completed action, so repeated reads return the same set.
            /// </summary>
            public AnsweredQuestions RejectedAnswers
            {
                get
                {
                    if (_pickupCompletedAction != null)
                    {
                        if (_pickupCompletedAction.RejectedAnswers == null)
                        {
                            _pickupCompletedAction.RejectedAnswers = new AnsweredQuestions();
                            _pickupCompletedAction.RejectedAnswers.QuestionListId = _jobsViewModel.RejectedReasonListId;
                        }
                        return _pickupCompletedAction.RejectedAnswers;
                    }

                    if (_deliveryCompletedAction.RejectedAnswers == null)
                    {
                        _deliveryCompletedAction.RejectedAnswers = new AnsweredQuestions();
                        _deliveryCompletedAction.RejectedAnswers.QuestionListId = _jobsViewModel.RejectedReasonListId;
                    }
                    return _deliveryCompletedAction.RejectedAnswers;
                }
            }

            public Dictionary<string, string> CustomData
            {
                get
                {
                    if (_pickupAction != null)
                    {
                        return _pickupAction.CustomData;
                    }
                    return _deliveryAction.CustomData;
                }
            }

            /// <summary>
            /// Taken from the planned action, so it does not change when actual counts are edited.
            /// </summary>
            public int TotalWeight
            {
                get
                {
                    if (_pickupAction != null)
                    {
                        return _pickupAction.TotalWeightKg;
                    }
                    return _deliveryAction.TotalWeightKg;
                }
            }

            /// <summary>
            /// Adds one unit of the chosen item to the completed list that matches this order's
            /// type, together with an actual-only PalletItem for it. Nothing is added when the
            /// completed action is missing. The item must be a PalletTypeItem for its weight to be
            /// read.
            /// </summary>
            public void AddNewItem(ListId listId, IListItem item)
            {
                var palletLoad = new PalletLoad();
                palletLoad.Count = 1;
                palletLoad.PalletListId = listId;
                palletLoad.PalletType = item.ItemId;
                palletLoad.Weight = ((PalletTypeItem)item).Weight;
                
                switch (_type)
                {
                    case PalletOrderTypes.Pickup:
                        //Returns
                        if (_pickupCompletedAction != null)
                        {
                            _pickupCompletedAction.Pallets.Add(palletLoad);
                            _items.Add(new PalletItem(null, palletLoad));
                        }
                        break;
                    case PalletOrderTypes.Delivery:
                        if (_deliveryCompletedAction != null)
                        {
                            _deliveryCompletedAction.Pallets.Add(palletLoad);
                            _items.Add(new PalletItem(null, palletLoad));
                        }
                        break;
                    case PalletOrderTypes.Exchange:
                        if (_deliveryCompletedAction != null)
                        {
                            _deliveryCompletedAction.ExchangedPallets.Add(palletLoad);
                            _items.Add(new PalletItem(null, palletLoad));
                        }
                        break;
                    case PalletOrderTypes.Return:
                        if (_deliveryCompletedAction != null)
                        {
                            _deliveryCompletedAction.ReturnedPallets.Add(palletLoad);
                            _items.Add(new PalletItem(null, palletLoad));
                        }
                        break;
                }
            }

            /// <summary>
            /// Stores the answers and zeroes Count and TotalQuantity of every completed main
            /// pallet. Exchanged and returned lists are left as they are.
            /// </summary>
            public void RejectWholeOrder(AnsweredQuestions rejectAnswers)
            {
                if (_pickupCompletedAction != null)
                {
                    _pickupCompletedAction.RejectedAnswers = rejectAnswers;
                    foreach (var pallets in _pickupCompletedAction.Pallets)
                    {
                        pallets.Count = 0;
                        pallets.TotalQuantity = 0;
                    }
                }
                else if (_deliveryCompletedAction != null)
                {
                    _deliveryCompletedAction.RejectedAnswers = rejectAnswers;
                    foreach (var pallets in _deliveryCompletedAction.Pallets)
                    {
                        pallets.Count = 0;
                        pallets.TotalQuantity = 0;
                    }
                }
            }

            /// <summary>
            /// True once the completed action holds an answer set. Merely reading RejectedAnswers
            /// creates one, after which this reports true.
            /// </summary>
            public bool HasRejectedAnswers
            {
                get
                {
                    if (_pickupCompletedAction != null)
                        return _pickupCompletedAction.RejectedAnswers != null;
                    return _deliveryCompletedAction.RejectedAnswers != null;
                }
            }

            /// <summary>
            /// Rebuilds RejectedPallets from scratch, so repeated calls do not accumulate. For each
            /// planned load the shortfall is the planned count minus the actual count: planned 10
            /// and actual 7 add a load of 3 with the planned unit type. Items without planned loads
            /// are skipped by the loop condition. The completed action must be a delivery one.
            /// </summary>
            public void CompleteRejectedItems()
            {               
                //Assume the action that the pallets and the rejected pallets
                //are stored in the same order
                _deliveryCompletedAction.RejectedPallets.Clear();
                foreach (PalletItem palletItem in _items)
                {
                    for (int i = 0; palletItem.DispatchedItems != null && i < palletItem.DispatchedItems.Count; i++)
                    {
                        // Loads whose planned and actual counts are equal add nothing.
                        if (palletItem.DispatchedItems[i].Count != palletItem.ActualItems[i].Count)
                        {
                            _deliveryCompletedAction.RejectedPallets.Add(
                                new PalletLoad(palletItem.PalletType, palletItem.DispatchedItems[i].Count - palletItem.ActualItems[i].Count,
                                    palletItem.PalletListId) { ItemUnitType = palletItem.DispatchedItems[i].ItemUnitType });
                        }
                    }
                }
            }
        }

        #endregion

        #region PalletItem

        /// <summary>
        /// One line on the screen: one or more planned loads of the same type and notes, merged by
        /// PalletOrder.Initialise and paired index by index with actual loads. The planned list is
        /// null for items added on site or returned. The first load of each list stands for the
        /// item's type, list id, name and notes.
        /// </summary>
        public class PalletItem
        {

            List<PalletLoad> _dispatchItems;

            List<PalletLoad> _actualItems;

            IListItem _itemDefinition;

            /// <summary>
            /// Falls back to the first actual load when nothing was planned.
            /// </summary>
            public int PalletType
            {
                get
                {
                    if (_dispatchItems != null)
                        return _dispatchItems[0].PalletType;
                    return _actualItems[0].PalletType;
                }
            }

            public ListId PalletListId
            {
                get
                {
                    if (_dispatchItems != null)
                        return _dispatchItems[0].PalletListId;
                    return _actualItems[0].PalletListId;
                }
            }

            /// <summary>
            /// Only the first planned load's count, not the sum over merged loads. It is zero when
            /// nothing was planned.
            /// </summary>
            public int Count
            {
                get
                {
                    if (_dispatchItems != null)
                        return _dispatchItems[0].Count;
                    return 0;
                }
            }

            public int ActualCount
            {
                get
                {
                    if (_actualItems != null)
                        return _actualItems[0].Count;
                    return 0;
                }
                set
                {
                    _actualItems[0].Count = value;
                }
            }

            /// <summary>
            /// Sums across every merged planned load, unlike Count. For example, loads of 400 and
            /// 250 give 650.
            /// </summary>
            public int TotalQuantity
            {
                get
                {
                    int totalQuantity = 0;
                    if (_dispatchItems != null)
                    {
                        foreach (PalletLoad pallet in _dispatchItems)
                        {
                            totalQuantity += pallet.TotalQuantity;
                        }
                    }
                    return totalQuantity;
                }
            }

            public int ActualTotalQuantity
            {
                get
                {
                    int totalQuantity = 0;
                    if (_actualItems != null)
                    {
                        foreach (PalletLoad pallet in _actualItems)
                        {
                            totalQuantity += pallet.TotalQuantity;
                        }
                    }
                    return totalQuantity;
                }
            }

            /// <summary>
            /// The name comes from the first planned load, then the item definition, then Unknown.
            /// When the planned total quantity is positive, that total is shown with its TotalUOM;
            /// otherwise the count is shown with the unit type, if any. For example, count 5, unit
            /// type Crates and name Apples give "5 Crates Apples".
            /// </summary>
            public string FirstLine
            {
                get
                {
                    string itemName = string.Empty;
                    if (_dispatchItems != null && !string.IsNullOrEmpty(_dispatchItems[0].Name))
                    {
                        itemName = _dispatchItems[0].Name;
                    }

                    if (_itemDefinition != null && string.IsNullOrEmpty(itemName))
                    {
                        itemName = _itemDefinition.Name;
                    }

                    if (string.IsNullOrEmpty(itemName))
                    {
                        itemName = "Unknown";
                    }

                    int count = Count;
                    int total = TotalQuantity;
                    string unit = string.Empty;

                    if (_dispatchItems != null)
                    {
                        if (total > 0)
                        {
                            count = total;
                            unit = _dispatchItems[0].TotalUOM;
                        }
                        else if (!string.IsNullOrEmpty(_dispatchItems[0].ItemUnitType))
                        {
                            unit = _dispatchItems[0].ItemUnitType;
                        }
                    }

                    if (string.IsNullOrEmpty(unit))
                    {
                        return string.Format("{0} {1}", count, itemName);
                    }

                    return string.Format("{0} {2} {1}", count, itemName, unit);
                }
            }

            /// <summary>
            /// Chooses the text from the first planned load. With HideItemRef set, only the
            /// dimensions are shown; otherwise ref and dimensions together, then either one alone.
            /// Items without planned loads get an empty line.
            /// </summary>
            public string SecondLine
            {
                get
                {
                    if (_dispatchItems != null)
                    {
                        if (HideItemRef)
                        {
                            //false by default
                            //we will show dimensions
                            if (!string.IsNullOrEmpty(_dispatchItems[0].Dimensions))
                            {
                                return string.Format("Dimensions: {0}", _dispatchItems[0].Dimensions);
                            }
                        }
                        else
                        {
                            //we will show item ref and/or dimensions
                            if (!string.IsNullOrEmpty(_dispatchItems[0].Ref) && !string.IsNullOrEmpty(_dispatchItems[0].Dimensions))
                            {
                                return string.Format("Ref: {0}, Dimensions: {1}", _dispatchItems[0].Ref, _dispatchItems[0].Dimensions);
                            }

                            if (!string.IsNullOrEmpty(_dispatchItems[0].Ref))
                            {
                                return string.Format("Ref: {0}", _dispatchItems[0].Ref);
                            }                            
                            
                            if (!string.IsNullOrEmpty(_dispatchItems[0].Dimensions))
                            {
                                return string.Format("Dimensions: {0}", _dispatchItems[0].Dimensions);
                            }
                        }
                    }
                    return string.Empty;
                }
            }

            /// <summary>
            /// Prefixed for display, and blank when HideItemNotes is set. NotesRaw below is the
            /// unformatted value PalletOrder matches on.
            /// </summary>
            public string Notes
            {
                get
                {
                    if (!HideItemNotes)
                    {
                        if (_dispatchItems != null && !string.IsNullOrEmpty(_dispatchItems[0].Notes))
                        {
                            return string.Format("Notes - {0}", _dispatchItems[0].Notes);
                        }
                    }
                    return string.Empty;
                }
            }

            public string NotesRaw
            {
                get
                {
                    if (_dispatchItems != null)
                        return _dispatchItems[0].Notes;
                    return null;
                }
            }

            /// <summary>
            /// One line per planned load that has a unit type, for example "4 Crates" then "2
            /// Boxes" on separate lines. Requires planned loads, since the loop reads the planned
            /// list directly.
            /// </summary>
            public string ItemCounts
            {
                get
                {
                    var sb = new StringBuilder();
                    foreach (PalletLoad pallet in _dispatchItems)
                    {
                        if (!string.IsNullOrEmpty(pallet.ItemUnitType))
                        {
                            if (sb.Length > 0)
                            {
                                sb.AppendLine();
                            }
                            sb.Append(string.Format("{0} {1}", pallet.Count, pallet.ItemUnitType));
                        }
                    }
                    return sb.ToString();
                }
            }

            /// <summary>
            /// Same layout as FirstLine but with actual figures. The choice between total and count
            /// still looks at the planned total, so a planned total of zero shows the actual count
            /// even when the actual total is positive.
            /// </summary>
            public string CompletedFirstLine
            {
                get
                {
                    string itemName = string.Empty;
                    if (_dispatchItems != null && !string.IsNullOrEmpty(_dispatchItems[0].Name))
                    {
                        itemName = _dispatchItems[0].Name;
                    }

                    if (_itemDefinition != null && string.IsNullOrEmpty(itemName))
                    {
                        itemName = _itemDefinition.Name;
                    }

                    if (string.IsNullOrEmpty(itemName))
                    {
                        itemName = "Unknown";
                    }

                    int count = ActualCount;
                    int total = ActualTotalQuantity;
                    string unit = string.Empty;

                    if (_dispatchItems != null)
                    {
                        if (TotalQuantity > 0)
                        {
                            count = total;
                            unit = _dispatchItems[0].TotalUOM;
                        }
                        else if (!string.IsNullOrEmpty(_dispatchItems[0].ItemUnitType))
                        {
                            unit = _dispatchItems[0].ItemUnitType;
                        }
                    }

                    if (string.IsNullOrEmpty(unit))
                    {
                        return string.Format("{0} {1}", count, itemName);
                    }

                    return string.Format("{0} {2} {1}", count, itemName, unit);
                }
            }

            /// <summary>
            /// Unlike ItemCounts, lists every actual load, including ones without a unit type.
            /// </summary>
            public string CompletedItemCounts
            {
                get
                {
                    var sb = new StringBuilder();
                    foreach (PalletLoad pallet in _actualItems)
                    {
                        if (sb.Length > 0)
                        {
                            sb.AppendLine();
                        }
                        sb.Append(string.Format("{0} {1}", pallet.Count, pallet.ItemUnitType));
                    }
                    return sb.ToString();
                }
            }

            public string RejectedFirstLine
            {
                get
                {
                    string itemName = string.Empty;
                    if (_dispatchItems != null && !string.IsNullOrEmpty(_dispatchItems[0].Name))
                    {
                        itemName = _dispatchItems[0].Name;
                    }

                    if (_itemDefinition != null && string.IsNullOrEmpty(itemName))
                    {
                        itemName = _itemDefinition.Name;
                    }

                    if (string.IsNullOrEmpty(itemName))
                    {
                        itemName = "Unknown";
                    }

                    // The count is only the first loads' difference, while the total spans all
                    // merged loads. For example, a planned total of 650 against an actual of 400
                    // shows 250 in TotalUOM; with no planned total, planned count 10 against
                    // actual 7 shows 3.
                    int count = Count - ActualCount;
                    int total = TotalQuantity - ActualTotalQuantity;
                    string unit = string.Empty;

                    if (_dispatchItems != null)
                    {
                        if (TotalQuantity > 0)
                        {
                            count = total;
                            unit = _dispatchItems[0].TotalUOM;
                        }
                        else if (!string.IsNullOrEmpty(_dispatchItems[0].ItemUnitType))
                        {
                            unit = _dispatchItems[0].ItemUnitType;
                        }
                    }

                    if (string.IsNullOrEmpty(unit))
                    {
                        return string.Format("{0} {1}", count, itemName);
                    }

                    return string.Format("{0} {2} {1}", count, itemName, unit);
                }
            }

            /// <summary>
            /// The planned side is optional, but the actual side is always created, so ActualItems
            /// is never null for a constructed item. The item definition is looked up once, from
            /// the job selected at that moment.
            /// </summary>
            public PalletItem(PalletLoad originalItem, PalletLoad actualItem)
            {
                if (originalItem != null)
                {
                    _dispatchItems = new List<PalletLoad>();
                    _dispatchItems.Add(originalItem);
                }

                _actualItems = new List<PalletLoad>();
                _actualItems.Add(actualItem);

                _itemDefinition = FindItemDescription();
            }

            /// <summary>
            /// Uses the first planned load, or the first actual one when nothing was planned.
            /// Returns null when the selected job is not a ShellPalletJob.
            /// </summary>
            public IListItem FindItemDescription()
            {
                ShellPalletJob shellJob = _jobsViewModel.SelectedJob as ShellPalletJob;
                if (shellJob != null)
                {
                    if (_dispatchItems != null)
                        return shellJob.FindItemDefinition(_dispatchItems[0]);
                    return shellJob.FindItemDefinition(_actualItems[0]);
                }
                return null;
            }

            /// <summary>
            /// Called only for items that already have planned loads. It keeps both lists the same
            /// length, so an index refers to matching loads in each.
            /// </summary>
            public void Merge(PalletLoad originalItem, PalletLoad actualItem)
            {
                _dispatchItems.Add(originalItem);
                _actualItems.Add(actualItem);
            }

            /// <summary>
            /// Looks only at the first actual load. Reading RejectedAnswers creates a set there,
            /// after which this reports true.
            /// </summary>
            public bool HasRejectedAnswers
            {
                get
                {
                    return _actualItems[0].RejectedAnswers != null;
                }
            }

            /// <summary>
            /// Created on demand, as in PalletOrder.RejectedAnswers, but per item and stored on its
            /// first actual load.
            /// </summary>
            public AnsweredQuestions RejectedAnswers
            {
                get
                {
                    if (_actualItems != null)
                    {
                        if (_actualItems[0].RejectedAnswers == null)
                        {
                            _actualItems[0].RejectedAnswers = new AnsweredQuestions();
                            _actualItems[0].RejectedAnswers.QuestionListId = _jobsViewModel.RejectedReasonListId;
                        }
                        return _actualItems[0].RejectedAnswers;
                    }                        
                    return null;
                }
            }

            /// <summary>
            /// The loads here come from the completed action's lists or, in the truck-load case,
            /// are appended to them by UpdateDeliveredItems. Changes made through them therefore
            /// land in that action.
            /// </summary>
            public List<PalletLoad> ActualItems
            {
                get { return _actualItems; }
            }

            public List<PalletLoad> DispatchedItems
            {
                get { return _dispatchItems; }
            }

            /// <summary>
            /// Sets the actual side of one load from a rejected count, scaling its quantity by the
            /// planned amount per unit. Integer division truncates: planned 10 units totalling 1005
            /// gives 100 per unit, so rejecting 3 leaves 7 units and 700.
            /// </summary>
            public void SetRejectCount(int index, int rejected)
            {
                int actual = _dispatchItems[index].Count - rejected;
                int weightInGrams = _dispatchItems[index].TotalQuantity / _dispatchItems[index].Count;

                _actualItems[index].TotalQuantity = weightInGrams * actual;
                _actualItems[index].Count = actual;
            }

            /// <summary>
            /// Same scaling for an entered count. Without planned loads the amount per unit is 0,
            /// so the actual total quantity becomes 0 whatever the count. For example, planned 8
            /// totalling 400 with a count of 6 gives 300.
            /// </summary>
            public void SetActualCount(int index, int count)
            {
                int weightInGrams = 0;
                if (_dispatchItems != null)
                {
                    weightInGrams = _dispatchItems[index].TotalQuantity / _dispatchItems[index].Count;
                }
                _actualItems[index].TotalQuantity = weightInGrams * count;
                _actualItems[index].Count = count;
            }

            /// <summary>
            /// Per-load version of RejectedFirstLine. The difference uses total quantity when the
            /// planned total is positive, and otherwise the count when a unit type exists. With
            /// neither, or with no planned loads, the count shown is 0.
            /// </summary>
            public string RejectedFirstLineForLoad(int index)
            {
                string itemName = string.Empty;
                if (_dispatchItems != null && !string.IsNullOrEmpty(_dispatchItems[index].Name))
                {
                    itemName = _dispatchItems[index].Name;
                }

                if (_itemDefinition != null && string.IsNullOrEmpty(itemName))
                {
                    itemName = _itemDefinition.Name;
                }

                if (string.IsNullOrEmpty(itemName))
                {
                    itemName = "Unknown";
                }

                int count = 0;
                string unit = string.Empty;

                if (_dispatchItems != null)
                {
                    if (_dispatchItems[index].TotalQuantity > 0)
                    {
                        count = _dispatchItems[index].TotalQuantity - _actualItems[index].TotalQuantity;
                        unit = _dispatchItems[index].TotalUOM;
                    }
                    else if (!string.IsNullOrEmpty(_dispatchItems[index].ItemUnitType))
                    {
                        count = _dispatchItems[index].Count - _actualItems[index].Count;
                        unit = _dispatchItems[index].ItemUnitType;
                    }
                }

                if (string.IsNullOrEmpty(unit))
                {
                    return string.Format("{0} {1}", count, itemName);
                }

                return string.Format("{0} {2} {1}", count, itemName, unit);
            }
        }
        #endregion

    }
}
