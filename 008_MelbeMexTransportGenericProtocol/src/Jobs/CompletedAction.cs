using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// What is kept of a finished leg action: its type and id; subclasses add the results.
	/// Wire form: version, length, type, leg action id.
	/// </summary>
	public class CompletedAction : ICompetedAction
	{
		private int _versionNumber = 1;

		public CompletedAction() { }

		public CompletedAction(LegActionTypes legActionType, int legActionId)
		{
			LegActionType = legActionType;
			LegActionId = legActionId;
		}

		public LegActionTypes LegActionType { get; set; }
		public int LegActionId { get; set; }

		public virtual void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			LegActionType = (LegActionTypes)data[index++];
			LegActionId = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public virtual void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				payload.WriteByte((byte)LegActionType);
				BaseLayer.Write4ByteInteger(payload, LegActionId);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
