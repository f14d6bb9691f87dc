using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney
{
	/// <summary>
	/// A safe journey plan from the base for the driver to declare; the unit acknowledges EventId.
	/// Body: id, event id, status, amend flag, drivers, the estimates (as in SafeJourneyDeclarationSegment), comments,
	/// trailers, tasks, then a presence mask (1 consignor, 2 consignee, 4 contractor, 8 pickup, 0x10 delivery,
	/// 0x20 start questions, 0x40 end questions) and the parts that are present.
	/// </summary>
	public class SafeJourneyPlanSegment : SegmentLayer
	{
		public SafeJourneyPlanSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.SafeJourneyPlan;
		}

		public SafeJourneyPlanSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.SafeJourneyPlan)
		{
		}

		public int Id { get; set; }
		public int EventId { get; set; }
		public SafeJourneyStatus Status { get; set; }
		public SafeJourneyAmendFlag AmendFlag { get; set; }
		public List<int> Drivers { get; set; } = new List<int>();
		public short NonDrivingWorkMinsEstimate { get; set; }
		public int DrivingMinsEstimate { get; set; }
		public short LongRestMinsEstimate { get; set; }
		public short ShortRestMinsEstimate { get; set; }
		public DateTime StartEstimate { get; set; }
		public int DistanceMetresEstimate { get; set; }
		public string Comments { get; set; }
		public List<SafeJourneyTrailerAssets> TrailerAssets { get; set; } = new List<SafeJourneyTrailerAssets>();
		public List<SafeJourneyTask> Tasks { get; set; } = new List<SafeJourneyTask>();
		public SafeJourneyPlanAddress Consignor { get; set; }
		public SafeJourneyPlanAddress Consignee { get; set; }
		public SafeJourneyPlanAddress Contractor { get; set; }
		public SafeJourneyPlanAddress PickupAddress { get; set; }
		public SafeJourneyPlanAddress DeliveryAddress { get; set; }
		public ListId StartQuestionListId { get; set; }
		public ListId EndQuestionListId { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, Id);
			Write4ByteInteger(ms, EventId);
			ms.WriteByte((byte)Status);
			ms.WriteByte((byte)AmendFlag);
			// Each list goes out as a count and then its items, and the decoder loops exactly that
			// many times, so the count must match what is written.
			WriteMoreFlag(ms, Drivers.Count);
			foreach (int driver in Drivers)
				Write4ByteInteger(ms, driver);
			Write2ByteInteger(ms, NonDrivingWorkMinsEstimate);
			Write4ByteInteger(ms, DrivingMinsEstimate);
			Write2ByteInteger(ms, LongRestMinsEstimate);
			Write2ByteInteger(ms, ShortRestMinsEstimate);
			WriteDateTime(ms, StartEstimate);
			Write4ByteInteger(ms, DistanceMetresEstimate);
			WriteString(ms, Comments, MessageForwardStringOptions);
			WriteMoreFlag(ms, TrailerAssets.Count);
			foreach (SafeJourneyTrailerAssets trailer in TrailerAssets)
				trailer.Encode(ms);
			WriteMoreFlag(ms, Tasks.Count);
			foreach (SafeJourneyTask task in Tasks)
				task.Encode(ms);
			// Bit n of the mask is set when entry n of Parts() is non-null. The order of Parts()
			// therefore fixes the bits 0x01 to 0x40 that DecodeFields tests. For example, with
			// only Consignee and EndQuestionListId present, the mask is 0x02 | 0x40 = 0x42.
			IPacketEncode[] parts = Parts();
			int flags = 0;
			for (int n = 0; n < parts.Length; n++)
				if (parts[n] != null) flags |= 1 << n;
			WriteMoreFlag(ms, flags);
			// Present parts are written in bit order, which is the order DecodeFields reads them
			// back, so Parts() and the decode tests must be reordered together.
			foreach (IPacketEncode part in parts)
				if (part != null) part.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			Id = Read4ByteInteger(d, ref i);
			EventId = Read4ByteInteger(d, ref i);
			Status = (SafeJourneyStatus)d[i++];
			AmendFlag = (SafeJourneyAmendFlag)d[i++];
			// Lists are replaced rather than appended to, so decoding into a reused instance keeps
			// no earlier entries.
			Drivers = new List<int>();
			for (int n = ReadMoreFlag(d, ref i); n > 0; n--)
				Drivers.Add(Read4ByteInteger(d, ref i));
			// The cast keeps only the low 16 bits of the value read.
			NonDrivingWorkMinsEstimate = (short)Read2ByteInteger(d, ref i);
			DrivingMinsEstimate = Read4ByteInteger(d, ref i);
			LongRestMinsEstimate = (short)Read2ByteInteger(d, ref i);
			ShortRestMinsEstimate = (short)Read2ByteInteger(d, ref i);
			StartEstimate = ReadDateTime(d, ref i);
			DistanceMetresEstimate = Read4ByteInteger(d, ref i);
			Comments = ReadString(d, ref i, MessageForwardStringOptions);
			TrailerAssets = new List<SafeJourneyTrailerAssets>();
			for (int n = ReadMoreFlag(d, ref i); n > 0; n--)
			{
				SafeJourneyTrailerAssets trailer = new SafeJourneyTrailerAssets();
				trailer.Decode(d, ref i);
				TrailerAssets.Add(trailer);
			}
			Tasks = new List<SafeJourneyTask>();
			for (int n = ReadMoreFlag(d, ref i); n > 0; n--)
			{
				SafeJourneyTask task = new SafeJourneyTask();
				task.Decode(d, ref i);
				Tasks.Add(task);
			}
			// Absent parts are set to null, so a reused instance keeps no parts from an earlier
			// decode.
			int flags = ReadMoreFlag(d, ref i);
			Consignor = (flags & 0x01) != 0 ? Read(new SafeJourneyPlanAddress(), d, ref i) : null;
			Consignee = (flags & 0x02) != 0 ? Read(new SafeJourneyPlanAddress(), d, ref i) : null;
			Contractor = (flags & 0x04) != 0 ? Read(new SafeJourneyPlanAddress(), d, ref i) : null;
			PickupAddress = (flags & 0x08) != 0 ? Read(new SafeJourneyPlanAddress(), d, ref i) : null;
			DeliveryAddress = (flags & 0x10) != 0 ? Read(new SafeJourneyPlanAddress(), d, ref i) : null;
			StartQuestionListId = (flags & 0x20) != 0 ? Read(new ListId(), d, ref i) : null;
			EndQuestionListId = (flags & 0x40) != 0 ? Read(new ListId(), d, ref i) : null;
		}

		private IPacketEncode[] Parts()
		{
			return new IPacketEncode[] { Consignor, Consignee, Contractor, PickupAddress, DeliveryAddress, StartQuestionListId, EndQuestionListId };
		}

		/// <summary>
		/// Decodes into the given part and returns it, so each optional part fits in one
		/// conditional expression.
		/// </summary>
		private static T Read<T>(T part, byte[] d, ref int i) where T : IPacketEncode
		{
			part.Decode(d, ref i);
			return part;
		}
	}
}
