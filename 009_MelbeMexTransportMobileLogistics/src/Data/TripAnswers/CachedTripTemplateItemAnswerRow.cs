using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers
{
    /// <summary>
    /// Used to store template answers in a separate table joined by rowid to the CachedTripTemplateAnswer
    /// Allows for binary blobs to be stored efficiently.
    /// </summary>
    public class CachedTripTemplateItemAnswerRow
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        /// <summary>
        /// Holds CachedTripTemplateAnswer.Id; rows with a matching value make up that answer's item
        /// list.
        /// </summary>
        public int TripTemplateAnswerId { get; set; }

        public byte[] Data { get; set; }
    }
}
