/*
 * Declares the menu entries a profile can show. AppNames lists every kind of entry, and each App
 * row, keyed by an auto-increment Id, ties one of them to a profile, a menu position, a display
 * name and launch details.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	public enum AppNames { Home, PreTrip, PostTrip, Defects, FleetServices, SilentMode, RoadSafetyPlan, PDF, RoadBlocks, PostDutyEvents, Payslip, PreviousPreTrip, Leave, MassDeclaration, Weighbridge,
		Login, Jobs, Messages, Break, Phone, SMS, EmergencyCall, DriverPoints, Fuel, Mass, IAP, EDocs, JobState, EngineData, Assets, VehicleUsage,
		DefectReport, IncidentReport, Inspection, SafeJourneyPlan, TripAnswer, ThirdParty, Browser, Map, PageBreak, Settings }

	public class App
	{
		[SQLite.AutoIncrement, SQLite.PrimaryKey]
		public int Id { get; set; }

		/// <summary>
		/// Defaults IsLoginRequired to true, so an entry built in code needs a login unless the
		/// caller clears the flag.
		/// </summary>
		public App()
		{
			IsLoginRequired = true;
		}

		public int ProfileId { get; set; }
		public AppNames AppName { get; set; }
		public int MenuPosition { get; set; }
		public string DisplayName { get; set; }
		public bool IsLoginRequired { get; set; }
		public string PackageName { get; set; }
		public string Arguments { get; set; }
	}
}
