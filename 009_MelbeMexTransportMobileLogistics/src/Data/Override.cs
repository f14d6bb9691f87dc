using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	/// <summary>
	/// This class holds the overrides which can be set in the configuration screen.
	/// The override have an associated name whice might not be unique. All
	/// overrides will be selected and applied to the matching profile as they are 
	/// read into the classes.
	/// </summary>
	public class Override 
	{
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
	    /// <summary>
	    /// Refers to Profile.Id. Names may repeat, so every row for a profile is read and applied
	    /// in turn.
	    /// </summary>
	    public int ProfileId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
	}
}
