using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// A refuel: station, litres, price and fuel type.
	/// </summary>
	public class FuelReportSegment : SegmentLayer
	{
		public FuelReportSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.FuelReport;
		}

		public FuelReportSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.FuelReport)
		{
		}

		private ListId _fuelStationListId = new ListId();
		/// <summary>
		/// A null is replaced by a new ListId, so Encode and Decode always have an object.
		/// </summary>
		public ListId FuelStationListId { get { return _fuelStationListId; } set { _fuelStationListId = value ?? new ListId(); } }
		public int FuelStationId { get; set; }
		public float PricePerLitre { get; set; }
		public float NumberOfLitres { get; set; }
		public float TotalCost { get; set; }
		public int FuelTypeListUniqueKey { get; set; }
		public int Odometer { get; set; }
		public int TotalFuel { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			// The ListId comes first; the remaining fields follow in the same order DecodeFields
			// reads them.
			FuelStationListId.Encode(ms);
			Write4ByteInteger(ms, FuelStationId);
			WriteFloat(ms, PricePerLitre);
			WriteFloat(ms, NumberOfLitres);
			WriteFloat(ms, TotalCost);
			Write4ByteInteger(ms, FuelTypeListUniqueKey);
			Write4ByteInteger(ms, Odometer);
			Write4ByteInteger(ms, TotalFuel);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			// Decodes into the existing ListId object, so an instance set earlier is overwritten
			// in place.
			FuelStationListId.Decode(d, ref i);
			FuelStationId = Read4ByteInteger(d, ref i);
			// The three floats are read in the order price, litres, total; the cost is taken as
			// sent, not computed.
			PricePerLitre = ReadFloat(d, ref i);
			NumberOfLitres = ReadFloat(d, ref i);
			TotalCost = ReadFloat(d, ref i);
			FuelTypeListUniqueKey = Read4ByteInteger(d, ref i);
			Odometer = Read4ByteInteger(d, ref i);
			TotalFuel = Read4ByteInteger(d, ref i);
		}
	}
}
