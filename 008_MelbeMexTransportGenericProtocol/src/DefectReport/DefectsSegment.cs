using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.DefectReport
{
	/// <summary>
	/// The open defects of the vehicle and its assets; they replace the ones the unit holds.
	/// Body: defect count, defects.
	/// </summary>
	public class DefectsSegment : SegmentLayer
	{
		public DefectsSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.Defects;
		}

		public DefectsSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.Defects)
		{
		}

		public List<DefectItem> DefectItems { get; set; } = new List<DefectItem>();

		protected override bool EncodeFields(MemoryStream ms)
		{
			WriteMoreFlag(ms, DefectItems.Count);
			foreach (DefectItem item in DefectItems)
				item.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			DefectItems = new List<DefectItem>();
			for (int n = ReadMoreFlag(d, ref i); n > 0; n--)
			{
				DefectItem item = new DefectItem();
				item.Decode(d, ref i);
				DefectItems.Add(item);
			}
		}
	}
}
