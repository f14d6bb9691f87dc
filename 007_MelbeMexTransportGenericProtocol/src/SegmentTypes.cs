namespace MelbeMex.Transport.GenericProtocol.Fatigue
{
    /// <summary>
    /// Defines the fatigue segment types used to identify which segment to create in
    /// the packet factory
    /// </summary>
	public enum FatigueSegmentTypes
	{
        /// <summary>
        /// These codes are the wire type bytes used to pick a segment class; changing one breaks
        /// compatibility with peers already using it.
        /// </summary>
        RequestDriverBreaks = 0x33,
        DriverOnBreak = 0x34,
        RequestDriverBreaches = 0x35,

		SendDriverBreaks = 0x3d,
		SendDriverBreaches = 0x3f,

		DriverRetrospectiveBreak = 0x41,

        /// <summary>
        /// Hex 0x43 is decimal 67.
        /// </summary>
        RequestDriverFatigueSummary = 0x43, //67
        SendDriverFatigueSummary = 0x44,

        /// <summary>
        /// The request and reply for work hours use consecutive codes, 0x45 and 0x46.
        /// </summary>
        RequestFatigueHour = 0x45,
        SendFatigueHour = 0x46,
        RequestReprocessFatigue = 0x47
    }

	/// <summary>
	/// Work types
	/// </summary>
	public enum WorkType : byte
	{
		/// <summary>
		/// Driving
		/// </summary>
        Driving = 0x01,
		/// <summary>
		/// TwoUp
		/// </summary>
        TwoUp = 0x02,
		/// <summary>
		/// Short Rest
		/// </summary>
        ShortRest = 0x03,
		/// <summary>
		/// Stationary rest
		/// </summary>
        StationaryRest = 0x04,
		/// <summary>
		/// non driving work
		/// </summary>
        NonDringWork = 0x05,
		/// <summary>
		/// Non Stationary Rest
		/// </summary>
		NonStationaryRest = 0x07,
		DualDrivers = TwoUp,
		NonDrivingWork = NonDringWork,
	}
}
