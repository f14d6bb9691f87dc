using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// Settings a pallet job template gives the jobs made from it.
	/// Wire form: version, length, flags (1 single pickup/delivery leg, 2 select division, 4 driver ad hoc items,
	/// 8 pallet transfer used, 16 trackable asset leg actions used), at-site minutes, transfer client list id and unique key.
	/// </summary>
	public class PalletJobTemplateInfo : IPacketEncode
	{
		private int _versionNumber = 1;

		public bool SinglePickupDeliveryLeg { get; set; }
		public bool SelectDivision { get; set; }
		public bool DriverAdhocItems { get; set; }
		public bool PalletTransferUsed { get; set; }
		public bool TrackableAssetLegActionsUsed { get; set; }
		/// <summary>
		/// Minutes the driver is expected to stay at site, 0 when not set.
		/// </summary>
		public int AtSite { get; set; }
		public int PalletTransferClientListId { get; set; }
		public int PalletTransferClientUniqueKey { get; set; }

		public void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			int flags = BaseLayer.ReadMoreFlag(data, ref index);
			SinglePickupDeliveryLeg = (flags & 1) != 0;
			SelectDivision = (flags & 2) != 0;
			DriverAdhocItems = (flags & 4) != 0;
			PalletTransferUsed = (flags & 8) != 0;
			TrackableAssetLegActionsUsed = (flags & 16) != 0;
			AtSite = BaseLayer.Read4ByteInteger(data, ref index);
			PalletTransferClientListId = BaseLayer.Read4ByteInteger(data, ref index);
			PalletTransferClientUniqueKey = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				BaseLayer.WriteMoreFlag(payload, (SinglePickupDeliveryLeg ? 1 : 0) | (SelectDivision ? 2 : 0) | (DriverAdhocItems ? 4 : 0)
					| (PalletTransferUsed ? 8 : 0) | (TrackableAssetLegActionsUsed ? 16 : 0));
				BaseLayer.Write4ByteInteger(payload, AtSite);
				BaseLayer.Write4ByteInteger(payload, PalletTransferClientListId);
				BaseLayer.Write4ByteInteger(payload, PalletTransferClientUniqueKey);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
