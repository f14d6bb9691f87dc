using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets
{
	/// <summary>
	/// A booking of a pallet transfer: its reference, the vendor (list id and item unique key) and its pallets.
	/// Wire form: version, length, booking ref, vendor list id, vendor unique key, pallet count, pallets.
	/// </summary>
	public class PalletTransferBookingRef : IPacketEncode
	{
		private const int _versionNumber = 1;

		public string BookingRef { get; set; } = string.Empty;
		public int VendorListId { get; set; }
		public int VendorUniqueKey { get; set; }
		public List<PalletTransferPallet> Pallets { get; set; } = new List<PalletTransferPallet>();

		public void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			BookingRef = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			VendorListId = BaseLayer.Read4ByteInteger(data, ref index);
			VendorUniqueKey = BaseLayer.Read4ByteInteger(data, ref index);
			Pallets = new List<PalletTransferPallet>();
			for (int n = BaseLayer.ReadMoreFlag(data, ref index); n > 0; n--)
			{
				PalletTransferPallet pallet = new PalletTransferPallet();
				pallet.Decode(data, ref index);
				Pallets.Add(pallet);
			}
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				BaseLayer.WriteString(payload, BookingRef, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.Write4ByteInteger(payload, VendorListId);
				BaseLayer.Write4ByteInteger(payload, VendorUniqueKey);
				BaseLayer.WriteMoreFlag(payload, Pallets.Count);
				foreach (PalletTransferPallet pallet in Pallets)
					pallet.Encode(payload);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
