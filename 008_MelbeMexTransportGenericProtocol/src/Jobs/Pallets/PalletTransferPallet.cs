using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets
{
	/// <summary>
	/// A pallet of a pallet transfer booking: its reference and quantity.
	/// Wire form: version, length, pallet ref, quantity.
	/// </summary>
	public class PalletTransferPallet : IPacketEncode
	{
		private const int _versionNumber = 1;

		public string Pallet { get; set; } = string.Empty;
		public int Quantity { get; set; }

		public void Decode(byte[] data, ref int index)
		{
			// The version is discarded; Pallet and Quantity are read in the same order whatever
			// its value.
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			Pallet = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			Quantity = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			// Any bytes past Quantity inside length are skipped, so a longer payload still leaves
			// index at the next item.
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				BaseLayer.WriteString(payload, Pallet, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.Write4ByteInteger(payload, Quantity);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
