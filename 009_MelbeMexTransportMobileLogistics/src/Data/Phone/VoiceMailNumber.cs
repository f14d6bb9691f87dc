using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.Phone
{
	/// <summary>
	/// Holds the voice mail associated with an which is to 
	/// be used with a specific network.
	/// </summary>
	public class VoiceMailNumber
	{
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        /// <summary>
        /// Name identifies the network this number is used with.
        /// </summary>
        public string Name { get; set; }
        public string Number { get; set; }

	}
}
