using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery
{
	/// <summary>
	/// The items picked up or delivered, with their total weight in kg.
	/// Wire form: version, length, the CompletedAction body, then Items, TotalWeight.
	/// </summary>
	public class ItemsCompletedLegAction : CompletedAction
	{
		private int _versionNumber = 1;

		public List<PalletLoad> Items { get; set; } = new List<PalletLoad>();
		public int TotalWeight { get; set; }

		public ItemsCompletedLegAction()
		{
			// Only the default for a new instance: a fresh action is a pickup until the caller
			// sets another type.
			LegActionType = LegActionTypes.Pickup;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			// The version is read and dropped. The length counts every byte after it, so fields a
			// newer writer appends at the end are skipped.
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			Items = PalletLoad.ReadList(data, ref index);
			TotalWeight = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			// The body goes into its own stream first because its byte length must be written
			// before it.
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				PalletLoad.WriteList(payload, Items);
				BaseLayer.Write4ByteInteger(payload, TotalWeight);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
