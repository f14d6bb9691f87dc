using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	/// <summary>
	/// This class is used to store data for a dispatch record
	/// </summary>
	public class PhotoImage
	{
        /// <summary>
        /// Rows belong to one profile and tie an image to a dispatch and leg.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public int DispatchId { get; set; }

        public int LegId { get; set; }

        /// <summary>
        /// The original image which needs processing to output it to the correct format/size
        /// </summary>
        public byte[] Image { get; set; }
    }
}
