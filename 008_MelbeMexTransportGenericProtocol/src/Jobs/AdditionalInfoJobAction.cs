using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// Ask the driver for additional information on the job through a question list.
	/// Wire form: version, length, the JobAction body, then QuestionListId.
	/// </summary>
	public class AdditionalInfoJobAction : JobAction
	{
		private int _versionNumber = 1;

		public ListId QuestionListId { get; set; } = new ListId();

		public AdditionalInfoJobAction()
		{
			JobActionType = JobActionTypes.AdditionalInfo;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			QuestionListId.Decode(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				QuestionListId.Encode(payload);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
