using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// An action for the whole job, e.g. accept, start or finish questions.
	/// Wire form: version, length, type, dispatch id, action id, action number, title, notes, status, external reference.
	/// </summary>
	public class JobAction : IJobAction
	{
		private int _versionNumber = 1;
		private JobActionStatus _status = JobActionStatus.NotStarted;

		/// <summary>
		/// Empty strings, so a new action encodes without null strings.
		/// </summary>
		public JobAction()
		{
			Title = string.Empty;
			Notes = string.Empty;
			ExternalReference = string.Empty;
		}

		public JobAction(JobActionTypes jobActionType, int jobActionId) : this()
		{
			JobActionType = jobActionType;
			JobActionId = jobActionId;
		}

		public JobActionTypes JobActionType { get; set; }
		public int DispatchId { get; set; }
		public int JobActionId { get; set; }
		/// <summary>
		/// The 1 indexed order of this action within the job.
		/// </summary>
		public int JobActionNumber { get; set; }
		public string Title { get; set; }
		public string Notes { get; set; }
		public string ExternalReference { get; set; }

		/// <summary>
		/// Raises OnJobActionStatusChanged on a real change only.
		/// </summary>
		public JobActionStatus Status
		{
			get { return _status; }
			set
			{
				if (_status != value)
				{
					_status = value;
					if (OnJobActionStatusChanged != null)
						OnJobActionStatusChanged(this);
				}
			}
		}

		public event JobActionEvent OnJobActionStatusChanged;

		/// <summary>
		/// Subclasses override this. The trailing length skip covers only the payload read here.
		/// </summary>
		public virtual void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			JobActionType = (JobActionTypes)data[index++];
			DispatchId = BaseLayer.Read4ByteInteger(data, ref index);
			JobActionId = BaseLayer.Read4ByteInteger(data, ref index);
			JobActionNumber = BaseLayer.Read4ByteInteger(data, ref index);
			Title = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			Notes = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			// Status sits between Notes and ExternalReference on the wire. It is set on the field,
			// so decoding raises no OnJobActionStatusChanged.
			_status = (JobActionStatus)data[index++];
			ExternalReference = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public virtual void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				// The type is written inside the payload as well as before it by the containing
				// job. Decode reads it back and overwrites the type the factory set.
				payload.WriteByte((byte)JobActionType);
				BaseLayer.Write4ByteInteger(payload, DispatchId);
				BaseLayer.Write4ByteInteger(payload, JobActionId);
				BaseLayer.Write4ByteInteger(payload, JobActionNumber);
				BaseLayer.WriteString(payload, Title, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteString(payload, Notes, BaseLayer.NO_MAX_LENGTH);
				payload.WriteByte((byte)_status);
				BaseLayer.WriteString(payload, ExternalReference, BaseLayer.NO_MAX_LENGTH);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
