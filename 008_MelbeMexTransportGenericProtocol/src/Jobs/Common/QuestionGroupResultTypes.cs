namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common
{
	/// <summary>
	/// Numbered from 0 in the order declared. DriveOutput1 means a warning exit and DriveOutput2
	/// means a failure exit.
	/// </summary>
	public enum QuestionGroupResultTypes
	{
		/// <summary>
		/// Results are suppressed.
		/// </summary>
		Nothing,

		/// <summary>
		/// Vehicle exited in a warning condition.
		/// </summary>
		DriveOutput1,

		/// <summary>
		/// Vehicle exited in a failure condition.
		/// </summary>
		DriveOutput2,
		Blink,
		High,
		DoNothing = Nothing,
	}
}
