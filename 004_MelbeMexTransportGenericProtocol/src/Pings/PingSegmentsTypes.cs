namespace MelbeMex.Transport.GenericProtocol.Pings
{
	/// <summary>
	/// Segment types for pings
	/// </summary>
	public enum PingSegmentsTypes
	{
		/// <summary>
		/// Ping Segment
		/// </summary>
		Ping = (int)SegmentTypes.PingSegments + 1,
		/// <summary>
		/// Pong Segment
		/// </summary>
		Pong = Ping + 1,
	}

}
