namespace MelbeMex.Sys.Comms
{
	/// <summary>
	/// Traffic counts of a link; a copy is handed out, so a reader sees one moment.
	/// </summary>
	public class CommsCounters
	{
		public int PacketsSent;
		public int PacketsReceived;
		public int AcksSent;
		public int AcksReceived;
		public int Retries;
		public int SendFailures;
		public int ChecksumErrors;
		public int FramingErrors;
		public int DuplicatesReceived;

		public CommsCounters Clone()
		{
			return (CommsCounters)MemberwiseClone();
		}
	}
}
