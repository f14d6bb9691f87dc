using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney
{
	/// <summary>
	/// A status change of a safe journey plan from the base (accepted, cancelled...); the unit acknowledges EventBaseId.
	/// Body: event base id, plan id, event type.
	/// </summary>
	public class SafeJourneyPlanSimpleEventBaseSegment : SegmentLayer
	{
		public SafeJourneyPlanSimpleEventBaseSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.SafeJourneySimpleEventBase;
		}

		public SafeJourneyPlanSimpleEventBaseSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.SafeJourneySimpleEventBase)
		{
		}

		public int EventBaseId { get; set; }
		public int SjpId { get; set; }
		public SafeJourneyEventType EventType { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, EventBaseId);
			Write4ByteInteger(ms, SjpId);
			ms.WriteByte((byte)EventType);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			EventBaseId = Read4ByteInteger(d, ref i);
			SjpId = Read4ByteInteger(d, ref i);
			EventType = (SafeJourneyEventType)d[i++];
		}
	}
}
