namespace MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport
{
	/// <summary>
	/// Incident association type.
	/// </summary>
	public enum AssociationType : byte
	{
		/// <summary>
		/// Vehicle.
		/// </summary>
		Vehicle,

		/// <summary>
		/// Driver.
		/// </summary>
		Driver,

		/// <summary>
		/// Assets e.g. MobileTemperature Sensor/Bin.
		/// </summary>
		Asset,
		Equipment,
	}

	/// <summary>
	/// Incident status.
	/// </summary>
	public enum IncidentStatus : byte
	{
		/// <summary>
		/// Incident has been open.
		/// </summary>
		Open,

		/// <summary>
		/// Incident has been closed.
		/// </summary>
		Closed,
		Unconfirmed,
	}
}
