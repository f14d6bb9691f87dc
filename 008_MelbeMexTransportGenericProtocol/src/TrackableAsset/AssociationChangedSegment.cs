using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset
{
	/// <summary>
	/// The base changed the association of an asset; the unit answers AssociationMessageReceived with MessageId.
	/// </summary>
	public class AssociationChangedSegment : SegmentLayer
	{
		public AssociationChangedSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.AssociationChange;
		}

		public AssociationChangedSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.AssociationChange)
		{
		}

		public int MessageId { get; set; }
		public int AssetUniqueId { get; set; }
		public AssociationTypes AssociationType { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, MessageId);
			Write4ByteInteger(ms, AssetUniqueId);
			// The association type goes as a single byte, so its values must fit 0–255; decode
			// casts the byte straight back without checking that it names a defined value.
			ms.WriteByte((byte)AssociationType);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			MessageId = Read4ByteInteger(d, ref i);
			AssetUniqueId = Read4ByteInteger(d, ref i);
			AssociationType = (AssociationTypes)d[i++];
		}
	}
}
