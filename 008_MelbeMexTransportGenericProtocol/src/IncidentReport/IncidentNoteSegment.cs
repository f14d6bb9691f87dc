using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport
{
	/// <summary>
	/// A note the driver adds to an incident.
	/// Body: incident id, note.
	/// </summary>
	public class IncidentNoteSegment : SegmentLayer
	{
		public IncidentNoteSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.IncidentNote;
		}

		public IncidentNoteSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.IncidentNote)
		{
		}

		public int IncidentId { get; set; }
		public string Note { get; set; }

		/// <summary>
		/// Field order is the wire order and must match DecodeFields: a 4-byte incident id, then
		/// the note with MessageForwardStringOptions.
		/// </summary>
		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, IncidentId);
			WriteString(ms, Note, MessageForwardStringOptions);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			IncidentId = Read4ByteInteger(d, ref i);
			Note = ReadString(d, ref i, MessageForwardStringOptions);
		}
	}
}
