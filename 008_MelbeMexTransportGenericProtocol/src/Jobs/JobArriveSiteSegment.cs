using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// The vehicle arrived at or left the site of a leg.
	/// </summary>
	public class JobArriveSiteSegment : SegmentLayer
	{
		public JobArriveSiteSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.JobArriveSite;
		}

		public JobArriveSiteSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.JobArriveSite)
		{
		}

		/// <summary>
		/// Whether this is an arrival or a departure is carried in ArriveType alone.
		/// </summary>
		public ArriveTypes ArriveType { get; set; }
		public int JobDispatchId { get; set; }
		public int LegId { get; set; }
		public LegTypes LegType { get; set; }
		public int Odometer { get; set; }
		public int TotalFuel { get; set; }

		/// <summary>
		/// Order: arrive type, dispatch id, leg id, leg type, odometer, fuel. Each enum is one byte
		/// and each number four, and DecodeFields must match.
		/// </summary>
		protected override bool EncodeFields(MemoryStream ms)
		{
			ms.WriteByte((byte)ArriveType);
			Write4ByteInteger(ms, JobDispatchId);
			Write4ByteInteger(ms, LegId);
			ms.WriteByte((byte)LegType);
			Write4ByteInteger(ms, Odometer);
			Write4ByteInteger(ms, TotalFuel);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			ArriveType = (ArriveTypes)d[i++];
			JobDispatchId = Read4ByteInteger(d, ref i);
			LegId = Read4ByteInteger(d, ref i);
			LegType = (LegTypes)d[i++];
			Odometer = Read4ByteInteger(d, ref i);
			TotalFuel = Read4ByteInteger(d, ref i);
		}
	}
}
