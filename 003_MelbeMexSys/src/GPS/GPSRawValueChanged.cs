namespace MelbeMex.Sys.GPS
{
	/// <summary>
	/// A raw sentence read from a GPS receiver.
	/// </summary>
	public delegate void GPSRawValueChanged(IGPSRaw sender, string rawValue);
}
