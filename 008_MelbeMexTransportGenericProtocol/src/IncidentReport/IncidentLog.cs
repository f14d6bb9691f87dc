using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport
{
	/// <summary>
	/// One entry in an incident's history; same wire form as a DefectLog: version, length, event type (2 bytes),
	/// time, user, description.
	/// </summary>
	public class IncidentLog : IPacketEncode
	{
		/// <summary>
		/// Written first on the wire. Decode reads this version and ignores it, relying on the
		/// length prefix instead.
		/// </summary>
		private const int _versionNumber = 1;

		public EventType EventType { get; set; }
		public DateTime TimeStamp { get; set; }
		public string User { get; set; }
		public string Description { get; set; }

		public void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			// Byte count of the body that follows. A reader uses it to step past fields that a
			// newer writer appended.
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			// EventType takes two bytes on the wire, so its values must fit in a short.
			EventType = (EventType)BaseLayer.Read2ByteInteger(data, ref index);
			TimeStamp = BaseLayer.ReadDateTime(data, ref index);
			User = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
			Description = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
			int parsedLength = index - start;
			// Example: a length of 30 with 24 bytes parsed skips 6 unknown trailing bytes. A
			// shorter length never moves index back.
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			// The body is built in its own stream first because its length has to be written
			// before it.
			using (MemoryStream payload = new MemoryStream())
			{
				BaseLayer.Write2ByteInteger(payload, (short)EventType);
				BaseLayer.WriteDateTime(payload, TimeStamp);
				BaseLayer.WriteString(payload, User, BaseLayer.MessageForwardStringOptions);
				BaseLayer.WriteString(payload, Description, BaseLayer.MessageForwardStringOptions);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
