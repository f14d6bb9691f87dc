/*
 * Drives the screen listing a leg's delivery or pickup items, where the driver records actual
 * quantities and adds items. Intialise pairs each planned load with its recorded load into
 * DeliveryItem rows and reads a profile flag that every row's SecondLine uses. AskSingleQuestion
 * sends a numbered question to the shared QuestionsViewModel, and SingleQuestionAnswered turns the
 * answer back into a change: a new count, a new list item or an ad hoc item. After any answer the
 * leg's total weight is recalculated. The selected job and leg come from a JobsViewModel held in a
 * static field, so Intialise must run before rows are built or items added.
 */
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Sys.Services;
using System.Collections.Generic;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class DeliveryItemsViewModel : ViewModelBase
    {
        public enum DeliveryItemQuestions
        {
            None,
            DeliveryItemQuantity,
            AddNewDeliveryItem,
            AddAdhocItem
        }

        /// <summary>
        /// Planned items for the leg; Intialise pairs them with the completed action's items by
        /// position.
        /// </summary>
        private ItemsLegAction _currentAction;
        /// <summary>
        /// Holds what the driver actually records; new items and the total weight are written into
        /// it.
        /// </summary>
        private ItemsCompletedLegAction _completedAction;

        /// <summary>
        /// Static, so every instance and every DeliveryItem shares one JobsViewModel. It is
        /// resolved only once, on the first Intialise.
        /// </summary>
        private static JobsViewModel _jobsViewModel;

        private List<DeliveryItem> _items;
        /// <summary>
        /// Static and overwritten on each Intialise from the current profile; read by every
        /// DeliveryItem's SecondLine.
        /// </summary>
        public static bool HideItemRef = false;

        public DeliveryItem _newDeliverItem;

        /// <summary>
        /// Only the Pickup leg action type counts as a pickup; every other type is treated as a
        /// delivery in titles, prompts and item filtering.
        /// </summary>
        public bool IsPickup
        {
            get
            {
                if (_currentAction.LegActionType == LegActionTypes.Pickup)
                {
                    return true;
                }

                return false;
            }
        }

        public List<DeliveryItem> Items
        {
            get { return _items; }
        }

        /// <summary>
        /// A completed leg is always read-only, whatever its status; otherwise actuals show once
        /// the leg is started (EnRoute), or once the action's skip flags let it pass arrive and start.
        /// </summary>
        public ShowActualsEnum ShowActuals
        {
            get
            {
                if (_jobsViewModel.SelectedLeg.IsLegComplete)
                    return ShowActualsEnum.ReadOnly;

                switch (_jobsViewModel.SelectedLeg.Status)
                {
                    case LegStatus.NotArrived:
                    case LegStatus.Changed:
                        if (_currentAction.SkipArrive && _currentAction.SkipStart)
                            return ShowActualsEnum.Yes;
                        break;
                    case LegStatus.Loading:
                        if (_currentAction.SkipStart)
                            return ShowActualsEnum.Yes;
                        break;
                    case LegStatus.EnRoute:
                        return ShowActualsEnum.Yes;
                }

                // Loading without SkipStart, NotArrived or Changed without both skip flags, and
                // any other status all hide actuals.
                return ShowActualsEnum.No;
            }
        }

        public DeliveryItem SelectedDeliveryItem { get; set; }
        public DeliveryItemQuestions QuestionToAsk { get; set; }

        public DeliveryItemsViewModel()
        {
            _items = new List<DeliveryItem>();
        }

        /// <summary>
        /// The completed action must hold at least as many items as the planned action, because
        /// item i of each is paired by index. Example: 3 planned and 5 completed give 3 paired
        /// rows, then 2 rows with no planned item for extras added on the device.
        /// </summary>
        public void Intialise(ItemsLegAction action, ItemsCompletedLegAction completedAction)
        {
            _currentAction = action;
            _completedAction = completedAction;

            if (_jobsViewModel == null)
                _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();

            // Rebuilt on every call, so calling Intialise again drops any earlier rows.
            _items = new List<DeliveryItem>();
            var itemIndex = 0;
            foreach (var action1 in _currentAction.Items)
            {
                _items.Add(new DeliveryItem(action1, _completedAction.Items[itemIndex]));
                itemIndex++;
            }

            // itemIndex now equals the planned count, so this loop only picks up completed items
            // that have no planned partner.
            for (var i = itemIndex; i < _completedAction.Items.Count; i++)
            {
                _items.Add(new DeliveryItem(null, _completedAction.Items[i]));
            }

            var profileService = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
            HideItemRef = profileService.GetOverrideBool("HideItemRef", false);
        }

        /// <summary>
        /// Records a new item as one unit under the given list id. It adds it both to the completed
        /// action, which is what gets kept, and to the displayed rows with no planned item, then
        /// raises "NewItemAdded" so the view can refresh.
        /// </summary>
        public void AddNewItem(ListId listId, IListItem item)
        {
            var newItem = new PalletLoad
            {
                Count = 1,
                PalletListId = listId,
                PalletType = item.ItemId,
                Name = item.Name
            };
            // Only list entries with a positive id are cast to PalletTypeItem to copy a weight. Ad
            // hoc items use id -1 and keep PalletLoad's default weight.
            if (item.ItemId > 0)
            {
                newItem.Weight = ((PalletTypeItem)item).Weight;
            }
            _completedAction.Items.Add(newItem);
            _items.Add(new DeliveryItem(null, newItem));
            OnPropertyChanged("NewItemAdded");
        }

        /// <summary>
        /// Sums count times weight over the completed items only; planned items do not count.
        /// Example: 2 items weighing 10 and 3 weighing 5 give a total of 35.
        /// </summary>
        public void UpdateTotalWeight()
        {
            var totalWeight = 0;
            foreach (var loadedItem in _completedAction.Items)
            {
                totalWeight += (loadedItem.Count * loadedItem.Weight);
            }

            _completedAction.TotalWeight = totalWeight;
        }

        /// <summary>
        /// Counts the "New Item" entry too, so this is true whenever the job allows ad hoc items,
        /// even if no listed item qualifies.
        /// </summary>
        public bool AnyDeliveryPickupItems()
        {
            var itemsToShow = GetDeliveryPickupItems();
            if (itemsToShow != null && itemsToShow.ListItems.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears any pending follow-up question first; SingleQuestionAnswered may set a new one.
        /// </summary>
        public void AskSingleQuestion(DeliveryItemQuestions questionType)
        {
            QuestionToAsk = DeliveryItemQuestions.None;

            QuestionItem question = null;
            string title = null;
            string questionText = null;
            // Never assigned below, so questions carry no extra validation callback.
            OnAdditionalValidationRequired onValidation = null;
            QuestionList standaloneQuestionList = null;
            bool hideDecimalPoint = false;

            switch (questionType)
            {
                case DeliveryItemQuestions.DeliveryItemQuantity:
                    if (IsPickup)
                    {
                        title = "Total Quantity Picked Up";

                        // The definition name is checked after the planned name, so when both
                        // exist the definition's name wins. The "Unknown" text is used only when
                        // neither gives a name.
                        if (!string.IsNullOrEmpty(SelectedDeliveryItem.Name))
                            questionText = string.Format("Please enter the {0} quantity picked up", SelectedDeliveryItem.Name);

                        if (SelectedDeliveryItem.ItemDefinition != null)
                            questionText = string.Format("Please enter the {0} quantity picked up", SelectedDeliveryItem.ItemDefinition.Name);

                        if (string.IsNullOrEmpty(questionText))
                            questionText = "Please enter the Unknown quantity picked up";
                    }
                    else
                    {
                        title = "Total Quantity Delivered";

                        if (!string.IsNullOrEmpty(SelectedDeliveryItem.Name))
                            questionText = string.Format("Please enter the {0} quantity delivered", SelectedDeliveryItem.Name);

                        if (SelectedDeliveryItem.ItemDefinition != null)
                            questionText = string.Format("Please enter the {0} quantity delivered", SelectedDeliveryItem.ItemDefinition.Name);

                        if (string.IsNullOrEmpty(questionText))
                            questionText = "Please enter the Unknown quantity delivered";
                    }

                    // The enum value is used as the question id, and SingleQuestionAnswered casts
                    // it back to pick the handler. HideDecimalPoint keeps the number entry to
                    // whole counts for int.Parse.
                    question = new QuestionItem((int)questionType, questionText, QuestionTypes.QuestionTypeNumber);
                    hideDecimalPoint = true;
                    break;
                case DeliveryItemQuestions.AddNewDeliveryItem:
                    if (IsPickup)
                    {
                        title = "Add Pickup Item";
                        questionText = "Please add pickup item";
                    }
                    else
                    {
                        title = "Add Delivery Item";
                        questionText = "Please add delivery item";
                    }
                    question = new QuestionItem((int)questionType, questionText, QuestionTypes.QuestionTypeList);
                    // The list holds only items that may be added now; see GetDeliveryPickupItems.
                    standaloneQuestionList = GetDeliveryPickupItems();
                    break;
                case DeliveryItemQuestions.AddAdhocItem:
                    // No title is set for this question, so QuestionTitle stays null.
                    question = new QuestionItem((int)questionType, "Please enter the item name", QuestionTypes.QuestionTypeText);
                    break;
            }

            if (question != null)
            {
                var qTag = new QuestionTag(question)
                               {
                                   QuestionTitle = title,
                                   AdditionalValidationRequired = onValidation,
                                   StandaloneQuestionList = standaloneQuestionList,
                                   HideDecimalPoint = hideDecimalPoint
                               };

                var questionVM = ServiceContainer.Resolve<QuestionsViewModel>();
                questionVM.AnswerSingleQuestion(qTag, SingleQuestionAnswered);
            }
        }

        private void SingleQuestionAnswered(Answer answer)
        {
            // Relies on the id assigned in AskSingleQuestion being an enum value.
            var questionType = (DeliveryItemQuestions)answer.QuestionId;
            switch (questionType)
            {
                case DeliveryItemQuestions.DeliveryItemQuantity:
                    // The answer must parse as an integer. It is written straight into the
                    // completed load, so the total weight below picks it up.
                    SelectedDeliveryItem.ActualCount = int.Parse(answer.QuestionAnswer);
                    break;
                case DeliveryItemQuestions.AddNewDeliveryItem:
                    var deliveryJob = _jobsViewModel.SelectedJob as ShellDeliveryJob;
                    var itemList = deliveryJob.GetItemsList(deliveryJob.ItemListId);
                    // The answer is the chosen list item's id. Zero or below, such as the -1 "New
                    // Item" entry, does not add anything; it queues an AddAdhocItem question
                    // through QuestionToAsk.
                    var itemId = int.Parse(answer.QuestionAnswer);
                    if (itemId > 0)
                    {
                        if (itemList != null)
                        {
                            AddNewItem(deliveryJob.ItemListId, itemList[itemId]);
                        }
                    }
                    else
                    {
                        QuestionToAsk = DeliveryItemQuestions.AddAdhocItem;
                    }
                    break;
                case DeliveryItemQuestions.AddAdhocItem:
                    // A typed name becomes a -1 list item under list id (-1, -1), which AddNewItem
                    // then stores without a weight.
                    AddNewItem(new ListId(-1, -1), new ListItem(-1, answer.QuestionAnswer));
                    break;
            }

            // Runs after every answer, including the one that only queues the ad hoc question.
            UpdateTotalWeight();
        }

        /// <summary>
        /// Builds the item choices. Items already on the selected leg are skipped. A pickup offers
        /// every remaining listed item, while a delivery offers only items the job says are on the
        /// vehicle. A "New Item" entry with id -1 is added when the job allows ad hoc items.
        /// </summary>
        private QuestionList GetDeliveryPickupItems()
        {
            var itemsToShow = new QuestionList();
            try
            {
                var deliveryJob = _jobsViewModel.SelectedJob as ShellDeliveryJob;
                var itemList = deliveryJob.GetItemsList(deliveryJob.ItemListId);
                if (itemList != null)
                {
                    foreach (IListItem item in itemList)
                    {
                        if (deliveryJob.IsItemOnLeg(_jobsViewModel.SelectedLeg, item.ItemId)) continue;
                        if (IsPickup || deliveryJob.IsItemOnVehicle(item.ItemId))
                        {
                            itemsToShow.ListItems.Add(new ListItem(item.ItemId, item.Name));
                        }
                    }
                }

                if (deliveryJob.DriverAdhocItems)
                {
                    itemsToShow.ListItems.Add(new ListItem(-1, "New Item"));
                }

                return itemsToShow;
            }
            catch
            {
                return itemsToShow;
            }
        }

        /// <summary>
        /// One displayed row pairing a planned load, which may be null for items added on the
        /// device, with the recorded load. The item definition is looked up once, when the row is
        /// built.
        /// </summary>
        public class DeliveryItem
        {
            private PalletLoad _dispatchItem;
            private PalletLoad _actualItem;
            private IListItem _itemDefinition;

            /// <summary>
            /// The planned count; 0 for rows with no planned item.
            /// </summary>
            public int Count
            {
                get { return _dispatchItem != null ? _dispatchItem.Count : 0; }
            }

            public int ActualCount
            {
                get { return _actualItem != null ? _actualItem.Count : 0; }
                set { _actualItem.Count = value; }
            }

            /// <summary>
            /// Name comes from the planned load, then the recorded load, then the item definition,
            /// else "Unknown". The unit type comes only from the planned load and is placed
            /// straight after the planned count. Example: count 4, unit "kg", name "Flour" gives
            /// "4kg Flour". An ad hoc item named "Crate" gives "0 Crate".
            /// </summary>
            public string FirstLine
            {
                get
                {
                    var name = string.Empty;
                    if (_dispatchItem != null && !string.IsNullOrEmpty(_dispatchItem.Name))
                        name = _dispatchItem.Name;
                    else if (_actualItem != null && !string.IsNullOrEmpty(_actualItem.Name))
                        name = _actualItem.Name;

                    if (_itemDefinition != null && string.IsNullOrEmpty(name))
                        name = _itemDefinition.Name;

                    if (string.IsNullOrEmpty(name))
                        name = "Unknown";

                    var unitType = string.Empty;
                    if (_dispatchItem != null && !string.IsNullOrEmpty(_dispatchItem.ItemUnitType))
                        unitType = _dispatchItem.ItemUnitType;

                    return string.Format("{0}{2} {1}", Count, name, unitType);
                }
            }

            /// <summary>
            /// Uses only the planned load, so rows added on the device show an empty second line.
            /// When HideItemRef is set, the reference is never shown, only the dimensions.
            /// </summary>
            public string SecondLine
            {
                get
                {
                    if (_dispatchItem != null)
                    {
                        if (HideItemRef)
                        {
                            if (!string.IsNullOrEmpty(_dispatchItem.Dimensions))
                                return string.Format("Dimensions: {0}", _dispatchItem.Dimensions);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(_dispatchItem.Ref) && !string.IsNullOrEmpty(_dispatchItem.Dimensions))
                                return string.Format("Ref: {0}, Dimensions: {1}", _dispatchItem.Ref, _dispatchItem.Dimensions);
                            if (!string.IsNullOrEmpty(_dispatchItem.Ref))
                                return string.Format("Ref: {0}", _dispatchItem.Ref);
                            if (!string.IsNullOrEmpty(_dispatchItem.Dimensions))
                                return string.Format("Dimensions: {0}", _dispatchItem.Dimensions);
                        }                        
                    }

                    return string.Empty;
                }
            }

            public string Notes
            {
                get
                {
                    if (_dispatchItem != null && !string.IsNullOrEmpty(_dispatchItem.Notes))
                        return string.Format("Notes - {0}", _dispatchItem.Notes);
                    return string.Empty;
                }
            }

            /// <summary>
            /// Unlike FirstLine, this uses only the planned name, with no fallback;
            /// AskSingleQuestion handles the empty case itself.
            /// </summary>
            public string Name
            {
                get
                {
                    if (_dispatchItem != null && !string.IsNullOrEmpty(_dispatchItem.Name))
                        return _dispatchItem.Name;
                    return string.Empty;
                }
            }

            public IListItem ItemDefinition
            {
                get { return _itemDefinition; }
            }

            public DeliveryItem(PalletLoad originalItem, PalletLoad actualItem)
            {
                _dispatchItem = originalItem;
                _actualItem = actualItem;
                _itemDefinition = FindItemDescription();
            }

            /// <summary>
            /// Looks up the definition through the selected job, using the planned load when there
            /// is one and the recorded load otherwise. It returns null when the selected job is not
            /// a ShellDeliveryJob.
            /// </summary>
            private IListItem FindItemDescription()
            {
                var deliveryJob = _jobsViewModel.SelectedJob as ShellDeliveryJob;
                if (deliveryJob != null)
                {
                    if (_dispatchItem != null)
                        return deliveryJob.FindItemDefinition(_dispatchItem);
                    return deliveryJob.FindItemDefinition(_actualItem);
                }

                return null;
            }
        }
    }
}
