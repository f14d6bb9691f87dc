using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    /// <summary>
    /// This class is used to store audio settings for the local speaker
    /// </summary>
    public class SpeakerData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Alert volume is stored per profile.
        /// </summary>
        public int ProfileId { get; set; }

        public int CurrentAlertVolume { get; set; }

    }
}
