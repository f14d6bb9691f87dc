using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	/// <summary>
	/// This class is used to store data for a generic pre trip record
	/// </summary>
	public class PreTripData
	{
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        /// <summary>
        /// Tells a pre-trip record from a post-trip one.
        /// </summary>
        public bool IsPreTrip { get; set; }

	    /// <summary>
	    /// List and template ids are stored with their versions so the exact revision used can be
	    /// looked up.
	    /// </summary>
	    public int QuestionListId { get; set; }
	    public int QuestionListVersion { get; set; }
        
	    public int TripTemplateId { get; set; }
	    public int TripTemplateVersion { get; set; }

    }
}
