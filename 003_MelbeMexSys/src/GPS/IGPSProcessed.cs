namespace MelbeMex.Sys.GPS
{
	/// <summary>
	/// The decoded positions of a GPS receiver.
	/// </summary>
	public interface IGPSProcessed
	{
		GPRMCPosition Position { get; }
		event GPSValueChanged GPRMCReceived;
		event GPSValueChanged ValidChanged;
	}
}
