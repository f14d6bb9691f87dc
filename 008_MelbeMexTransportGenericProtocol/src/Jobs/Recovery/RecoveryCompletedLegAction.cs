using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Recovery
{
	/// <summary>
	/// The result of a recovery: towing service, actual problem and action taken, with a comment.
	/// Wire form: version, length, the CompletedAction body, then TowingServiceId, ActualProblemId, ActionTakenId, Comment.
	/// </summary>
	public class RecoveryCompletedLegAction : CompletedAction
	{
		private int _versionNumber = 1;

		public int TowingServiceId { get; set; }
		public int ActualProblemId { get; set; }
		public int ActionTakenId { get; set; }
		public string Comment { get; set; } = string.Empty;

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
			Comment = BaseLayer.ReadString(data, ref index, 18);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream m = new MemoryStream())
			{
				base.Encode(m);
				BaseLayer.Write4ByteInteger(m, TowingServiceId);
				BaseLayer.Write4ByteInteger(m, ActualProblemId);
				BaseLayer.Write4ByteInteger(m, ActionTakenId);
				BaseLayer.WriteString(m, Comment, 18);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)m.Length);
				BaseLayer.CopyStream(m, stream);
			}
		}
	}
}
