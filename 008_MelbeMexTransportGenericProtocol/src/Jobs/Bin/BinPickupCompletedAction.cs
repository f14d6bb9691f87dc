using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bin
{
	/// <summary>
	/// A bin pick up: the vessels and weight collected, with the docket number.
	/// Wire form: version, length, the CompletedAction body, then Quantity, ActualWeightKg, DocketNumber, then each reason list (delay, futile, missed, miscellaneous) and the reason chosen from it (-1 for none).
	/// </summary>
	public class BinPickupCompletedAction : CompletedAction
	{
		private int _versionNumber = 1;

		public int Quantity { get; set; }
		public int ActualWeightKg { get; set; }
		public string DocketNumber { get; set; } = string.Empty;
		public ListId DelayReasonGroup { get; set; } = new ListId();
		/// <summary>
		/// -1 means no reason was chosen from DelayReasonGroup. The same holds for FutileId,
		/// MissedId and MiscellaneousId.
		/// </summary>
		public int DelayReasonId { get; set; } = -1;
		public ListId FutileGroup { get; set; } = new ListId();
		public int FutileId { get; set; } = -1;
		public ListId MissedGroup { get; set; } = new ListId();
		public int MissedId { get; set; } = -1;
		public ListId MiscellaneousGroup { get; set; } = new ListId();
		public int MiscellaneousId { get; set; } = -1;

		public BinPickupCompletedAction()
		{
			LegActionType = LegActionTypes.BinPickup;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			Quantity = BaseLayer.Read4ByteInteger(data, ref index);
			ActualWeightKg = BaseLayer.Read4ByteInteger(data, ref index);
			// Read with NO_MAX_LENGTH, matching the option Encode writes it with.
			DocketNumber = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			// Each group is a fresh ListId read before its chosen id, in the order delay, futile,
			// missed, miscellaneous. Encode writes the same order.
			DelayReasonGroup = new ListId();
			DelayReasonGroup.Decode(data, ref index);
			DelayReasonId = BaseLayer.Read4ByteInteger(data, ref index);
			FutileGroup = new ListId();
			FutileGroup.Decode(data, ref index);
			FutileId = BaseLayer.Read4ByteInteger(data, ref index);
			MissedGroup = new ListId();
			MissedGroup.Decode(data, ref index);
			MissedId = BaseLayer.Read4ByteInteger(data, ref index);
			MiscellaneousGroup = new ListId();
			MiscellaneousGroup.Decode(data, ref index);
			MiscellaneousId = BaseLayer.Read4ByteInteger(data, ref index);
			// Example: a length of 60 with 52 bytes parsed skips the 8 bytes a newer version
			// appended.
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				BaseLayer.Write4ByteInteger(payload, Quantity);
				BaseLayer.Write4ByteInteger(payload, ActualWeightKg);
				BaseLayer.WriteString(payload, DocketNumber, BaseLayer.NO_MAX_LENGTH);
				(DelayReasonGroup ?? new ListId()).Encode(payload);
				BaseLayer.Write4ByteInteger(payload, DelayReasonId);
				(FutileGroup ?? new ListId()).Encode(payload);
				BaseLayer.Write4ByteInteger(payload, FutileId);
				(MissedGroup ?? new ListId()).Encode(payload);
				BaseLayer.Write4ByteInteger(payload, MissedId);
				(MiscellaneousGroup ?? new ListId()).Encode(payload);
				BaseLayer.Write4ByteInteger(payload, MiscellaneousId);

				// Version and length precede the body. The payload is buffered so its length is
				// known before it is copied out.
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
