using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// What is kept of a finished job action: its type and id; subclasses add the results.
	/// Wire form: version, length, type, job action id.
	/// </summary>
	public class CompletedJobAction : ICompletedJobAction
	{
		private int _versionNumber = 1;

		public CompletedJobAction() { }

		public CompletedJobAction(JobActionTypes jobActionType, int jobActionId)
		{
			JobActionType = jobActionType;
			JobActionId = jobActionId;
		}

		public JobActionTypes JobActionType { get; set; }
		public int JobActionId { get; set; }

		public virtual void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			JobActionType = (JobActionTypes)data[index++];
			JobActionId = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public virtual void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				payload.WriteByte((byte)JobActionType);
				BaseLayer.Write4ByteInteger(payload, JobActionId);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
