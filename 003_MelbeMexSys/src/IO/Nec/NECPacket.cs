using MelbeMex.Sys.Threading;

namespace MelbeMex.Sys.IO.Nec
{
	/// <summary>
	/// One NEC message: its type and payload. Lower Priority values are sent first (1 by default). SentEvent is
	/// set when the unit acknowledges the packet, TxFailEvent when every try went unacknowledged or the link
	/// was closed first.
	/// </summary>
	public class NECPacket
	{
		public NECPacket(MessageType messageType, byte[] payload)
		{
			MessageType = messageType;
			Payload = payload ?? new byte[0];
			Priority = 1;
		}

		public MessageType MessageType { get; set; }

		public byte[] Payload { get; set; }

		public int Priority { get; set; }

		/// <summary>
		/// The sequence number it went out (or came in) with.
		/// </summary>
		public byte Sequence { get; set; }

		public IResetEvent SentEvent { get; set; }

		public IResetEvent TxFailEvent { get; set; }
	}
}
