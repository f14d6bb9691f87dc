namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bin
{
	/// <summary>
	/// Enum to describe pre population of 'Actual Weight' when this variable cannot be supplied by the author (eg. added at runtime on device)
	/// </summary>
	public enum PrepopulateActualWeightFlag
	{
		// Note: the values in this enum must remain constant to maintain data backwards compatibility
		
		/// <summary>
		/// Do not prepopulate any weight information and allow free input 
		/// </summary>
		No = 0,

		/// <summary>
		/// Prepopulate the Actual weight with the estimated weight where applicable
		/// </summary>
		Yes = 1,

		/// <summary>
		/// Mass declaration elsewhere
		/// </summary>
		Elsewhere = 2,
	}
}
