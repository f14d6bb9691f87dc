/*
 * Holds one device profile's settings as a SQLite row. These cover unit identity, the MCC address
 * and port, wireless network name and key, vehicle display name and fuel burn target. It also
 * keeps the ids and versions of the defect, incident and fuel type lists in use.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	/// <summary>
	/// This class holds the profile details for a specific profile
	/// </summary>
	public class Profile
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }
		public string Title { get; set; }
		public string UnitSerialNumber { get; set; }
		public int FleetId { get; set; }
		public int UnitId { get; set; }
 		public int MobileId { get; set; }
		public string MccAddress { get; set; }
		public int MccPort { get; set; }
		public string SSID { get; set; }
		public string PreSharedKey { get; set; }
		public bool SatelliteActiveMessageSent { get; set; }
		public string VehicleDisplayName { get; set; }
		public float FuelBurnRateTarget { get; set; }
        public int DefectTemplateUniqueKey { get; set; }
        public int DefectTemplateListId { get; set; }
        public int DefectTemplateListVersion { get; set; }
	    public int IncidentTemplateListId { get; set; }
	    public int FuelTypeListId { get; set; }
	    public int FuelTypeListUniqueKey { get; set; }

        /// <summary>
        /// Parameterless constructor lets the SQLite mapper create instances when it reads rows.
        /// </summary>
        public Profile() { }
	}
}
