/*
 * Holds device-wide display and notification preferences as one SQLite table with an
 * auto-increment key. The two enums give the choices for how fuel use and time are shown.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	public enum FuelUsageDisplay { Gallons, Litres, Percentage, Per100Km, PerKm, MPG }
	/// <summary>
	/// The member names start with an underscore because a C# identifier cannot begin with a digit,
	/// as in _12hr.
	/// </summary>
	public enum DateAndTimeDisplay { _12hr, _24hr, DateAndTime, TimeOnly, DateOnly }

	public class AppSettings
	{
		[SQLite.AutoIncrement, SQLite.PrimaryKey]
		public int Id { get; set; }
		public float CurrentTextSize { get; set; }
		public bool CheckGpsComplete { get; set; }
		public long LastUpdateCheckTimeTicks { get; set; }
		public bool AlertSound { get; set; }
		public bool ShowJobNotifications { get; set; }
		public bool JobSound { get; set; }
		public bool ShowMessageNotifications { get; set; }
		public bool MessageSound { get; set; }
		public bool UseLightTheme { get; set; }
		public int SelectedProfile { get; set; }
		public bool KioskModeEnabled { get; set; }
		public FuelUsageDisplay FuelDisplay { get; set; }
		public DateAndTimeDisplay TimeDisplay { get; set; }
	}
}
