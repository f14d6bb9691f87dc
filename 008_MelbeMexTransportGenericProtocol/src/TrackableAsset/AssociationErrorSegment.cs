using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset
{
	/// <summary>
	/// The base refused an association of the asset.
	/// </summary>
	public class AssociationErrorSegment : SegmentLayer
	{
		public AssociationErrorSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.AssociationError;
		}

		public AssociationErrorSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.AssociationError)
		{
		}

		public int AssetUniqueId { get; set; }
		public string Message { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, AssetUniqueId);
			WriteString(ms, Message);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			AssetUniqueId = Read4ByteInteger(d, ref i);
			Message = ReadString(d, ref i);
		}
	}
}
