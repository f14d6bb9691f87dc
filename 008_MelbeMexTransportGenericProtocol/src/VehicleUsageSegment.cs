using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// The driver started or ended a vehicle usage from the vehicle-usage list.
	/// </summary>
	public class VehicleUsageSegment : SegmentLayer
	{
		public VehicleUsageSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.VehicleUsage;
		}

		public VehicleUsageSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.VehicleUsage)
		{
		}

		public bool StartVehicleUsage { get; set; }
		private ListId _vehicleUsageListId = new ListId();
		public ListId VehicleUsageListId { get { return _vehicleUsageListId; } set { _vehicleUsageListId = value ?? new ListId(); } }
		public int VehicleUsageId { get; set; }
		public int Odometer { get; set; }
		public int TotalFuel { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			WriteBool(ms, StartVehicleUsage);
			VehicleUsageListId.Encode(ms);
			Write4ByteInteger(ms, VehicleUsageId);
			Write4ByteInteger(ms, Odometer);
			Write4ByteInteger(ms, TotalFuel);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			StartVehicleUsage = ReadBool(d, ref i);
			VehicleUsageListId.Decode(d, ref i);
			VehicleUsageId = Read4ByteInteger(d, ref i);
			Odometer = Read4ByteInteger(d, ref i);
			TotalFuel = Read4ByteInteger(d, ref i);
		}
	}
}
