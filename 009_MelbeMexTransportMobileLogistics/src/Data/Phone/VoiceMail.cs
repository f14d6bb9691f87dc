using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.Phone
{
    /// <summary>
    /// Holds settings for DTMF dial tones
    /// as well as the fact that there is a voicemail
    /// waiting.
    /// </summary>
    public class VoiceMail
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        /// <summary>
        /// Phone volume settings and the voicemail-waiting flag are kept per profile.
        /// </summary>
        public bool HasVoiceMail { get; set; }

        /// <summary>
        /// Current volume level of the speaker on the phone.
        /// </summary>
        public int CurrentPhoneVolume { get; set; }
        /// <summary>
        /// The volume setting for the dial tone
        /// </summary>
        public int DialToneVolumeLevel { get; set; }
    }
}
