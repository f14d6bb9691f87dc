using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset
{
	/// <summary>
	/// Tells the base an association change reached the unit.
	/// </summary>
	public class AssociationMessageReceivedSegment : SegmentLayer
	{
		public AssociationMessageReceivedSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.AssociationMessageReceived;
		}

		public AssociationMessageReceivedSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.AssociationMessageReceived)
		{
		}

		public int MessageId { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, MessageId);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			MessageId = Read4ByteInteger(d, ref i);
		}
	}
}
