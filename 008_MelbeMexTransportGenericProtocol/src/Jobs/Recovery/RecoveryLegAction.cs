using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Recovery
{
	/// <summary>
	/// Recover a vehicle: the lists to pick the towing service, the problem and the action taken from.
	/// Wire form: version, length, the LegAction body, then TowingServiceListId, ActualProblemListId, ActionTakenListId.
	/// </summary>
	public class RecoveryLegAction : LegAction
	{
		private int _versionNumber = 1;

		public ListId TowingServiceListId { get; set; } = new ListId();
		public ListId ActualProblemListId { get; set; } = new ListId();
		public ListId ActionTakenListId { get; set; } = new ListId();

		public RecoveryLegAction()
		{
			LegActionType = LegActionTypes.Recovery;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			TowingServiceListId.Decode(data, ref index);
			ActualProblemListId.Decode(data, ref index);
			ActionTakenListId.Decode(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				TowingServiceListId.Encode(payload);
				ActualProblemListId.Encode(payload);
				ActionTakenListId.Encode(payload);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
