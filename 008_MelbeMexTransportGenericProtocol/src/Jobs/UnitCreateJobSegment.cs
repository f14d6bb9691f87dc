using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// A job the driver created from a template, for the given customer; LegInfo lists the legs created with it.
	/// </summary>
	public class UnitCreateJobSegment : SegmentLayer
	{
		/// <summary>
		/// A new segment fixes its version and segment type here, because EncodeFields writes
		/// neither.
		/// </summary>
		public UnitCreateJobSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.UnitCreateJob;
		}

		public UnitCreateJobSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.UnitCreateJob)
		{
		}

		public int DispatchId { get; set; }
		public string Title { get; set; }
		public string JobReference { get; set; }
		public int JobReferenceInt { get; set; }
		public string DocketNumber { get; set; }
		public int JobTemplateId { get; set; }
		private ListId _jobTemplateListId = new ListId();
		/// <summary>
		/// A null is stored as an empty ListId, so EncodeFields never meets a null id.
		/// </summary>
		public ListId JobTemplateListId { get { return _jobTemplateListId; } set { _jobTemplateListId = value ?? new ListId(); } }
		public int CustomerId { get; set; }
		private ListId _customerListId = new ListId();
		public ListId CustomerListId { get { return _customerListId; } set { _customerListId = value ?? new ListId(); } }
		private List<NewLegInfo> _legInfo = new List<NewLegInfo>();
		public List<NewLegInfo> LegInfo { get { return _legInfo; } set { _legInfo = value ?? new List<NewLegInfo>(); } }
		public int Odometer { get; set; }
		public int TotalFuel { get; set; }
		/// <summary>
		/// A leg created on the unit with the job: its unit-given id and its number in the job.
		/// </summary>
		public class NewLegInfo : IPacketEncode
		{
			public int LegId { get; set; }
			public int LegNumber { get; set; }

			/// <summary>
			/// A leg has no version or length prefix, unlike the list items. Any field added here
			/// would shift every later field for a reader that doesn't expect it.
			/// </summary>
			public void Decode(byte[] data, ref int index)
			{
				LegId = Read4ByteInteger(data, ref index);
				LegNumber = Read4ByteInteger(data, ref index);
			}

			public void Encode(MemoryStream stream)
			{
				Write4ByteInteger(stream, LegId);
				Write4ByteInteger(stream, LegNumber);
			}
		}

		/// <summary>
		/// This order is the wire layout. DecodeFields must read the fields in exactly the same
		/// order.
		/// </summary>
		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, DispatchId);
			WriteString(ms, Title);
			WriteString(ms, JobReference);
			Write4ByteInteger(ms, JobReferenceInt);
			WriteString(ms, DocketNumber);
			Write4ByteInteger(ms, JobTemplateId);
			JobTemplateListId.Encode(ms);
			Write4ByteInteger(ms, CustomerId);
			CustomerListId.Encode(ms);
			// The leg count comes first so the reader knows how many legs to read; an empty list
			// writes a count of zero.
			WriteMoreFlag(ms, LegInfo.Count); foreach (var item in LegInfo) item.Encode(ms);
			Write4ByteInteger(ms, Odometer);
			Write4ByteInteger(ms, TotalFuel);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			DispatchId = Read4ByteInteger(d, ref i);
			Title = ReadString(d, ref i);
			JobReference = ReadString(d, ref i);
			JobReferenceInt = Read4ByteInteger(d, ref i);
			DocketNumber = ReadString(d, ref i);
			JobTemplateId = Read4ByteInteger(d, ref i);
			JobTemplateListId.Decode(d, ref i);
			CustomerId = Read4ByteInteger(d, ref i);
			CustomerListId.Decode(d, ref i);
			// Clearing first stops a second decode from appending to the legs of an earlier one.
			LegInfo.Clear(); for (int c = ReadMoreFlag(d, ref i); c > 0; c--) { var item = new NewLegInfo(); item.Decode(d, ref i); LegInfo.Add(item); }
			Odometer = Read4ByteInteger(d, ref i);
			TotalFuel = Read4ByteInteger(d, ref i);
		}
	}
}
