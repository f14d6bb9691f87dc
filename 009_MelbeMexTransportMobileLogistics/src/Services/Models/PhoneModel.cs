using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using MelbeMex.Services.Phone;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.Phone;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.ShellApi;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    /// <summary>
    /// Drives the "Phone" service's provider (calls, DTMF, SMS, volumes) and keeps missed calls, SMS,
    /// volumes and the fleet/driver phone books of the current profile in the database.
    /// </summary>
    public class PhoneModel : BaseModel, IPhoneModel, IRunnable
    {
        public delegate void PhoneModelEvent(PhoneModel phoneModel);

        private static ILog _log = LogManager.GetLogger(typeof(PhoneModel));
        private const string MccLogin = "MccLoginProvider";

        private readonly object _sync = new object();
        private IPhoneService _phoneService;
        private int _profileId = -1;
        private string _emergencyNumber;
        private VoiceMail _settings = new VoiceMail();
        private List<SmsMessage> _smses = new List<SmsMessage>();
        private List<MissedCall> _missedCalls = new List<MissedCall>();
        private List _fleetPhoneBook = new List(ListTypes.FleetPhoneBook);
        private List _driverPhoneBook = new List(ListTypes.DriverPhoneBook);
        private int _fleetId = -1;
        private int _driverId = -1;
        private bool _callInProgress;
        private PhoneCallStats _call;

        public event IPhoneModelEvent OnSmsReadChanged;
        public event IPhoneModelEvent OnSmsUpdated;
        public event IPhoneModelEvent OnGprsActiveChanged;
        public event IPhoneModelEvent OnVoiceMailReceived;
        public event IPhoneModelEvent OnSimCardChanged;
        public event IPhoneModelEvent OnSignalStrengthChanged;
        public event IPhoneModelEvent OnSignalConnectionChanged;
        public event IPhoneModelEvent OnPhoneStateChanged;
        public event IPhoneModelEvent OnMissedCallChanged;
        public event IPhoneModelEvent OnVolumeChanged;
        public event PhoneModelEvent OnPhoneNumberChanged;
        public event SummaryEvent OnSummaryChanged;

        private IPhoneProvider Provider => _phoneService?.Provider;

        public PhoneMenu Menu { get; set; } = PhoneMenu.All;

        public PhoneStateEnum PhoneState => Provider?.PhoneState ?? PhoneStateEnum.Idle;
        public bool IsOnCall => PhoneState != PhoneStateEnum.Idle;
        public bool GprsStatus => Provider?.GprsActive ?? false;
        public bool HasSignal => Provider?.HasSignal ?? false;
        public int SignalStrength => Provider?.SignalStrength ?? -1;
        public int SimCardSlot => Provider?.SimCardSlot ?? 0;
        public int VolumeSteps => Provider?.VolumeSteps ?? 0;
        public bool EmergencyCallUsed { get; private set; }
        public bool HasEmergencyNumber => !string.IsNullOrWhiteSpace(_emergencyNumber);
        public bool VoiceMailReceived => _settings.HasVoiceMail;

        public int VolumeLevel
        {
            get { return _settings.CurrentPhoneVolume; }
            set
            {
                if (Provider != null)
                    Provider.VolumeLevel = value;
                if (_settings.CurrentPhoneVolume == value)
                    return;
                _settings.CurrentPhoneVolume = value;
                SaveSettings();
                OnVolumeChanged?.Invoke(this);
            }
        }

        public int DialToneVolumeLevel
        {
            get { return _settings.DialToneVolumeLevel; }
            set
            {
                if (Provider != null)
                    Provider.DialToneVolumeLevel = value;
                _settings.DialToneVolumeLevel = value;
                SaveSettings();
            }
        }

        /// <summary>
        /// The voice mail number configured for the network the SIM is on, or null.
        /// </summary>
        public string VoiceMailNumber
        {
            get
            {
                var network = Provider?.Network;
                if (string.IsNullOrWhiteSpace(network))
                    return null;
                var numbers = Database.GetConnection().QueryAsync<VoiceMailNumber>(
                    "SELECT * FROM VoiceMailNumber WHERE ProfileId = ?", _profileId).Result;
                return numbers.FirstOrDefault(v => string.Equals(v.Name?.Trim(), network.Trim(), StringComparison.OrdinalIgnoreCase))?.Number;
            }
        }

        public PhoneItem IncomingPhoneNumber
        {
            get
            {
                var number = Provider?.IncomingPhoneNumber ?? string.Empty;
                return new PhoneItem { Name = FindName(number), PhoneNumber = number };
            }
        }

        public List<SmsMessage> SavedSms { get { lock (_sync) return _smses.OrderBy(s => s.MessageDateTime).ToList(); } }
        public List<MissedCall> MissedCalls { get { lock (_sync) return _missedCalls.ToList(); } }
        public int? NewMissedCallCount { get { lock (_sync) return _missedCalls.Count(c => c.New); } }
        public int? NewSMSCount { get { lock (_sync) return _smses.Count(s => !s.Sent && !s.IsRead); } }
        public bool UnreadSmsMessages => NewSMSCount > 0;

        public string Summary
        {
            get
            {
                var count = NewSMSCount ?? 0;
                return count == 0 ? "No new SMS" : string.Format("{0} new SMS", count);
            }
        }

        public ListId FleetPhoneBookId { get { lock (_sync) return _fleetPhoneBook.Id; } }

        public ListId GetDriversPhoneBookId(int driverId)
        {
            // Only the driver whose book this model holds gets its id; anyone else asks for a fresh one.
            lock (_sync)
                return _driverId == driverId ? _driverPhoneBook.Id : new ListId(-1, -1);
        }

        public List<PhoneItem> DriverPhonebook { get { lock (_sync) return _driverPhoneBook.OfType<PhoneItem>().ToList(); } }

        public List<IListItem> CombinedPhoneBook
        {
            get
            {
                lock (_sync)
                {
                    var book = _fleetPhoneBook.Concat(_driverPhoneBook).Where(i => i.Name != null).ToList();
                    book.Sort();
                    return book;
                }
            }
        }

        public bool CombinedPhoneBookContains(string number)
        {
            var wanted = WithoutSpaces(number);
            return !string.IsNullOrEmpty(wanted) && CombinedPhoneBook.OfType<PhoneItem>().Any(p => WithoutSpaces(p.PhoneNumber) == wanted);
        }

        public override void Initialise(string name, IConfigSection configSection)
        {
            base.Initialise(name, configSection);
            _emergencyNumber = configSection["EmergencyNumber", string.Empty];
        }

        public void Run()
        {
            var profile = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
            _profileId = profile != null ? profile.CurrentProfileId : -1;
            _phoneService = ServicesList.Instance["Phone"] as IPhoneService;
            LoadFromDatabase();

            var lists = GetModel("Lists") as ListModel;
            if (lists != null)
                lists.CheckListBeingUsed += ListModel_CheckListBeingUsed;

            var comms = ServicesList.Instance["Mcc"] as InterfaceCommsService;
            if (comms != null)
            {
                comms.DataHandler.OnPhoneBook += DataHandler_OnPhoneBook;
                comms.InitDataChanged += Comms_InitDataChanged;
                Comms_InitDataChanged();
            }

            var shellApi = ServicesList.Instance["ShellAPI"] as ShellApiService;
            if (shellApi != null)
                shellApi.OnStartPhoneCall += number => Dial(number, true, PhoneCallTypes.Outgoing3rdParty);

            var login = ServicesList.Instance["LoginService"] as LoginService;
            if (login != null)
            {
                login.OnLoginStatusChanged += LoginService_OnLoginStatusChanged;
                var users = login.UsersLoggedIn(MccLogin);
                if (users != null && users.Length > 0)
                    SetDriver(users[0].UserName);
            }

            var provider = Provider;
            if (provider == null)
            {
                _log.Warn("No phone provider, phone model runs without a phone");
                return;
            }
            provider.PhoneStateChanged += Provider_PhoneStateChanged;
            provider.VolumeChanged += Provider_VolumeChanged;
            provider.SignalStrengthChanged += p => OnSignalStrengthChanged?.Invoke(this);
            provider.SignalConnectionChanged += p => OnSignalConnectionChanged?.Invoke(this);
            provider.GprsActiveChanged += Provider_GprsActiveChanged;
            provider.SimCardSlotUpdated += p => OnSimCardChanged?.Invoke(this);
            provider.SimCardNumberUpdated += p => OnSimCardChanged?.Invoke(this);
            provider.IncomingPhoneNumberChanged += Provider_IncomingPhoneNumberChanged;
            provider.NewSmsMessage += Provider_NewSmsMessage;
            provider.SmsSendingReport += Provider_SmsSendingReport;
            ResetVolume();
            if (provider.GprsActive)
                provider.CheckForSms();
        }

        /// <summary>
        /// Sends the stored speaker and dial tone volumes to the phone again (after a reconnect or a call).
        /// </summary>
        public void ResetVolume()
        {
            var provider = Provider;
            if (provider == null)
                return;
            provider.VolumeLevel = _settings.CurrentPhoneVolume;
            provider.DialToneVolumeLevel = _settings.DialToneVolumeLevel;
        }

        public bool StartCall(string number, bool checkPhonebook)
        {
            return Dial(number, checkPhonebook, PhoneCallTypes.OutgoingCall);
        }

        private bool Dial(string number, bool checkPhonebook, PhoneCallTypes callType)
        {
            var provider = Provider;
            number = (number ?? string.Empty).Replace(" ", string.Empty);
            if (provider == null || number.Length == 0 || IsOnCall)
                return false;
            // In breaks-only mode only phone book numbers may be dialled.
            if (checkPhonebook && Menu == PhoneMenu.PhoneBookAndBreak && !CombinedPhoneBookContains(number))
                return false;

            lock (_sync)
            {
                _call = new PhoneCallStats { PhoneCallType = callType, CallStartTime = DateTime.Now, PhoneNumber = number, SimCardNumber = provider.SimCardNumber };
                _callInProgress = true;
            }
            if (_settings.HasVoiceMail && number == VoiceMailNumber)
                SetVoiceMail(false);
            _log.InfoFormat("Start call to {0}", number);
            provider.StartCall(number);
            return true;
        }

        public void StartEmergencyCall()
        {
            if (!HasEmergencyNumber)
                return;
            if (StartCall(_emergencyNumber, false))
                EmergencyCallUsed = true;
        }

        public void StopCall()
        {
            Provider?.StopCall();
        }

        public void PickUpCall()
        {
            Provider?.PickUpCall();
        }

        public void DtmfKeyPress(char key)
        {
            if (IsOnCall)
                Provider?.DtmfKeyPress(key);
        }

        public void SendSmsMessage(string messageText, string phoneNumber)
        {
            var provider = Provider;
            if (provider == null || string.IsNullOrEmpty(phoneNumber))
                return;
            int smsId = provider.SendSmsMessage(phoneNumber, messageText);
            _log.InfoFormat("SMS {0} queued to {1}", smsId, phoneNumber);
            AddSms(new SmsMessage { ProfileId = _profileId, Number = phoneNumber, Message = messageText, MessageDateTime = DateTime.Now, Sent = true, IsRead = true });
            ReportToMcc(PhoneCallTypes.SMSSent, 0, phoneNumber, messageText);
        }

        public void SetSmsMessageToRead(SmsMessage sms)
        {
            // The message's OnMessageRead handler stores the change.
            if (sms != null)
                sms.IsRead = true;
        }

        public void DeleteSmsMessage(SmsMessage sms)
        {
            if (sms == null)
                return;
            lock (_sync)
                _smses.Remove(sms);
            Database.GetConnection().ExecuteAsync("DELETE FROM SmsMessage WHERE Id = ? AND ProfileId = ?", sms.Id, _profileId).Wait();
            SmsChanged();
        }

        public void DeleteAllSmsMessages()
        {
            lock (_sync)
                _smses.Clear();
            Database.GetConnection().ExecuteAsync("DELETE FROM SmsMessage WHERE ProfileId = ?", _profileId).Wait();
            Provider?.DeleteAllSMS();
            SmsChanged();
        }

        public bool DeleteMissedCall(MissedCall call)
        {
            if (call == null)
                return false;
            bool removed;
            lock (_sync)
                removed = _missedCalls.RemoveAll(c => c.Id == call.Id) > 0;
            if (removed)
            {
                Database.GetConnection().ExecuteAsync("DELETE FROM MissedCall WHERE Id = ? AND ProfileId = ?", call.Id, _profileId).Wait();
                MissedCallsChanged();
            }
            return removed;
        }

        public void DeleteAllMissedCalls()
        {
            lock (_sync)
                _missedCalls.Clear();
            Database.GetConnection().ExecuteAsync("DELETE FROM MissedCall WHERE ProfileId = ?", _profileId).Wait();
            MissedCallsChanged();
        }

        public void SetMissedCallToNotNew(MissedCall missedCall)
        {
            if (missedCall == null || !missedCall.New)
                return;
            lock (_sync)
            {
                missedCall.New = false;
                foreach (var c in _missedCalls.Where(c => c.Id == missedCall.Id))
                    c.New = false;
            }
            Database.GetConnection().ExecuteAsync("UPDATE MissedCall SET New = ? WHERE Id = ? AND ProfileId = ?", false, missedCall.Id, _profileId).Wait();
            MissedCallsChanged();
        }

        /// <summary>
        /// Sends the driver's phone book changes to the server, which answers with the new driver phone book.
        /// </summary>
        public void SubmitPhonebook(List<EditPhoneItem> phoneBookEdits)
        {
            if (phoneBookEdits == null || phoneBookEdits.Count == 0)
                return;
            var dataHandler = (ServicesList.Instance["Mcc"] as InterfaceCommsService)?.DataHandler as LogisticsDataHandler;
            if (dataHandler == null)
            {
                _log.Warn("SubmitPhonebook: no MCC data handler");
                return;
            }
            dataHandler.SendLogisticsPacket(new EditDriverPhonebookSegment { PhonebookItems = phoneBookEdits }, MCCPacketType.EditPhonebook);
        }

        private void LoadFromDatabase()
        {
            var conn = Database.GetConnection(CancellationToken.None);
            _settings = conn.QueryAsync<VoiceMail>("SELECT * FROM VoiceMail WHERE ProfileId = ?", _profileId).Result.FirstOrDefault()
                ?? new VoiceMail { ProfileId = _profileId, CurrentPhoneVolume = Provider?.VolumeLevel ?? 0, DialToneVolumeLevel = Provider?.DialToneVolumeLevel ?? 0 };

            var smses = conn.QueryAsync<SmsMessage>("SELECT * FROM SmsMessage WHERE ProfileId = ?", _profileId).Result;
            foreach (var sms in smses)
                sms.OnMessageRead += Sms_OnMessageRead;
            var calls = conn.QueryAsync<MissedCall>("SELECT * FROM MissedCall WHERE ProfileId = ? ORDER BY CallDateTime DESC", _profileId).Result;

            var lists = GetModel("Lists") as ListModel;
            var books = conn.QueryAsync<PhoneBook>("SELECT * FROM PhoneBook WHERE ProfileId = ?", _profileId).Result;
            lock (_sync)
            {
                _smses = smses;
                _missedCalls = calls;
                foreach (var book in books)
                {
                    var list = lists?.GetListNoDownload(new ListId(book.ListId, book.Version)) as List;
                    if (book.Type == ListTypes.FleetPhoneBook)
                    {
                        _fleetId = book.OwnerId;
                        _fleetPhoneBook = list ?? _fleetPhoneBook;
                    }
                    else if (book.Type == ListTypes.DriverPhoneBook)
                    {
                        _driverId = book.OwnerId;
                        _driverPhoneBook = list ?? _driverPhoneBook;
                    }
                }
            }
            foreach (var call in calls)
                call.Name = FindName(call.Number);
        }

        private void SaveSettings()
        {
            var conn = Database.GetConnection(CancellationToken.None);
            _settings.ProfileId = _profileId;
            if (_settings.Id == 0)
                conn.InsertAsync(_settings).Wait();
            else
                conn.UpdateAsync(_settings).Wait();
        }

        private void SetVoiceMail(bool hasVoiceMail)
        {
            _settings.HasVoiceMail = hasVoiceMail;
            SaveSettings();
            OnVoiceMailReceived?.Invoke(this);
        }

        private void SavePhoneBook(List list, int ownerId)
        {
            var conn = Database.GetConnection(CancellationToken.None);
            conn.ExecuteAsync("DELETE FROM PhoneBook WHERE ProfileId = ? AND Type = ?", _profileId, (int)list.ListType).Wait();
            conn.InsertAsync(new PhoneBook { ProfileId = _profileId, OwnerId = ownerId, PhoneBookList = list }).Wait();
        }

        private void AddSms(SmsMessage sms)
        {
            sms.Person = FindName(sms.Number);
            Database.GetConnection().InsertAsync(sms).Wait();
            sms.OnMessageRead += Sms_OnMessageRead;
            lock (_sync)
                _smses.Add(sms);
            SmsChanged();
        }

        private void SmsChanged()
        {
            OnSmsUpdated?.Invoke(this);
            OnSummaryChanged?.Invoke(this);
        }

        private void MissedCallsChanged()
        {
            OnMissedCallChanged?.Invoke(this);
            OnSummaryChanged?.Invoke(this);
        }

        private void Sms_OnMessageRead(SmsMessage message)
        {
            Database.GetConnection().ExecuteAsync("UPDATE SmsMessage SET IsRead = ? WHERE Id = ? AND ProfileId = ?", true, message.Id, _profileId).Wait();
            OnSmsReadChanged?.Invoke(this);
            OnSummaryChanged?.Invoke(this);
        }

        private void Provider_NewSmsMessage(string number, string message, DateTime dateTime, bool combined)
        {
            lock (_sync)
            {
                // The module reports the SIM's messages again on every check: keep one copy.
                if (_smses.Any(s => !s.Sent && s.Number == number && s.Message == message && s.MessageDateTime == dateTime))
                    return;
            }
            _log.InfoFormat("New SMS from {0}", number);
            AddSms(new SmsMessage { ProfileId = _profileId, Number = number, Message = message, MessageDateTime = dateTime, Combined = combined });
            ReportToMcc(PhoneCallTypes.SMSReceived, 0, number, message);

            var voiceMail = VoiceMailNumber;
            if (!string.IsNullOrEmpty(message) && ((!string.IsNullOrEmpty(voiceMail) && message.Contains(voiceMail))
                || message.IndexOf("voicemail", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("voice-mail", StringComparison.OrdinalIgnoreCase) >= 0))
                SetVoiceMail(true);

            FireAlert(new Alert
            {
                AlertType = Alert.AlertTypes.NewSms,
                NotificationTitle = string.Format("{0} SMS", ServiceContainer.AppName),
                NotificationContent = "You have a new SMS",
                NotificationCount = NewSMSCount ?? 1,
                MessageMain = "You have a <b>New SMS</b>. Would you like to view it now?",
                Buttons = { new Alert.Button(Alert.ButtonTypes.Later), new Alert.Button(Alert.ButtonTypes.Read) },
                ActionFlags = Alert.AlertActionFlags.PlaySpeech | Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp,
                Speech = "You have a new SMS."
            });
        }

        private void Provider_SmsSendingReport(bool pass, int smsId)
        {
            if (pass)
                _log.InfoFormat("SMS {0} sent", smsId);
            else
                _log.WarnFormat("SMS {0} could not be sent", smsId);
        }

        private void Provider_GprsActiveChanged(IPhoneProvider phone)
        {
            OnGprsActiveChanged?.Invoke(this);
            if (phone.GprsActive)
                phone.CheckForSms();
        }

        private void Provider_VolumeChanged(IPhoneProvider phone)
        {
            if (phone.VolumeLevel == _settings.CurrentPhoneVolume)
                return;
            _settings.CurrentPhoneVolume = phone.VolumeLevel;
            SaveSettings();
            OnVolumeChanged?.Invoke(this);
        }

        private void Provider_IncomingPhoneNumberChanged(IPhoneProvider phone)
        {
            var number = phone.IncomingPhoneNumber;
            if (string.IsNullOrEmpty(number))
                return;
            lock (_sync)
            {
                if (_callInProgress && _call.PhoneCallType == PhoneCallTypes.IncomingCall)
                    _call.PhoneNumber = number;
            }
            OnPhoneNumberChanged?.Invoke(this);
        }

        private void Provider_PhoneStateChanged(IPhoneProvider phone)
        {
            var state = phone.PhoneState;
            bool ended = false;
            PhoneCallStats finished = default(PhoneCallStats);
            lock (_sync)
            {
                if (state == PhoneStateEnum.Idle)
                {
                    ended = _callInProgress;
                    finished = _call;
                    _callInProgress = false;
                }
                else if (!_callInProgress)
                {
                    // A call the model did not dial: incoming, or dialled elsewhere.
                    _callInProgress = true;
                    _call = new PhoneCallStats
                    {
                        PhoneCallType = state == PhoneStateEnum.Incoming ? PhoneCallTypes.IncomingCall : PhoneCallTypes.OutgoingCall,
                        CallStartTime = DateTime.Now,
                        PhoneNumber = phone.IncomingPhoneNumber,
                        SimCardNumber = phone.SimCardNumber
                    };
                }
                if (state == PhoneStateEnum.Connected && !_call.Answered)
                {
                    _call.Answered = true;
                    _call.CallStartTime = DateTime.Now;
                }
            }

            if (state == PhoneStateEnum.Incoming)
            {
                FireAlert(new Alert
                {
                    AlertType = Alert.AlertTypes.IncomingPhoneCall,
                    AlertData = phone.IncomingPhoneNumber,
                    ActionFlags = Alert.AlertActionFlags.BringToFront | Alert.AlertActionFlags.DeviceWakeUp
                });
            }
            else if (state == PhoneStateEnum.Idle)
            {
                EmergencyCallUsed = false;
                var alerts = GetModel("Alert") as AlertModel;
                if (alerts != null)
                {
                    foreach (var alert in alerts.FindAlerts(Alert.AlertTypes.IncomingPhoneCall))
                        alert.AlertCancelled();
                }
                if (ended)
                    CallFinished(finished);
            }
            OnPhoneStateChanged?.Invoke(this);
        }

        private void CallFinished(PhoneCallStats call)
        {
            int seconds = call.Answered ? (int)(DateTime.Now - call.CallStartTime).TotalSeconds : 0;
            _log.InfoFormat("{0} {1} ended, answered {2}, {3}s", call.PhoneCallType, call.PhoneNumber, call.Answered, seconds);
            ReportToMcc(call.PhoneCallType, seconds, call.PhoneNumber, string.Empty, call.SimCardNumber);
            if (call.PhoneCallType != PhoneCallTypes.IncomingCall || call.Answered)
                return;

            var missed = new MissedCall { ProfileId = _profileId, Number = call.PhoneNumber ?? string.Empty, CallDateTime = call.CallStartTime, New = true };
            Database.GetConnection().InsertAsync(missed).Wait();
            missed.Name = FindName(missed.Number);
            lock (_sync)
                _missedCalls.Insert(0, missed);
            MissedCallsChanged();
        }

        private void ReportToMcc(PhoneCallTypes type, int seconds, string number, string sms, string simCardNumber = null)
        {
            try
            {
                var dataHandler = (ServicesList.Instance["Mcc"] as InterfaceCommsService)?.DataHandler;
                dataHandler?.SendPhoneCallReport(type, seconds, number ?? string.Empty, simCardNumber ?? Provider?.SimCardNumber ?? string.Empty, sms ?? string.Empty);
            }
            catch (Exception ex)
            {
                _log.Error("ReportToMcc: " + ex.Message, ex);
            }
        }

        private void FireAlert(Alert alert)
        {
            (GetModel("Alert") as AlertModel)?.AddAlert(alert, true);
        }

        private void DataHandler_OnPhoneBook(object data, int ownerId)
        {
            var list = data as List;
            if (list == null)
                return;
            lock (_sync)
            {
                if (list.ListType == ListTypes.FleetPhoneBook && ownerId == _fleetId)
                    _fleetPhoneBook = list;
                else if (list.ListType == ListTypes.DriverPhoneBook && ownerId == _driverId)
                    _driverPhoneBook = list;
                else
                    return;
            }
            SavePhoneBook(list, ownerId);
        }

        private void Comms_InitDataChanged()
        {
            var comms = ServicesList.Instance["Mcc"] as InterfaceCommsService;
            // A new fleet drops the old fleet's phone book.
            if (comms == null || comms.FleetId <= 0 || comms.FleetId == _fleetId)
                return;
            List book;
            lock (_sync)
            {
                _fleetId = comms.FleetId;
                book = _fleetPhoneBook = new List(ListTypes.FleetPhoneBook);
            }
            SavePhoneBook(book, _fleetId);
        }

        private void LoginService_OnLoginStatusChanged(string providerName, LoginResult result)
        {
            if (providerName == MccLogin && result.IsStatusChangeSuccessful && result.Status == LoginStatus.LoggedIn && result.User != null)
                SetDriver(result.User.UserName);
        }

        private void SetDriver(string userName)
        {
            int driverId;
            // The dispatch login's user name is the driver id; another driver drops the old driver's book.
            if (!int.TryParse(userName, out driverId) || driverId == _driverId)
                return;
            List book;
            lock (_sync)
            {
                _driverId = driverId;
                book = _driverPhoneBook = new List(ListTypes.DriverPhoneBook);
            }
            SavePhoneBook(book, driverId);
        }

        private void ListModel_CheckListBeingUsed(ListId listId, ref bool isBeingUsed)
        {
            lock (_sync)
            {
                if (_fleetPhoneBook.Id.Equals(listId) || _driverPhoneBook.Id.Equals(listId))
                    isBeingUsed = true;
            }
        }

        private string FindName(string number)
        {
            var wanted = WithoutSpaces(number);
            if (string.IsNullOrEmpty(wanted))
                return string.Empty;
            return CombinedPhoneBook.OfType<PhoneItem>().FirstOrDefault(p => WithoutSpaces(p.PhoneNumber) == wanted)?.Name ?? string.Empty;
        }

        private static string WithoutSpaces(string number)
        {
            return (number ?? string.Empty).Replace(" ", string.Empty);
        }
    }
}
