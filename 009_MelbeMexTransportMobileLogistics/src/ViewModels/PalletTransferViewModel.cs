/*
 * Builds a pallet transfer record for the selected job leg by asking one question at a time.
 * StartNewPalletTransfer loads the customer, account, vendor and client lists and resets
 * TransferAction. AskSingleQuestion then hands one prompt to QuestionsViewModel, and its callback
 * SingleQuestionAnswered writes the answer into TransferAction, SelectedBookingRef or
 * SelectedPallet before raising OnQuestionAnswered. ValidatePalletTransfer reports the first
 * missing field, and CreateNewPalletTransfer attaches the finished action to the selected leg.
 * That last step needs _jobsModel, which is only set while the logistics state is Running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class PalletTransferViewModel : ViewModelBase
    {
        #region question types
        /// <summary>
        /// Each value is also the question id given to QuestionItem and read back from
        /// Answer.QuestionId in SingleQuestionAnswered, so the values must stay distinct and
        /// stable; None (-1) means no question is pending.
        /// </summary>
        public enum PalletTransferQuestions
        {
            None = -1,
            Docket = 0,
            TransferType,
            Sender,
            SenderAccount,
            Receiver,
            ReceiverAccount,
            BookingRef,
            Vendor,
            Pallet,
            PalletQuantity,
            CreateAnotherTransfer,
        }

        #endregion

        #region enums for view

        public enum PalletTransferView
        {
            PalletTransfer,
            BookingRef,
            Pallet,
        }
        #endregion

        /// <summary>
        /// Item id of the extra client entry put at the top of the sender and receiver lists;
        /// SingleQuestionAnswered checks for it to use the job's client list and key instead of a
        /// customer item, so it must differ from every ItemId in the customer list.
        /// </summary>
        private static int CLIENT_ID = -2;

        #region fields for question flow

        LogisticsViewModel _logisticsViewModel;
        JobsViewModel _jobsViewModel;
        /// <summary>
        /// Null unless the logistics state is Running; CreateNewPalletTransfer reads NewJobItemId
        /// from it.
        /// </summary>
        JobsModel _jobsModel;
        /// <summary>
        /// True when the job's client list is the customer list itself; the client entry is then
        /// not added again, so it does not show up twice in the sender and receiver choices.
        /// </summary>
        bool _clientInCustomerList;

        #endregion

        /// <summary>
        /// The record being filled in; null until StartNewPalletTransfer runs, and replaced each
        /// time it runs.
        /// </summary>
        public PalletTransferCompletedAction TransferAction { get; set; }

        public PalletTransferQuestions QuestionToAsk { get; set; }

        public int LastScrollerYPosition { get; set; }

        public IList CustomerList { get; set; }

        public IList AccountList { get; set; }

        public IList VendorList { get; set; }

        public string Client { get; set; }

        /// <summary>
        /// Set when the sender is the job's client, either chosen directly or matched by unique
        /// key; it makes the sender account question a pick from AccountList instead of free text.
        /// </summary>
        public bool SenderUsingClient { get; set; }

        public bool RecieverUsingClient { get; set; }

        /// <summary>
        /// Resolved through GetListName on every read, so it gives "Unknown" until a sender with a
        /// known key is set, for example while SenderUniqueKey is still -1.
        /// </summary>
        public string SenderName
        {
            get
            {
                return GetListName(TransferAction.SenderListId, TransferAction.SenderUniqueKey);
            }
        }

        public string ReceiverName
        {
            get
            {
                return GetListName(TransferAction.ReceiverListId, TransferAction.ReceiverUniqueKey);
            }
        }

        public PalletTransferView View { get; set; }

        public PalletTransferBookingRef SelectedBookingRef { get; set; }

        public PalletTransferPallet SelectedPallet { get; set; }

        /// <summary>
        /// Reads SelectedBookingRef without a null check, so a booking ref must be selected before
        /// this is bound.
        /// </summary>
        public string SelectedBookingVendorName
        {
            get
            {
                return GetListName(SelectedBookingRef.VendorListId, SelectedBookingRef.VendorUniqueKey);
            }
        }

        /// <summary>
        /// Raised at the end of SingleQuestionAnswered, after the answer has been stored, with the
        /// question id and the raw answer string.
        /// </summary>
        public delegate void OnQuestionAnswer(PalletTransferQuestions palletQuestion, string answer);

        public event OnQuestionAnswer OnQuestionAnswered;

        /// <summary>
        /// Subscribing to PropertyChanged keeps _jobsModel in step with the logistics state; the
        /// direct call to InitialiseModel covers the state already current at construction.
        /// </summary>
        public PalletTransferViewModel()
        {
            QuestionToAsk = PalletTransferQuestions.None;
            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += new PropertyChangedEventHandler(LogisticsViewModelPropertyChanged);
            _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
            InitialiseModel();
        }

        /// <summary>
        /// The selected job must be a ShellPalletJob, because the cast is unchecked. The lists are
        /// fetched with GetListNoDownload, so they hold whatever is already local.
        /// </summary>
        public void StartNewPalletTransfer()
        {
            QuestionToAsk = PalletTransferQuestions.None;
            ShellPalletJob job = (ShellPalletJob)(_jobsViewModel.SelectedJob);

            IListModel listModel = _logisticsViewModel.Logistics.ListModel;

            CustomerList = listModel.GetListNoDownload(job.PalletTransferCustomerListId);
            AccountList = listModel.GetListNoDownload(job.PalletTransferAccountIdsListId);
            VendorList = listModel.GetListNoDownload(job.PalletTransferVendorsListId);
            
            IList clientList = listModel.GetListNoDownload(new ListId(job.PalletTransferClientListId));
            // If the client list is missing or has no item with the job's client key, the display
            // name falls back to "Client".
            IListItem client = clientList != null ? clientList.ListItems.FirstOrDefault(i => i.UniqueKey == job.PalletTransferClientUniqueKey) : null;
            Client = client != null ? client.Name: "Client";
            // Compares the int client list id with the Id inside the customer list's ListId.
            _clientInCustomerList = job.PalletTransferClientListId == job.PalletTransferCustomerListId.Id;

            SenderUsingClient = false;
            RecieverUsingClient = false;

            // The -1 keys and the -1 transfer type mark fields as unset; ValidatePalletTransfer
            // rejects them through its "<= 0" and "== -1" checks.
            TransferAction = new PalletTransferCompletedAction() { SenderUniqueKey = -1, ReceiverUniqueKey = -1, TransferType = (PalletTransferTypes)(-1) };
        }

        /// <summary>
        /// Call only after a successful validation. The new LegAction takes its number from the
        /// leg's current ActionsCount; for example, a leg holding 3 actions gives number 3, which
        /// is the next zero-based position.
        /// </summary>
        public void CreateNewPalletTransfer()
        {
            ShellPalletJob job = (ShellPalletJob)(_jobsViewModel.SelectedJob);
            ILeg leg = _jobsViewModel.SelectedLeg;

            LegAction action = new LegAction();
            action.LegActionId = _jobsModel.NewJobItemId;
            action.LegActionNumber = leg.ActionsCount;
            action.LegId = leg.LegId;
            action.LegActionType = LegActionTypes.PalletTransfer;

            leg.AddLegAction(action);

            // Must follow the id assignment so the completed record points to the LegAction just
            // added.
            TransferAction.LegActionId = action.LegActionId;
            leg.CompletedActions.Add(TransferAction);
        }

        /// <summary>
        /// Checks fields in a fixed order and returns the first failing message, or null when
        /// everything is set. Booking refs are checked in list order, and the pallets of each ref
        /// are checked before moving to the next ref. For example, a complete header with one
        /// booking "B1" that has no pallets returns "Please add a pallet to booking B1".
        /// </summary>
        public string ValidatePalletTransfer()
        {
            if (string.IsNullOrWhiteSpace(TransferAction.DocketNumber))
            {
                return "Please enter a Docket Number";
            }
            else if ((int)TransferAction.TransferType == -1)
            {
                return "Please select a transfer type";
            }
            else if (TransferAction.SenderUniqueKey <= 0)
            {
                return "Please select a sender";
            }
            else if (string.IsNullOrWhiteSpace(TransferAction.SenderAccount))
            {
                return "Please enter a sender account";
            }
            else if (TransferAction.ReceiverUniqueKey <= 0)
            {
                return "Please select a receiver";
            }
            else if (string.IsNullOrWhiteSpace(TransferAction.ReceiverAccount))
            {
                return "Please enter a receiver account";
            }
            else if (TransferAction.BookingRefs.Count == 0)
            {
                return "Please add a booking reference";
            }
            else
            {
                foreach (PalletTransferBookingRef bookingRef in TransferAction.BookingRefs)
                {
                    if (string.IsNullOrWhiteSpace(bookingRef.BookingRef))
                    {
                        return "Please enter a booking Ref";
                    }
                    else if (bookingRef.VendorUniqueKey <= 0)
                    {
                        return string.Format("Please select a vendor for booking {0}", bookingRef.BookingRef);
                    }
                    else if (bookingRef.Pallets.Count == 0)
                    {
                        return string.Format("Please add a pallet to booking {0}", bookingRef.BookingRef);
                    }
                    else
                    {
                        foreach (PalletTransferPallet pallet in bookingRef.Pallets)
                        {
                            if (string.IsNullOrWhiteSpace(pallet.Pallet))
                            {
                                return string.Format("Please enter a pallet ref for booking {0}", bookingRef.BookingRef);
                            }
                            else if (pallet.Quantity <= 0)
                            {
                                return string.Format("Please enter a qunatity for pallet {0}", pallet.Pallet);
                            }
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Turns a question type into one QuestionItem whose id is the enum value, plus a
        /// standalone list for pick questions. None or any unlisted value leaves item null, so
        /// nothing is shown. The answer comes back through SingleQuestionAnswered.
        /// </summary>
        public void AskSingleQuestion(PalletTransferQuestions jobQuestionType)
        {
            QuestionToAsk = PalletTransferQuestions.None;

            QuestionItem item = null;
            string title = null;
            QuestionList standaloneList = null;
            bool hideDecimalPoint = false;

            switch (jobQuestionType)
            {
                case PalletTransferQuestions.Docket:
                    title = "Docket Number";
                    item = new QuestionItem((int)jobQuestionType, "Please enter the docket number?", QuestionTypes.OpenText);
                    break;

                case PalletTransferQuestions.TransferType:
                    title = "Transfer Type";
                    item = new QuestionItem((int)jobQuestionType, "Please select the transfer type?", QuestionTypes.List);
                    standaloneList = new QuestionList();
                    // Item ids are the PalletTransferTypes integer values, so
                    // SingleQuestionAnswered can parse the answer straight back into the enum.
                    standaloneList.ListItems.Add(new ListItem((int)PalletTransferTypes.OffSite, PalletTransferTypes.OffSite.ToString()));
                    standaloneList.ListItems.Add(new ListItem((int)PalletTransferTypes.OnSite, PalletTransferTypes.OnSite.ToString()));
                    standaloneList.ListItems.Add(new ListItem((int)PalletTransferTypes.NearSite, PalletTransferTypes.NearSite.ToString()));
                    standaloneList.ListItems.Add(new ListItem((int)PalletTransferTypes.Customer, PalletTransferTypes.Customer.ToString()));
                    standaloneList.ListItems.Add(new ListItem((int)PalletTransferTypes.Freefloat, PalletTransferTypes.Freefloat.ToString()));
                    standaloneList.ListItems.Add(new ListItem((int)PalletTransferTypes.FreeFloatOffSite, PalletTransferTypes.FreeFloatOffSite.ToString()));
                    standaloneList.ListItems.Add(new ListItem((int)PalletTransferTypes.FreeFloatReturn, PalletTransferTypes.FreeFloatReturn.ToString()));
                    break;

                case PalletTransferQuestions.Sender:
                    title = "Sender";
                    item = new QuestionItem((int)jobQuestionType, "Please enter the sender?", QuestionTypes.List);
                    standaloneList = new QuestionList();
                    // The client entry goes first, under CLIENT_ID, only when the customer list
                    // would not already contain it.
                    if (!_clientInCustomerList)
                    {
                        standaloneList.ListItems.Add(new ListItem(CLIENT_ID, Client));
                    }
                    // CustomerList is loaded by StartNewPalletTransfer and must not be null here.
                    standaloneList.ListItems.AddRange(CustomerList.ListItems);
                    break;

                case PalletTransferQuestions.SenderAccount:
                    title = "Sender Account";
                    // Only a client sender picks from the account list; any other sender's account
                    // is typed in.
                    if (SenderUsingClient)
                    {
                        item = new QuestionItem((int)jobQuestionType, "Please select the sender's account?", QuestionTypes.List);
                        standaloneList = new QuestionList();
                        standaloneList.ListItems.AddRange(AccountList.ListItems);
                    }
                    else
                    {
                        item = new QuestionItem((int)jobQuestionType, "Please enter the sender's account?", QuestionTypes.OpenText);
                    }
                    break;

                case PalletTransferQuestions.Receiver:
                    title = "Receiver";
                    item = new QuestionItem((int)jobQuestionType, "Please enter the receiver?", QuestionTypes.List);
                    standaloneList = new QuestionList();
                    if (!_clientInCustomerList)
                    {
                        standaloneList.ListItems.Add(new ListItem(CLIENT_ID, Client));
                    }
                    standaloneList.ListItems.AddRange(CustomerList.ListItems);
                    break;

                case PalletTransferQuestions.ReceiverAccount:
                    title = "Receiver Account";
                    if (RecieverUsingClient)
                    {
                        item = new QuestionItem((int)jobQuestionType, "Please select the receiver's account?", QuestionTypes.List);
                        standaloneList = new QuestionList();
                        standaloneList.ListItems.AddRange(AccountList.ListItems);
                    }
                    else
                    {
                        item = new QuestionItem((int)jobQuestionType, "Please enter the receiver's account?", QuestionTypes.OpenText);
                    }
                    break;

                case PalletTransferQuestions.BookingRef:
                    title = "Booking Ref";
                    item = new QuestionItem((int)jobQuestionType, "Please enter the booking reference?", QuestionTypes.OpenText);
                    break;

                case PalletTransferQuestions.Vendor:
                    title = "Vendor";
                    item = new QuestionItem((int)jobQuestionType, "Please select the vendor?", QuestionTypes.List);
                    standaloneList = new QuestionList();
                    standaloneList.ListItems.AddRange(VendorList.ListItems);
                    break;

                case PalletTransferQuestions.Pallet:
                    title = "Pallet";
                    item = new QuestionItem((int)jobQuestionType, "Please enter the pallet reference?", QuestionTypes.OpenText);
                    break;

                case PalletTransferQuestions.PalletQuantity:
                    title = "Quantity";
                    // A decimal question with the point hidden, so the answer can be read with
                    // int.Parse in SingleQuestionAnswered.
                    item = new QuestionItem((int)jobQuestionType, "Please enter the pallet quantity?", QuestionTypes.OpenDecimal);
                    hideDecimalPoint = true;
                    break;

                case PalletTransferQuestions.CreateAnotherTransfer:
                    title = "Pallet Transfer";
                    // Yes/No question; SingleQuestionAnswered treats only "Y" as yes.
                    item = new QuestionItem((int)jobQuestionType, "Is another Pallet Transfer Required?", QuestionTypes.OpenYorN);
                    break;

                default:
                    break;
            }

            if (item != null)
            {
                QuestionTag t = new QuestionTag(item, null, 1);
                t.QuestionTitle = title;
                t.StandaloneQuestionList = standaloneList;
                t.HideDecimalPoint = hideDecimalPoint;
                // Only one answer is taken per prompt, so the add button is hidden.
                t.HideAddButton = true;

                // SingleQuestionAnswered is passed as the callback that receives the answer.
                ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(t, new OnSingleQuestionAnswered(SingleQuestionAnswered), null, null);
            }
        }

        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only a change of logistics state can change which jobs model is valid.
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                InitialiseModel();
            }
        }

        private void InitialiseModel()
        {
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _jobsModel = _logisticsViewModel.Logistics.JobsModel as JobsModel;
            }
            else
            {
                _jobsModel = null;
            }
        }

        /// <summary>
        /// Stores one answer and then notifies listeners. Pick answers arrive as the chosen ItemId
        /// in string form and are parsed with int.Parse, so they must be numeric and must match an
        /// item in the list they came from.
        /// </summary>
        private void SingleQuestionAnswered(Answer a)
        {
            ShellPalletJob job = (ShellPalletJob)(_jobsViewModel.SelectedJob);
            switch ((PalletTransferQuestions)a.QuestionId)
            {
                case PalletTransferQuestions.Docket:
                    TransferAction.DocketNumber = a.QuestionAnswer;
                    break;

                case PalletTransferQuestions.TransferType:
                    TransferAction.TransferType = (PalletTransferTypes)int.Parse(a.QuestionAnswer);
                    // OffSite sets the receiver to the job's client and OnSite sets the sender to
                    // the client. Other types leave both alone, and a preset from an earlier
                    // choice is not cleared when the type changes.
                    if (TransferAction.TransferType == PalletTransferTypes.OffSite)
                    {
                        TransferAction.ReceiverListId = job.PalletTransferClientListId;
                        TransferAction.ReceiverUniqueKey = job.PalletTransferClientUniqueKey;
                        RecieverUsingClient = true;
                    }
                    else if (TransferAction.TransferType == PalletTransferTypes.OnSite)
                    {
                        TransferAction.SenderListId = job.PalletTransferClientListId;
                        TransferAction.SenderUniqueKey = job.PalletTransferClientUniqueKey;
                        SenderUsingClient = true;
                    }
                    break;

                case PalletTransferQuestions.Sender:
                    // CLIENT_ID means the extra client entry; any other id is looked up in
                    // CustomerList to get its unique key.
                    int senderId = int.Parse(a.QuestionAnswer);
                    if (senderId == CLIENT_ID)
                    {
                        TransferAction.SenderListId = job.PalletTransferClientListId;
                        TransferAction.SenderUniqueKey = job.PalletTransferClientUniqueKey;
                        SenderUsingClient = true;
                    }
                    else
                    {
                        TransferAction.SenderListId = CustomerList.Id.Id;
                        TransferAction.SenderUniqueKey = CustomerList.ListItems.Find(i => i.ItemId == senderId).UniqueKey;
                        // A customer item whose key equals the client's key still counts as the
                        // client, so its account comes from AccountList.
                        SenderUsingClient = TransferAction.SenderUniqueKey == job.PalletTransferClientUniqueKey;
                    }
                    break;

                case PalletTransferQuestions.SenderAccount:
                    if (SenderUsingClient)
                    {
                        // The account is stored as the chosen item's Name, not its id.
                        TransferAction.SenderAccount = AccountList.ListItems.Find(i => i.ItemId == int.Parse(a.QuestionAnswer)).Name;
                    }
                    else
                    {
                        TransferAction.SenderAccount = a.QuestionAnswer;
                    }
                    break;

                case PalletTransferQuestions.Receiver:
                    int receiverId = int.Parse(a.QuestionAnswer);
                    if (receiverId == CLIENT_ID)
                    {
                        TransferAction.ReceiverListId = job.PalletTransferClientListId;
                        TransferAction.ReceiverUniqueKey = job.PalletTransferClientUniqueKey;
                        RecieverUsingClient = true;
                    }
                    else
                    {
                        TransferAction.ReceiverListId = CustomerList.Id.Id;
                        TransferAction.ReceiverUniqueKey = CustomerList.ListItems.Find(i => i.ItemId == receiverId).UniqueKey;
                        // Same rule as for the sender: a customer item with the client's key is
                        // treated as the client.
                        RecieverUsingClient = TransferAction.ReceiverUniqueKey == job.PalletTransferClientUniqueKey;
                    }
                    break;

                case PalletTransferQuestions.ReceiverAccount:
                    if (RecieverUsingClient)
                    {
                        TransferAction.ReceiverAccount = AccountList.ListItems.Find(i => i.ItemId == int.Parse(a.QuestionAnswer)).Name;
                    }
                    else
                    {
                        TransferAction.ReceiverAccount = a.QuestionAnswer;
                    }
                    break;

                case PalletTransferQuestions.BookingRef:
                    // SelectedBookingRef, and SelectedPallet for the pallet questions below, must
                    // be set by the caller before these questions are asked.
                    SelectedBookingRef.BookingRef = a.QuestionAnswer;
                    break;

                case PalletTransferQuestions.Vendor:
                    SelectedBookingRef.VendorListId = VendorList.Id.Id;
                    // Stores the vendor list id and the chosen item's unique key;
                    // SelectedBookingVendorName resolves them back to a name.
                    SelectedBookingRef.VendorUniqueKey = VendorList.ListItems.Find(i => i.ItemId == int.Parse(a.QuestionAnswer)).UniqueKey;
                    break;

                case PalletTransferQuestions.Pallet:
                    SelectedPallet.Pallet = a.QuestionAnswer;
                    break;

                case PalletTransferQuestions.PalletQuantity:
                    // The quantity must be a whole number. With the decimal point hidden, "12"
                    // becomes 12; text such as "1.5" makes int.Parse throw.
                    SelectedPallet.Quantity = int.Parse(a.QuestionAnswer);
                    break;

                case PalletTransferQuestions.CreateAnotherTransfer:
                    // "Y" starts a fresh TransferAction in this view model; any other answer
                    // completes the selected leg.
                    if (a.QuestionAnswer == "Y")
                    {
                        StartNewPalletTransfer();
                    }
                    else
                    {
                        _jobsViewModel.CompleteSelectedLeg();
                    }
                    break;

                default:
                    break;
            }

            // Fires after the state update, including after the reset or leg completion above, so
            // listeners see the new state.
            if (OnQuestionAnswered != null)
            {
                OnQuestionAnswered((PalletTransferQuestions)a.QuestionId, a.QuestionAnswer);
            }
        }

        /// <summary>
        /// Looks up the display name for a list id and unique key among locally held lists. It
        /// returns "Unknown" when the list is not present or no item has that key, for example for
        /// the -1 keys set by StartNewPalletTransfer.
        /// </summary>
        private string GetListName(int listId,int uniqueKey)
        {
            IList list = _logisticsViewModel.Logistics.ListModel.GetListNoDownload(new ListId(listId));
            if (list != null)
            {
                IListItem item = list.ListItems.FirstOrDefault(i => i.UniqueKey == uniqueKey);
                if (item != null)
                {
                    return item.Name;
                }
                else
                {
                    return "Unknown";
                }
            }
            else
            {
                return "Unknown";
            }
        }
    }
}
