namespace MelbeMex.Sys.GPS
{
	/// <summary>
	/// The raw sentences of a GPS receiver.
	/// </summary>
	public interface IGPSRaw
	{
		event GPSRawValueChanged RawValue;
		event GPSRawValueChanged NMEARawValue;
		event GPSRawValueChanged GPRMCRawValue;
		event GPSRawValueChanged GPGGARawValue;
		event GPSRawValueChanged GPZDARawValue;
		event ErrorCallbackDelegate Error;
	}
}
