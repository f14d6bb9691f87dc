/*
 * Presents the phone to the view layer: dialled number, calls, volume, missed calls, SMS
 * conversations, delete confirmations and phonebook editing. It works with a PhoneModel that it
 * takes from LogisticsViewModel while logistics is Running. It detaches from that model when
 * logistics stops. Model events are turned into named PropertyChanged notifications such as
 * "PhoneStateChanged" and "SmsUpdated", and saved SMS messages are rebuilt into per-number
 * Conversation groups. Phonebook edits are staged in PhonebookToAmend through a step machine
 * driven by PhonebookStep, LoadPhonebookStep and QuestionAnswered. Only the changed entries are
 * sent back to the model.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using MelbeMex.Services.Phone;
using Android.Runtime;

using MelbeMex.Transport.Mobile.Logistics.Data.Phone;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    /// <summary>
    /// Preserve keeps every member through the Android linker, since the views may reach these
    /// members only through binding.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class PhoneViewModel: ViewModelBase
    {
        readonly StatusBarViewModel _statusBarViewModel = ServiceContainer.Resolve<StatusBarViewModel>();
        readonly SummaryViewModel _summaryViewModel = ServiceContainer.Resolve<SummaryViewModel>();
        protected readonly AlertViewModel _alertViewModel = ServiceContainer.Resolve<AlertViewModel>();
        readonly QuestionsViewModel _questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();
        readonly LogisticsViewModel _logisticsViewModel;
        protected readonly IReachabilityService _reachabilityService;

        /// <summary>
        /// Null until logistics reaches Running, and set back to null when it stops; most members
        /// below read it directly and so need a running logistics state.
        /// </summary>
        private PhoneModel _phoneModel;
        /// <summary>
        /// The number being dialled or shown. It is never null after construction, because the
        /// constructor and Clear both assign an empty item.
        /// </summary>
        private PhoneItem _phoneNumber;
        private List<Conversation> _conversations;
        /// <summary>
        /// Set by StartEmergencyCall and cleared by whichever of StopCall or ModelPhoneStateChanged
        /// runs first, so "EmergencyCallFinished" is raised once per emergency call.
        /// </summary>
        private bool _onEmergencyCall;

        public List<Conversation> Conversations { get { return _conversations; } }

        public string VoiceMailNumber => _phoneModel.VoiceMailNumber;

        /// <summary>
        /// The only model-backed property with a null guard: with no model it reports Idle.
        /// </summary>
        public PhoneStateEnum PhoneState => _phoneModel != null ? _phoneModel.PhoneState : PhoneStateEnum.Idle;
        
        public List<IListItem> CombinedPhoneBook { get { return _phoneModel.CombinedPhoneBook; } }

        public List<MissedCall> MissedCalls { get { return _phoneModel.MissedCalls; } }
        
        public int? NewMissedCallCount { get { return _phoneModel.NewMissedCallCount; } }
        
        public int? NewSmsCount { get { return _phoneModel.NewSMSCount; } }
        
        public List<SmsMessage> SavedSms { get { return _phoneModel.SavedSms; } }

        public SmsMessage SelectedSmsMessage { get; set; }

        public Conversation SelectedConversation { get; set; }

        public int LastMessagesScrollerY { get; set; }

        /// <summary>
        /// Listeners watch for the name "PhoneNumberChanged", not "PhoneNumber", so bindings must
        /// use that event name.
        /// </summary>
        public PhoneItem PhoneNumber
        {
            get
            {
                return _phoneNumber;
            }
            set
            {
                _phoneNumber = value;
                OnPropertyChanged("PhoneNumberChanged");
            }
        }

        public bool HasEmergencyNumber => _phoneModel.HasEmergencyNumber;

        public int VolumeSteps => _phoneModel.VolumeSteps;

        public int VolumeLevel
        {
            get { return _phoneModel.VolumeLevel; }
            set { _phoneModel.VolumeLevel = value; }
        }

        public int RingerLevel
        {
            get { return _phoneModel.DialToneVolumeLevel; }
            set { _phoneModel.DialToneVolumeLevel = value; }
        }

        public bool isOnCall => _phoneModel.IsOnCall;

        public bool AllowFreeDial => _logisticsViewModel.Logistics.Mcc.DataHandler.AllowFreeDial;

        /// <summary>
        /// Marks a prefix match: GetCloseNameInPhonebook appends it and GetPhoneItemByName strips
        /// it to recover the real name.
        /// </summary>
        public const string CloseNamePostfix = " ...";

        public delegate void OnQuestionAnswer(PhoneQuestions phoneQuestion, string answer);

        public event OnQuestionAnswer OnQuestionAnswered;

        public List<EditPhoneItem> PhonebookToAmend { get; private set; }

        /// <summary>
        /// Entries marked Delete stay in PhonebookToAmend so SubmitPhonebook can send them, but
        /// they are hidden from display.
        /// </summary>
        public List<EditPhoneItem> DisplayPhonebookToAmend => PhonebookToAmend.Where(n => n.Action != EditPhoneItem.PhoneEditAction.Delete).ToList();

        public EditPhoneItem EditingPhoneItem { get; internal set; }

        public PhonebookQuestions PhonebookStep { get; set; }

        /// <summary>
        /// The values are passed as question ids and cast back in SingleQuestionAnswered. They
        /// overlap numerically with PhonebookQuestions, which is harmless only because each family
        /// is answered through its own callback.
        /// </summary>
        public enum PhoneQuestions
        {
            ConfirmDeleteMissedCalls,
            ConfirmDeleteSms,
            ConfirmDeleteSmsConversation
        }

        /// <summary>
        /// Drives the phonebook add/edit flow: each answered step sets the next one, and None means
        /// no question is pending.
        /// </summary>
        public enum PhonebookQuestions
        {
            None,
            EditPhoneBookList,
            AddPhonebookName,
            AddPhonebookNumber,
            EditPhonebookName,
            EditPhonebookNumber
        }

        /// <summary>
        /// Subscribes to logistics state changes so the phone model is attached or detached later;
        /// if logistics is already Running, it attaches at once.
        /// </summary>
        public PhoneViewModel()
        {
            _conversations = new List<Conversation>();
            this._logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            this._logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;
            try
            {
                _reachabilityService = ServiceContainer.Resolve<IReachabilityService>();
                _reachabilityService.ReachabilityChanged += _reachabilityService_ReachabilityChanged;
            }
            catch
            {
                // A failed resolve or subscription leaves the view model without reachability
                // handling instead of failing construction.
                _reachabilityService = null;
            }

            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                // _phoneModel already holds the same instance when InitialisePhoneModel runs, so
                // its detach step acts on the model it is about to attach.
                _phoneModel = _logisticsViewModel.Logistics.PhoneModel as PhoneModel;
                InitialisePhoneModel(_logisticsViewModel.Logistics.PhoneModel as PhoneModel);
            }

            _phoneNumber = new PhoneItem() { Name = "", PhoneNumber = "" };
        }

        void _reachabilityService_ReachabilityChanged(object sender, ReachabilityChangedArgs args)
        {
            // Once the network reconnects, both the phone and alert volumes are reapplied after a
            // 10 second delay. The null-conditional calls cover the model having been detached in
            // the meantime.
            if (args.NetworkStatus == NetworkStatus.Connected)
            {
                Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(t =>
                {
                    _phoneModel?.ResetVolume();
                    _alertViewModel?.ResetVolume();
                });
            }
        }

        public void Clear()
        {
            // The dialled number is left untouched while a call is in progress, so the in-call
            // display keeps it.
            if (isOnCall)
                return;

            _phoneNumber = new PhoneItem() { Name = "", PhoneNumber = "" };
            SelectedSmsMessage = null;
            OnPropertyChanged("PhoneNumberChanged");
        }

        public void AppendToPhoneNumber(string number)
        {
            // This changes the inner PhoneItem rather than assigning PhoneNumber, so the setter
            // does not run and the notification has to be raised here.
            PhoneNumber.PhoneNumber += number;
            OnPropertyChanged("PhoneNumberChanged");
        }

        public void BackspacePhoneNumber()
        {
            if (PhoneNumber.PhoneNumber == string.Empty)
                return;
            PhoneNumber.PhoneNumber =
                PhoneNumber.PhoneNumber.Substring(0, PhoneNumber.PhoneNumber.Length - 1);
            // Dropping the name lets GetCloseNameInPhonebook match again against the shortened
            // digits.
            _phoneNumber.Name = string.Empty;//for phonebook matching - we are typing a new number, ignore names for now
            OnPropertyChanged("PhoneNumberChanged");
        }

        public void PickUpCall()
        {
            // Answering from the summary screen dismisses its phone notification before the model
            // picks up.
            if (_summaryViewModel.ShowNotification == SummaryViewModel.ShowNotifications.ShowPhone)
            {
                _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.None;
            }
            _phoneModel.PickUpCall();
        }
        
        public bool StartCall()
        {
            // Returns false without calling the model when no model is attached or nothing has
            // been dialled.
            if (_phoneModel == null || string.IsNullOrEmpty(_phoneNumber.PhoneNumber))
                return false;
            return _phoneModel.StartCall(_phoneNumber.PhoneNumber, false);
        }

        public void StopCall()
        {
            // The emergency flag is checked after stopping, so views are told the emergency call
            // ended, and then the dialled number is cleared.
            _phoneModel.StopCall();
            if (_onEmergencyCall)
            {
                _onEmergencyCall = false;
                OnPropertyChanged("EmergencyCallFinished");
            }
            Clear();
        }

        public void VolumeUp()
        {
            // Keeps VolumeLevel within 0..VolumeSteps: with 5 steps and level 5, VolumeUp does
            // nothing; with level 0, VolumeDown does nothing.
            if (_phoneModel.VolumeLevel < _phoneModel.VolumeSteps)
                _phoneModel.VolumeLevel++;
        }

        public void VolumeDown()
        {
            if (_phoneModel.VolumeLevel > 0)
                _phoneModel.VolumeLevel--;
        }

        public void SendSmsMessage(string messageText, string phoneNumber)
        {
            _phoneModel.SendSmsMessage(messageText, phoneNumber);
        }

        public string GetCloseNameInPhonebook()
        {
            // With nothing typed it returns no name, so an empty number never matches every entry
            // as a prefix.
            if (string.IsNullOrEmpty(_phoneNumber.PhoneNumber))
                return string.Empty;

            //otherwise look for closest match
            foreach (PhoneItem phone in CombinedPhoneBook)
            {
                // Spaces are removed from the phonebook entry but not from the typed number.
                // Entries are checked in list order and the first exact or prefix hit wins. Typing
                // "041" against an entry "0412 345" gives the name plus " ...", and typing
                // "0412345" gives the bare name. An earlier prefix match therefore beats a later
                // exact match. The foreach casts every CombinedPhoneBook item to PhoneItem.
                string phonebookNumber = phone.PhoneNumber.Replace(" ", string.Empty);

                if (phonebookNumber == _phoneNumber.PhoneNumber)
                    return phone.Name;
                
                if (phonebookNumber.StartsWith(_phoneNumber.PhoneNumber))
                    return phone.Name + CloseNamePostfix;
            }
            return string.Empty;
        }

        public PhoneItem GetPhoneItemByName(string name)
        {
            // Replace removes every " ..." in the string, turning a displayed close match back
            // into the stored name, which is then compared exactly.
            name = name.Replace(CloseNamePostfix, string.Empty);
            foreach (PhoneItem phone in CombinedPhoneBook)
            {
                if (phone.Name == name)
                    return phone;
            }
            return null;
        }

        public bool DeleteMissedCall(MissedCall call)
        {
            return _phoneModel.DeleteMissedCall(call);
        }

        public void DeleteAllMissedCalls()
        {
            _phoneModel.DeleteAllMissedCalls();
        }

        public void DeleteSms(SmsMessage sms)
        {
            _phoneModel.DeleteSmsMessage(sms);
        }

        public void SetSmsMessageToRead(SmsMessage sms)
        {
            _phoneModel.SetSmsMessageToRead(sms);
        }

        public void DeleteAllSmses()
        {
            _phoneModel.DeleteAllSmsMessages();
        }

        public void DeleteConversation(Conversation conversation)
        {
            foreach (var sms in conversation.Smses)
            {
                DeleteSms(sms);
            }
        }

        public void SetMissedCallToNotNew(MissedCall missedCall)
        {
            _phoneModel.SetMissedCallToNotNew(missedCall);
        }

        /// <summary>
        /// Compares the raw number with no space stripping, unlike GetCloseNameInPhonebook, and
        /// returns an empty string when nothing matches; Conversation.Add uses it to fill in
        /// missing sender names.
        /// </summary>
        public string GetPersonName(string number)
        {
            string person = string.Empty;
            foreach (PhoneItem item in _phoneModel.CombinedPhoneBook)
            {
                if (item.PhoneNumber == number)
                {
                    person = item.Name;
                    break;
                }
            }
            return person;
        }


        public void StartEmergencyCall()
        {
            _onEmergencyCall = true;
           _phoneModel.StartEmergencyCall();
        }

        public void DtmfPressed(char key)
        {
            _phoneModel.DtmfKeyPress(key);
        }

        /// <summary>
        /// The enum value becomes the question id so SingleQuestionAnswered can tell the three
        /// confirmations apart; an unknown value asks nothing.
        /// </summary>
        public void AskSingleQuestion(PhoneQuestions phoneQuestionType)
        {
            QuestionItem questionItem = null;
            string title = null;
 
            switch (phoneQuestionType)
            {
                case PhoneQuestions.ConfirmDeleteMissedCalls:
                    questionItem = new QuestionItem((int)phoneQuestionType, "Are you sure you want to delete ALL missed calls?", QuestionTypes.YesNoQuestion);
                    title = "Deleting All Missed Calls";
                    break;

                case PhoneQuestions.ConfirmDeleteSmsConversation:
                    questionItem = new QuestionItem((int)phoneQuestionType, "Are you sure you want to delete this SMS conversation?", QuestionTypes.YesNoQuestion);
                    title = "Deleting SMS Conversation";
                    break;

                case PhoneQuestions.ConfirmDeleteSms:
                    questionItem = new QuestionItem((int)phoneQuestionType, "Are you sure you want to delete this SMS?", QuestionTypes.YesNoQuestion);
                    title = "Deleting SMS";
                    break;
            }

            if (questionItem != null)
            {
                var tag = new QuestionTag(questionItem);
                tag.QuestionTitle = title;
                ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(tag, SingleQuestionAnswered);
            }
        }

        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only state transitions matter here. Running attaches the current model and reapplies
            // volumes after 3 seconds, and Stopped detaches with a null model; any other state
            // leaves the model as it is.
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
                {
                    PhoneModel phoneModel = _logisticsViewModel.Logistics.PhoneModel as PhoneModel;
                    InitialisePhoneModel(phoneModel);
                    // The closure uses the local phoneModel rather than the field, so it resets
                    // the model that was attached at this moment.
                    Task.Delay(TimeSpan.FromMilliseconds(3000)).ContinueWith(t =>
                    {
                        phoneModel?.ResetVolume();
                        _alertViewModel?.ResetVolume();
                    });
                }
                else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Stopped)
                {
                    InitialisePhoneModel(null);
                }
            }
        }

        private void ModelPhoneStateChanged(IPhoneModel phoneModel)
        {
            // Returning to Idle ends every kind of call. It clears the summary phone notification,
            // finishes any emergency call, lets the alert view model show anything it held back,
            // and reapplies volumes 3 seconds later. "PhoneStateChanged" is raised for every
            // state, Idle or not.
            if (PhoneState == PhoneStateEnum.Idle)
            {
                if (_summaryViewModel.ShowNotification == SummaryViewModel.ShowNotifications.ShowPhone)
                {
                    _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.None;
                }
                if (_onEmergencyCall)
                {
                    _onEmergencyCall = false;
                    OnPropertyChanged("EmergencyCallFinished");
                }

                var alert = ServiceContainer.Resolve<AlertViewModel>();
                alert.PhoneCallFinishedDisplayAlertIfRequired();
                
                Task.Delay(TimeSpan.FromMilliseconds(3000)).ContinueWith(t =>
                {
                    _alertViewModel?.ResetVolume();
                    _phoneModel?.ResetVolume();
                });
            }
            OnPropertyChanged("PhoneStateChanged");
        }

        private void ModelMissedCallChanged(IPhoneModel phoneModel)
        {
            OnPropertyChanged("MissedCallChanged");
        }

        private void ModelVolumeChanged(IPhoneModel phoneModel)
        {
            // Reports the new level on the status bar, for example "Volume 3".
            _statusBarViewModel.UpdateStatusText("Volume " + _phoneModel.VolumeLevel.ToString(), true);
        }

        private void ModelSmsUpdated(IPhoneModel phoneModel)
        {
            // The list is replaced before loading because LoadConversations only appends, and
            // reloading into the old list would duplicate every message.
            this._conversations = new List<Conversation>();
            LoadConversations();
            OnPropertyChanged("SmsUpdated");
        }

        private void PhoneModelOnPhoneNumberChanged(PhoneModel phoneModel)
        {
            // The incoming number is copied into a new PhoneItem, so later typing or backspacing
            // edits this copy rather than the model's object. Assigning through the setter raises
            // "PhoneNumberChanged".
            PhoneNumber = new PhoneItem() { Name = _phoneModel.IncomingPhoneNumber.Name, PhoneNumber = _phoneModel.IncomingPhoneNumber.PhoneNumber };
        }

        private void InitialisePhoneModel(PhoneModel model)
        {
            // Handlers are removed from the outgoing model before the swap, so a detached model
            // cannot keep updating this view model.
            if (_phoneModel != null)
            {
                _phoneModel.OnPhoneStateChanged -= ModelPhoneStateChanged;
                _phoneModel.OnMissedCallChanged -= ModelMissedCallChanged;
                _phoneModel.OnSmsUpdated -= ModelSmsUpdated;
                _phoneModel.OnVolumeChanged -= ModelVolumeChanged;
                _phoneModel.OnPhoneNumberChanged -= PhoneModelOnPhoneNumberChanged;
            }

            _phoneModel = model;
            if (_phoneModel != null)
            {
                _phoneModel.OnPhoneStateChanged += ModelPhoneStateChanged;
                _phoneModel.OnMissedCallChanged += ModelMissedCallChanged;
                _phoneModel.OnSmsUpdated += ModelSmsUpdated;
                _phoneModel.OnVolumeChanged += ModelVolumeChanged;
                _phoneModel.OnPhoneNumberChanged += PhoneModelOnPhoneNumberChanged;
                // Conversations are rebuilt only when a model is attached; detaching with null
                // leaves the previous list in place.
                this._conversations = new List<Conversation>();
                LoadConversations();
            }
        }

        private void LoadConversations()
        {
            // Groups every saved SMS by number, then orders the conversations newest first by
            // their latest message.
            foreach (SmsMessage sms in _phoneModel.SavedSms)
            {
                AddConversation(sms);    
            }
            _conversations = _conversations.OrderByDescending(con => con.LastDateTime).ToList();

            // Rebuilding creates new Conversation objects, so the selection is looked up again by
            // number; it becomes null if that number no longer has messages.
            if (SelectedConversation != null)
            {
                SelectedConversation = GetConversation(SelectedConversation.Number);
            }
        }

        private void AddConversation(SmsMessage sms)
        {
            // The empty-list case and the not-found case both start a new conversation seeded with
            // this message; otherwise the message joins the conversation whose number matches
            // exactly.
            if (_conversations.Count == 0)
            {
                var conv = new Conversation(this);
                conv.Add(sms);
                _conversations.Add(conv);
                return;
            }

            var existingConvo = GetConversation(sms.Number);
            if (existingConvo == null)
            {
                existingConvo = new Conversation(this);
                existingConvo.Add(sms);
                _conversations.Add(existingConvo);
                return;
            }

            existingConvo.Add(sms);
        }

        private Conversation GetConversation(string number)
        {
            foreach (var item in _conversations)
            {
                // Each conversation is created with one message, so Smses[0] exists; after sorting
                // it is the oldest message, whose number is the grouping key.
                if (item.Smses[0].Number == number)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Picks a layout by prefix once spaces are removed. DivideNumber places a space after
        /// every full group, so a length that divides evenly ends in a trailing space. "131234"
        /// becomes "13 12 34 ", "1300123456" becomes "1300 123 456 ", and "0412345678" becomes
        /// "0412 345 678 ". "0298765432" becomes "02 9876 5432 ". Anything without a leading 0 or
        /// 13 is grouped in fours.
        /// </summary>
        public string FormatNumber(string number)
        {
            if (string.IsNullOrEmpty(number))
            {
                return string.Empty;
            }

            number = number.Replace(" ", "");

            if (number.StartsWith("13"))
            {
                if (number.StartsWith("130"))
                {
                    return FormatPhoneNumberFor1300(number);
                }
                return FormatPhoneNumberFor13(number);
            }

            if (number.StartsWith("0"))
            {
                if (number.StartsWith("00"))
                {
                    return FormatPhoneNumberForInternational(number);
                }
                if (number.StartsWith("04"))
                {
                    return FormatPhoneNumberForMobile(number);
                }
                return FormatPhoneNumberForLocal(number, withAreaCode: true);

            }

            return FormatPhoneNumberForLocal(number);
        }

        private string FormatPhoneNumberForLocal(string number, bool withAreaCode = false)
        {
            if (withAreaCode)
            {
                // With an area code, the first two digits are split off and the rest is formatted
                // without one. "012" gives "01 2", because a remainder shorter than 5 digits is
                // returned unchanged.
                if (number.Length < 3)
                {
                    return number;
                }

                string areaCode = number.Substring(0, 2);
                string rest = number.Substring(2, number.Length - 2);
                return string.Format("{0} {1}", areaCode, FormatPhoneNumberForLocal(rest));
            }

            if (number.Length < 5)
            {
                return number;
            }

            return DivideNumber(number, 4);
        }

        private string FormatPhoneNumberForMobile(string number)
        {
            if (number.Length < 5)
            {
                return number;
            }

            // Four leading digits, then the rest in groups of three. This is also used for "130"
            // numbers of 5 or more digits.
            string firstFour = number.Substring(0, 4);
            string rest = number.Substring(4, number.Length - 4);
            return string.Format("{0} {1}", firstFour, DivideNumber(rest, 3));
        }

        private string FormatPhoneNumberFor13(string number)
        {
            if (number.Length < 3)
            {
                return number;
            }

            return DivideNumber(number, 2);
        }

        private string FormatPhoneNumberFor1300(string number)
        {
            if (number.Length < 5)
            {
                return number;
            }
            return FormatPhoneNumberForMobile(number);
        }

        private string FormatPhoneNumberForInternational(string number)
        {
            if (number.Length < 5)
            {
                return number;
            }

            // Numbers of 5 or 6 digits are grouped in fours, for example "00123" gives "0012 3".
            // Longer ones become four digits, two digits and then threes: "0012345678901" gives
            // "0012 34 567 890 1".
            if (number.Length < 7)
            {
                return DivideNumber(number, 4);
            }

            string firstFour = number.Substring(0, 4);
            string secondPart = number.Substring(4, 2);
            string rest = number.Substring(6);
            return string.Format("{0} {1} {2}", firstFour, secondPart, DivideNumber(rest, 3));
        }

        private string DivideNumber(string number, int into)
        {
            // Strings under 3 characters come back unchanged. Otherwise a space follows each
            // into-th character: "98765432" with into 4 gives "9876 5432 ".
            if (number.Length < 3)
            {
                return number;
            }

            var builder = new StringBuilder();

            for (int i = 0; i < number.Length; i++)
            {
                builder.Append(number[i]);
                if ((i + 1) % into == 0)
                {
                    builder.Append(" ");
                }
            }
            return builder.ToString();
        }

        private void SingleQuestionAnswered(Answer answer)
        {
            // Only an answer of exactly "Y" performs the delete. Every answer, including a
            // refusal, is then passed on through OnQuestionAnswered.
            switch ((PhoneQuestions)answer.QuestionId)
            {
                case PhoneQuestions.ConfirmDeleteMissedCalls:
                    if (answer.QuestionAnswer.Equals("Y"))
                    {
                        DeleteAllMissedCalls();
                        _statusBarViewModel.UpdateStatusText("All missed calls deleted", true);
                    }
                    break;
                case PhoneQuestions.ConfirmDeleteSmsConversation:
                    if (answer.QuestionAnswer.Equals("Y"))
                    {
                        // Conversation deletion works on SelectedConversation, so a view must set
                        // it before asking ConfirmDeleteSmsConversation.
                        DeleteConversation(SelectedConversation);
                        SelectedConversation = null;
                        _statusBarViewModel.UpdateStatusText("SMS Conversation deleted", true);
                    }
                    break;
                case PhoneQuestions.ConfirmDeleteSms:
                    if (answer.QuestionAnswer.Equals("Y"))
                    {
                        DeleteSms(SelectedSmsMessage);
                        // Clear also sets SelectedSmsMessage to null, unless a call is in
                        // progress.
                        Clear();
                        _statusBarViewModel.UpdateStatusText("SMS deleted", true);
                    }
                    break;
            }

            if (OnQuestionAnswered != null)
                OnQuestionAnswered((PhoneQuestions)answer.QuestionId, answer.QuestionAnswer);
        }

        internal void LoadPhonebookStep()
        {
            // The pending step is consumed and reset to None before asking. The answer callback
            // then sets the next step, so the next LoadPhonebookStep call asks the following
            // question. None and EditPhoneBookList ask nothing.
            var step = PhonebookStep;
            PhonebookStep = PhonebookQuestions.None;
            switch (step)
            {
                case PhonebookQuestions.AddPhonebookName:
                    var questionName = new QuestionTag(new QuestionItem((int)step, "Name", QuestionTypes.AlphaNumericQuestion),
                        null) { QuestionTitle = "New Phonebook - Name", AdditionalValidationRequired = null, StandaloneQuestionList = new QuestionList() };
                    _questionsViewModel.AnswerSingleQuestion(questionName , QuestionAnswered);
                    break;

                case PhonebookQuestions.AddPhonebookNumber:
                    var questionNumber = new QuestionTag(new QuestionItem((int)step, "Phone Number", QuestionTypes.AlphaNumericQuestion),
                        null) { QuestionTitle = "New Phonebook - Number", AdditionalValidationRequired = null, StandaloneQuestionList = new QuestionList() };
                    _questionsViewModel.AnswerSingleQuestion(questionNumber, QuestionAnswered);
                    break;

                case PhonebookQuestions.EditPhonebookName:
                    var questionEditName = new QuestionTag(new QuestionItem((int)step, "Name", QuestionTypes.AlphaNumericQuestion),
                        null) { QuestionTitle = "Edit Phonebook - Name", AdditionalValidationRequired = null, StandaloneQuestionList = new QuestionList() };
                    _questionsViewModel.AnswerSingleQuestion(questionEditName, QuestionAnswered);
                    // In edit mode the tag's answer is seeded with the entry's current name, or
                    // empty if no item is being edited.
                    questionEditName.Answer = new Answer((int)step, EditingPhoneItem?.Name ?? string.Empty);
                    break;

                case PhonebookQuestions.EditPhonebookNumber:
                    var questionEditNumber = new QuestionTag(new QuestionItem((int)step, "Phone Number", QuestionTypes.AlphaNumericQuestion),
                        null) { QuestionTitle = "Edit Phonebook - Number", AdditionalValidationRequired = null, StandaloneQuestionList = new QuestionList() };
                    _questionsViewModel.AnswerSingleQuestion(questionEditNumber, QuestionAnswered);
                    questionEditNumber.Answer = new Answer((int)step, EditingPhoneItem?.PhoneNumber ?? string.Empty);
                    break;
            }
        }

        /// <summary>
        /// EditingPhoneItem must already be set by AddPhonebook or EditPhonebook. For an add, the
        /// name leads to the number, and only after the number is the item appended to
        /// PhonebookToAmend; abandoning after the name adds nothing.
        /// </summary>
        private void QuestionAnswered(Answer answer)
        {
            switch ((PhonebookQuestions)answer.QuestionId)
            {
                case PhonebookQuestions.AddPhonebookName:
                    EditingPhoneItem.Name = answer.QuestionAnswer;
                    PhonebookStep = PhonebookQuestions.AddPhonebookNumber;
                    break;

                case PhonebookQuestions.AddPhonebookNumber:
                    EditingPhoneItem.PhoneNumber = answer.QuestionAnswer;
                    EditingPhoneItem.Action = EditPhoneItem.PhoneEditAction.Add;
                    PhonebookToAmend.Add(EditingPhoneItem);
                    PhonebookStep = PhonebookQuestions.None;
                    break;

                case PhonebookQuestions.EditPhonebookName:
                    EditingPhoneItem.Name = answer.QuestionAnswer;
                    PhonebookStep = PhonebookQuestions.EditPhonebookNumber;
                    break;

                case PhonebookQuestions.EditPhonebookNumber:
                    EditingPhoneItem.PhoneNumber = answer.QuestionAnswer;
                    // An entry still marked Add stays Add when edited, so it is submitted as new
                    // rather than as an update.
                    if (EditingPhoneItem.Action == EditPhoneItem.PhoneEditAction.None)
                        EditingPhoneItem.Action = EditPhoneItem.PhoneEditAction.Update;
                    PhonebookStep = PhonebookQuestions.None;
                    break;
            }
        }

        internal void AddPhonebook()
        {
            EditingPhoneItem = new EditPhoneItem();
            PhonebookStep = PhonebookQuestions.AddPhonebookName;
        }

        internal void RemovePhonebook(EditPhoneItem selectedPhonebook)
        {
            // An item added in this session has never been submitted, so it is simply removed. An
            // existing entry is marked Delete instead, hidden by DisplayPhonebookToAmend and sent
            // by SubmitPhonebook.
            if (selectedPhonebook.Action == EditPhoneItem.PhoneEditAction.Add)
            {
                if (PhonebookToAmend.Contains(selectedPhonebook))
                    PhonebookToAmend.Remove(selectedPhonebook);
            }
            else
            {
                selectedPhonebook.Action = EditPhoneItem.PhoneEditAction.Delete;
            }
            PhonebookStep = PhonebookQuestions.None;
        }

        internal void EditPhonebook(EditPhoneItem selectedPhonebook)
        {
            EditingPhoneItem = selectedPhonebook;
            PhonebookStep = PhonebookQuestions.EditPhonebookName;
        }

        /// <summary>
        /// Must run before the other phonebook edit methods, since they all use PhonebookToAmend.
        /// Each driver phonebook entry starts with action None.
        /// </summary>
        internal void InitialiseEditPhonebook()
        {
            PhonebookToAmend = _phoneModel.DriverPhonebook.Select(n => new EditPhoneItem(EditPhoneItem.PhoneEditAction.None, n)).ToList();
        }

        internal void SubmitPhonebook()
        {
            // Sends only entries marked Add, Update or Delete; untouched entries are left out.
            List<EditPhoneItem> phoneBookEdits = PhonebookToAmend.Where(n => n.Action != EditPhoneItem.PhoneEditAction.None).ToList();
            _phoneModel.SubmitPhonebook(phoneBookEdits);
        }

        [Preserve(AllMembers = true)]
        public class Conversation
        {
            private PhoneViewModel _phoneViewModel;
            private List<SmsMessage> _smses;
            public List<SmsMessage> Smses { get { return _smses; } }

            public string Number
            {
                get
                {
                    try
                    {
                        // The catch blocks in these getters return a default (empty string,
                        // DateTime.MinValue or false) when there are no messages.
                        return _smses[0].Number;
                    }
                    catch { return string.Empty; }
                }
            }

            public string Name
            {
                get
                {
                    try
                    {
                        return _smses[0].Person;
                    }
                    catch { return string.Empty; }
                }
            }

            public DateTime LastDateTime
            {
                get
                {
                    try
                    {
                        // Latest message time; an empty conversation reports MinValue and so sorts
                        // last in LoadConversations' newest-first order.
                        return _smses.OrderByDescending(s => s.MessageDateTime).First().MessageDateTime;
                    }
                    catch { return DateTime.MinValue; }
                }
            }

            public bool HasUnread
            {
                get
                {
                    try
                    {
                        // Unread means received (not Sent) and not yet marked read.
                        return _smses.Any(s => !s.Sent && !s.IsRead);
                    }
                    catch { return false; }
                }
            }

            public Conversation(PhoneViewModel phoneViewModel)
            {
                _smses = new List<SmsMessage>();
                _phoneViewModel = phoneViewModel;
            }

            public void Add(SmsMessage sms)
            {
                // A missing sender name, or one that just repeats the number, is looked up in the
                // phonebook. The lookup can still give an empty string.
                if (string.IsNullOrEmpty(sms.Person) || sms.Number == sms.Person)
                {
                    sms.Person = _phoneViewModel.GetPersonName(sms.Number);
                }

                _smses.Add(sms);
                // Re-sorting assigns a new list, so a Smses reference taken before an Add does not
                // see later messages.
                if (_smses.Count > 1)
                    _smses = _smses.OrderBy(s => s.MessageDateTime).ToList();
            }
        }
    }
}
