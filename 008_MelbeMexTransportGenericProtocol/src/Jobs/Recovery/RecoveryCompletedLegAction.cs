using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Recovery
{
	/// <summary>
	/// The result of a recovery: towing service, actual problem and action taken, with a comment.
	/// Wire form: version, length, the CompletedAction body, then TowingServiceId, ActualProblemId, ActionTakenId, Comment, the towing service, actual problem, action taken and parts list ids, PassengerCount (-1 when not asked).
	/// </summary>
	public class RecoveryCompletedLegAction : CompletedAction
	{
		private int _versionNumber = 1;

		public int TowingServiceId { get; set; }
		public int ActualProblemId { get; set; }
		public int ActionTakenId { get; set; }
		public string Comment { get; set; } = string.Empty;
		public ListId TowingServiceListId { get; set; } = new ListId();
		public ListId ActualProblemListId { get; set; } = new ListId();
		public ListId ActionTakenListId { get; set; } = new ListId();
		public ListId PartsListId { get; set; } = new ListId();
		/// <summary>
		/// -1 is the default; the summary gives it as the value when not asked. Decode overwrites
		/// it with the value on the wire.
		/// </summary>
		public int PassengerCount { get; set; } = -1;

		public RecoveryCompletedLegAction()
		{
			LegActionType = LegActionTypes.Recovery;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			TowingServiceId = BaseLayer.Read4ByteInteger(data, ref index);
			ActualProblemId = BaseLayer.Read4ByteInteger(data, ref index);
			ActionTakenId = BaseLayer.Read4ByteInteger(data, ref index);
			Comment = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			// Each list id gets a fresh instance before decoding, so nulls set by a caller cannot
			// break Decode.
			TowingServiceListId = new ListId();
			TowingServiceListId.Decode(data, ref index);
			ActualProblemListId = new ListId();
			ActualProblemListId.Decode(data, ref index);
			ActionTakenListId = new ListId();
			ActionTakenListId.Decode(data, ref index);
			PartsListId = new ListId();
			PartsListId.Decode(data, ref index);
			// PassengerCount is the last field; trailing bytes within length are skipped.
			PassengerCount = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				BaseLayer.Write4ByteInteger(payload, TowingServiceId);
				BaseLayer.Write4ByteInteger(payload, ActualProblemId);
				BaseLayer.Write4ByteInteger(payload, ActionTakenId);
				// After Comment, a null list id is written as a default ListId, so PassengerCount
				// stays at the position Decode expects.
				BaseLayer.WriteString(payload, Comment, BaseLayer.NO_MAX_LENGTH);
				(TowingServiceListId ?? new ListId()).Encode(payload);
				(ActualProblemListId ?? new ListId()).Encode(payload);
				(ActionTakenListId ?? new ListId()).Encode(payload);
				(PartsListId ?? new ListId()).Encode(payload);
				BaseLayer.Write4ByteInteger(payload, PassengerCount);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
