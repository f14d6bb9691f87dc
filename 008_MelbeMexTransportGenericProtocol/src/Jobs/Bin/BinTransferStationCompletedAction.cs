using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bin
{
	/// <summary>
	/// A tip at a transfer station: the station chosen from its group list, the weight and the docket number.
	/// Wire form: version, length, the CompletedAction body, then TransferStationGroup, TransferStationId, WeightKg, DocketNumber.
	/// </summary>
	public class BinTransferStationCompletedAction : CompletedAction
	{
		private int _versionNumber = 1;

		public ListId TransferStationGroup { get; set; } = new ListId();
		public int TransferStationId { get; set; }
		public int WeightKg { get; set; }
		public string DocketNumber { get; set; } = string.Empty;

		public BinTransferStationCompletedAction()
		{
			LegActionType = LegActionTypes.BinTransferStation;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			// Decodes into the existing TransferStationGroup instance rather than a new one.
			TransferStationGroup.Decode(data, ref index);
			TransferStationId = BaseLayer.Read4ByteInteger(data, ref index);
			WeightKg = BaseLayer.Read4ByteInteger(data, ref index);
			DocketNumber = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			// Bytes past those parsed, up to the sent length, are skipped. This passes over later
			// fields added by a newer writer.
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				// The station id follows its group here, in the order Decode reads them.
				TransferStationGroup.Encode(payload);
				BaseLayer.Write4ByteInteger(payload, TransferStationId);
				BaseLayer.Write4ByteInteger(payload, WeightKg);
				BaseLayer.WriteString(payload, DocketNumber, BaseLayer.NO_MAX_LENGTH);

				// The body is buffered first because its byte count must be written ahead of it.
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
