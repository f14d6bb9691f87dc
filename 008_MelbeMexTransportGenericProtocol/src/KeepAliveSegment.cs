using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// Tells the base the unit is still there; it carries no fields (the header has the position).
	/// </summary>
	public class KeepAliveSegment : SegmentLayer
	{
		public KeepAliveSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.KeepAlive;
		}

		public KeepAliveSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.KeepAlive)
		{
		}

		protected override bool EncodeFields(MemoryStream stream)
		{
			return true;
		}
	}
}
