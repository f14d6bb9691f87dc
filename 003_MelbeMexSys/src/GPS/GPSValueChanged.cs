namespace MelbeMex.Sys.GPS
{
	/// <summary>
	/// A decoded GPS position.
	/// </summary>
	public delegate void GPSValueChanged(IGPSProcessed sender, GPRMCPosition position);
}
