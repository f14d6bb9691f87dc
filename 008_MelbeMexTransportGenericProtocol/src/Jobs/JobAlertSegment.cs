using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// Asks the base to send the e-mail alert of a leg.
	/// </summary>
	public class JobAlertSegment : SegmentLayer
	{
		public JobAlertSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.JobEmailAlert;
		}

		public JobAlertSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.JobEmailAlert)
		{
		}

		public EMailFlag EmailFlag { get; set; }
		public int JobDispatchId { get; set; }
		public int LegId { get; set; }
		public LegTypes LegType { get; set; }

		/// <summary>
		/// The email flag comes first as one byte, then the leg as dispatch id and leg id, with its
		/// type byte last. DecodeFields reads the same order.
		/// </summary>
		protected override bool EncodeFields(MemoryStream ms)
		{
			ms.WriteByte((byte)EmailFlag);
			Write4ByteInteger(ms, JobDispatchId);
			Write4ByteInteger(ms, LegId);
			ms.WriteByte((byte)LegType);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			EmailFlag = (EMailFlag)d[i++];
			JobDispatchId = Read4ByteInteger(d, ref i);
			LegId = Read4ByteInteger(d, ref i);
			LegType = (LegTypes)d[i++];
		}
	}
}
