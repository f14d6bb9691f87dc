using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney
{
	/// <summary>
	/// The trailers of a fleet and its trackable asset trailer lists: fleet id, list count, list ids,
	/// trailer count, trailers.
	/// </summary>
	public class SendFleetTrailersSegment : SegmentLayer
	{
		public SendFleetTrailersSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.SendFleetTrailers;
		}

		public SendFleetTrailersSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.SendFleetTrailers)
		{
		}

		public int FleetID { get; set; }
		public List<ListId> TrackableAssetTrailerLists { get; set; } = new List<ListId>();
		public List<SafeJourneyTrailerAssets> Trailers { get; set; } = new List<SafeJourneyTrailerAssets>();

		protected override bool EncodeFields(MemoryStream ms)
		{
			// Each count must equal the number of items written after it, because DecodeFields
			// loops exactly that many times.
			Write4ByteInteger(ms, FleetID);
			WriteMoreFlag(ms, TrackableAssetTrailerLists.Count);
			foreach (ListId listId in TrackableAssetTrailerLists)
				listId.Encode(ms);
			WriteMoreFlag(ms, Trailers.Count);
			foreach (SafeJourneyTrailerAssets trailer in Trailers)
				trailer.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			FleetID = Read4ByteInteger(d, ref i);
			// Both lists are rebuilt on decode, so no earlier entries remain.
			TrackableAssetTrailerLists = new List<ListId>();
			for (int n = ReadMoreFlag(d, ref i); n > 0; n--)
			{
				ListId listId = new ListId();
				listId.Decode(d, ref i);
				TrackableAssetTrailerLists.Add(listId);
			}
			// Each trailer carries its own length, so a trailer with extra or missing tail fields
			// still leaves the index at the next one.
			Trailers = new List<SafeJourneyTrailerAssets>();
			for (int n = ReadMoreFlag(d, ref i); n > 0; n--)
			{
				SafeJourneyTrailerAssets trailer = new SafeJourneyTrailerAssets();
				trailer.Decode(d, ref i);
				Trailers.Add(trailer);
			}
		}
	}
}
