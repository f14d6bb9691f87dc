using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Trailer
{
	/// <summary>
	/// Asks the base which trailer has the given id or ESN.
	/// </summary>
	public class TrailerRequestSegment : SegmentLayer
	{
		public TrailerRequestSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.TrailerRequest;
		}

		public TrailerRequestSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.TrailerRequest)
		{
		}

		private TrailerItem _trailerItem = new TrailerItem();
		public TrailerItem TrailerItem { get { return _trailerItem; } set { _trailerItem = value ?? new TrailerItem(); } }

		protected override bool EncodeFields(MemoryStream ms)
		{
			TrailerItem.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			TrailerItem.Decode(d, ref i);
		}
	}
}
