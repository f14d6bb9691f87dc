using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// A leg the driver created, for the given customer (CustomerId -1 for none).
	/// </summary>
	public class UnitCreateLegSegment : SegmentLayer
	{
		public UnitCreateLegSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.UnitCreateLeg;
		}

		public UnitCreateLegSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.UnitCreateLeg)
		{
		}

		public ILeg Leg { get; set; }
		public int CustomerId { get; set; }
		private ListId _customerListId = new ListId();
		public ListId CustomerListId { get { return _customerListId; } set { _customerListId = value ?? new ListId(); } }
		public int Odometer { get; set; }
		public int TotalFuel { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			ms.WriteByte((byte)Leg.LegType);
			Leg.Encode(ms);
			Write4ByteInteger(ms, CustomerId);
			CustomerListId.Encode(ms);
			Write4ByteInteger(ms, Odometer);
			Write4ByteInteger(ms, TotalFuel);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			var legType = (LegTypes)d[i++];
			// A pallet job's leg wraps the plain leg in a version and length of its own, so its body does not start, after
			// the version and length, with the leg type (the segment names no job whose class would read it).
			int body = i;
			ReadMoreFlag(d, ref body);
			ReadMoreFlag(d, ref body);
			Leg = d[body] == (byte)legType ? Job.CreateLeg(legType) : legType == LegTypes.Delivery ? new PalletsDeliveryLeg() : new PalletsPickupLeg();
			Leg.Decode(d, ref i);
			CustomerId = Read4ByteInteger(d, ref i);
			CustomerListId.Decode(d, ref i);
			Odometer = Read4ByteInteger(d, ref i);
			TotalFuel = Read4ByteInteger(d, ref i);
		}
	}
}
