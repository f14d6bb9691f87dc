using System;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;
using MelbeMex.Sys.Threading;
using log4net;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Sys;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public delegate void IPhoneModelEvent(IPhoneModel phoneModel);

    /// <summary>
    /// From most to least restricted: no dialling, phone book only, or any number.
    /// </summary>
    public enum PublicPhoneAccess
    {
        Disabled,
        FleetPhoneBook,
        FreeDial
    }

    /// <summary>
    /// One call record; SimCardNumber names the SIM in use when the call was made.
    /// </summary>
    public struct PhoneCallStats
    {
        public PhoneCallTypes PhoneCallType;
        public bool Answered;
        public DateTime CallStartTime;
        public string PhoneNumber;
        public string SimCardNumber;
    }

    /// <summary>
    /// PhoneBookAndBreak is the limited menu shown in breaks-only mode.
    /// </summary>
    public enum PhoneMenu
    {
        None,
        PhoneBookAndBreak,
        All
    }

    /// <summary>
    /// Phone state for the UI. Each event passes the model itself, so handlers read the changed
    /// value from it.
    /// </summary>
    public interface IPhoneModel : IModel, ISummary
    {
        event IPhoneModelEvent OnSmsReadChanged;
        event IPhoneModelEvent OnSmsUpdated;
        event IPhoneModelEvent OnGprsActiveChanged;
        event IPhoneModelEvent OnVoiceMailReceived;
        event IPhoneModelEvent OnSimCardChanged;
        event IPhoneModelEvent OnSignalStrengthChanged;
        event IPhoneModelEvent OnSignalConnectionChanged;
        event IPhoneModelEvent OnPhoneStateChanged;

        /// <summary>
        /// True if there are unread SMS messages, false if all read
        /// </summary>
        bool UnreadSmsMessages { get; }

        /// <summary>
        /// True if gprs has been activated
        /// </summary>
        bool GprsStatus { get; }

        /// <summary>
        /// True if the server mentioned to "Press *86 to retreive voice-mail messages 
        /// False if not.
        /// </summary>
        bool VoiceMailReceived { get; }


        ListId FleetPhoneBookId { get; }

        /// <summary>
        /// A driver's own phone book id, kept apart from the fleet book.
        /// </summary>
        ListId GetDriversPhoneBookId(int driverId);

        PhoneMenu Menu { get; set; }

        /// <summary>
        /// Start dialling a phone number, useful for calling from the whereis/jobs screens, or other areas
        /// </summary>
        /// <param name="number">Number to call</param>
        /// <param name="checkPhonebook">If true the combined fleet/driver phone book will be checked to mark
        /// if the number dialled is from the phone book, otherwise this is for situtations where we need to call
        /// a number that is not in phone book</param>
        /// <returns>True if call can be made, false otherwise</returns>
        bool StartCall(string number, bool checkPhonebook);

        /// <summary>
        /// Ends the call begun by StartCall or StartEmergencyCall.
        /// </summary>
        void StopCall();

        /// <summary>
        /// The raw sim card slot that is currently selected, 0 for default
        /// </summary>
        int SimCardSlot { get; }

        /// <summary>
        /// True if connected to the cell network
        /// </summary>
        bool HasSignal { get; }

        /// <summary>
        /// Signal strength measured from cell network (0 to 31) where -1 is unknown
        /// </summary>
        int SignalStrength { get; }

        /// <summary>
        /// Is the emergency call enabled?
        /// </summary>
        bool EmergencyCallUsed { get; }

        /// <summary>
        /// Emergency call could be running until ignition off, or enabled
        /// just a oneshot - for now, just a oneshot
        /// </summary>
        void StartEmergencyCall();

        /// <summary>
        /// Check if the phone number is in the combined phone book - or being
        /// called from the jobs model.  Useful to know if we should bypass
        /// the landscape block for brekas only mode
        /// </summary>
        /// <param name="number">the string number to call</param>
        bool CombinedPhoneBookContains(string number);

        /// <summary>
        /// Whether we are online or not
        /// </summary>
        bool IsOnCall { get; }

        /// <summary>
        /// The body dial tone volume (needs to be set mainly to remain consistent when
        /// switching between online and offline states.
        /// 0 to 9
        /// </summary>
        int DialToneVolumeLevel { get; set; }
    }
}
