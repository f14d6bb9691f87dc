using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using static MelbeMex.Transport.GenericProtocol.BaseLayer;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Recovery
{
	/// <summary>
	/// A vehicle recovery job: the lists the driver answers a recovery from.
	/// Wire form: version, length, Job, then the four list ids.
	/// </summary>
	public class RecoveryJob : Job
	{
		private int _versionNumber = 1;

		/// <summary>
		/// The JobType is fixed here; the four list ids below start as default ListIds.
		/// </summary>
		public RecoveryJob()
		{
			JobType = JobTypes.Recovery;
		}

		public ListId TowingServiceListId { get; set; } = new ListId();
		public ListId ActualProblemListId { get; set; } = new ListId();
		public ListId ActionTakenListId { get; set; } = new ListId();
		public ListId PartsListId { get; set; } = new ListId();

		public override void Decode(byte[] data, ref int index)
		{
			ReadMoreFlag(data, ref index);
			int length = ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			// This array order is the wire order in both Decode and Encode. The ids decode in
			// place, so none of the properties may be null.
			foreach (ListId listId in new[] { TowingServiceListId, ActualProblemListId, ActionTakenListId, PartsListId })
				listId.Decode(data, ref index);
			if (length > index - start)
				index += length - (index - start);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				foreach (ListId listId in new[] { TowingServiceListId, ActualProblemListId, ActionTakenListId, PartsListId })
					listId.Encode(payload);

				WriteMoreFlag(stream, _versionNumber);
				WriteMoreFlag(stream, (int)payload.Length);
				CopyStream(payload, stream);
			}
		}
	}
}
