using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets
{
	/// <summary>
	/// A pallet transfer between a sender and a receiver account, each picked from a list.
	/// Wire form: version, length, the CompletedAction body, then TransferType, SenderListId, SenderUniqueKey, SenderAccount, ReceiverListId, ReceiverUniqueKey, ReceiverAccount, DocketNumber, Pallets.
	/// </summary>
	public class PalletTransferCompletedAction : CompletedAction
	{
		private int _versionNumber = 1;

		public PalletTransferTypes TransferType { get; set; } = PalletTransferTypes.None;
		public int SenderListId { get; set; }
		public int SenderUniqueKey { get; set; }
		public string SenderAccount { get; set; } = string.Empty;
		public int ReceiverListId { get; set; }
		public int ReceiverUniqueKey { get; set; }
		public string ReceiverAccount { get; set; } = string.Empty;
		public string DocketNumber { get; set; } = string.Empty;
		public List<PalletLoad> Pallets { get; set; } = new List<PalletLoad>();
		/// <summary>
		/// BookingRefs is not in the summary's wire form; it goes last, after Pallets, as a count
		/// and then each ref.
		/// </summary>
		public List<PalletTransferBookingRef> BookingRefs { get; set; } = new List<PalletTransferBookingRef>();

		public PalletTransferCompletedAction()
		{
			LegActionType = LegActionTypes.PalletTransfer;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			// start is taken before the base body, so the length check and the skip both count the
			// base fields.
			base.Decode(data, ref index);
			TransferType = (PalletTransferTypes)BaseLayer.Read4ByteInteger(data, ref index);
			SenderListId = BaseLayer.Read4ByteInteger(data, ref index);
			SenderUniqueKey = BaseLayer.Read4ByteInteger(data, ref index);
			SenderAccount = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			ReceiverListId = BaseLayer.Read4ByteInteger(data, ref index);
			ReceiverUniqueKey = BaseLayer.Read4ByteInteger(data, ref index);
			ReceiverAccount = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			DocketNumber = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			Pallets = PalletLoad.ReadList(data, ref index);
			BookingRefs = new List<PalletTransferBookingRef>();
			// The BookingRefs count is read only if bytes remain within length; a payload that
			// ends after Pallets gives an empty list. Encode always writes the count, even zero.
			for (int n = index - start < length ? BaseLayer.ReadMoreFlag(data, ref index) : 0; n > 0; n--)
			{
				PalletTransferBookingRef bookingRef = new PalletTransferBookingRef();
				bookingRef.Decode(data, ref index);
				BookingRefs.Add(bookingRef);
			}
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				// Field order here must match Decode exactly; the reader has no tags, only
				// position.
				base.Encode(payload);
				BaseLayer.Write4ByteInteger(payload, (int)TransferType);
				BaseLayer.Write4ByteInteger(payload, SenderListId);
				BaseLayer.Write4ByteInteger(payload, SenderUniqueKey);
				BaseLayer.WriteString(payload, SenderAccount, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.Write4ByteInteger(payload, ReceiverListId);
				BaseLayer.Write4ByteInteger(payload, ReceiverUniqueKey);
				BaseLayer.WriteString(payload, ReceiverAccount, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteString(payload, DocketNumber, BaseLayer.NO_MAX_LENGTH);
				PalletLoad.WriteList(payload, Pallets);
				BaseLayer.WriteMoreFlag(payload, BookingRefs.Count);
				foreach (PalletTransferBookingRef bookingRef in BookingRefs)
					bookingRef.Encode(payload);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
