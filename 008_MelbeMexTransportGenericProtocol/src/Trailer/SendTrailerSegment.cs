using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Trailer
{
	/// <summary>
	/// The base names the trailer the unit asked about.
	/// </summary>
	public class SendTrailerSegment : SegmentLayer
	{
		public SendTrailerSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.SendTrailer;
		}

		public SendTrailerSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.SendTrailer)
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
