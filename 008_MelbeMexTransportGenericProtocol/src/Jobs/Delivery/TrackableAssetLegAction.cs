using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery
{
	/// <summary>
	/// Add or drop a trackable asset: the asset list and the unique key of the asset.
	/// Wire form: version, length, the LegAction body, then TrackableAssetListId, TrackableAssetUniqueKey.
	/// </summary>
	public class TrackableAssetLegAction : LegAction
	{
		private int _versionNumber = 1;

		public ListId TrackableAssetListId { get; set; } = new ListId();
		public int TrackableAssetUniqueKey { get; set; }

		public TrackableAssetLegAction()
		{
			LegActionType = LegActionTypes.AddAsset;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			TrackableAssetListId = ReadListId(data, ref index);
			TrackableAssetUniqueKey = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream m = new MemoryStream())
			{
				base.Encode(m);
				TrackableAssetListId.Encode(m);
				BaseLayer.Write4ByteInteger(m, TrackableAssetUniqueKey);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)m.Length);
				BaseLayer.CopyStream(m, stream);
			}
		}

		private static ListId ReadListId(byte[] data, ref int index)
		{
			ListId listId = new ListId();
			listId.Decode(data, ref index);
			return listId;
		}
	}
}
