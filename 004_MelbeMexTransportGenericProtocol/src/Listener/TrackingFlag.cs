namespace MelbeMex.Transport.GenericProtocol.Listener
{
	/// <summary>
	/// One flag of a tracking report: its kind and its 32-bit value.
	/// </summary>
	public class TrackingFlag
	{
		public TrackingFlag() { }

		public TrackingFlag(TrackingFlagTypes flagType, uint value)
		{
			FlagType = flagType;
			Value = value;
		}

		public TrackingFlagTypes FlagType { get; set; }
		public uint Value { get; set; }
	}
}
