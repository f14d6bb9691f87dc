namespace MelbeMex.Transport.GenericProtocol.Listener
{
	/// <summary>
	/// Segment types of a tracking (status) report, in the listener block.
	/// </summary>
	public enum ListenerSegmentTypes
	{
		Tracking = (int)SegmentTypes.ListenerSegments + 1,
		Gps = Tracking + 1,
	}
}
