using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Listener
{
	/// <summary>
	/// Who sends a status report and why: fleet, vehicle, reason, serial number and the tracking flags.
	/// </summary>
	public class TrackingSegment : SegmentLayer
	{
		public TrackingSegment()
		{
			Version = 1;
			Type = (int)ListenerSegmentTypes.Tracking;
		}

		public TrackingSegment(SegmentLayer segment) : base(segment, (int)ListenerSegmentTypes.Tracking)
		{
		}

		public int Fleet { get; set; }
		public int Vehicle { get; set; }
		public ReasonCodes ReasonCode { get; set; }
		public string SerialNumber { get; set; }
		public List<TrackingFlag> TrackingFlags { get; set; } = new List<TrackingFlag>();

		/// <summary>
		/// Field order must match DecodeFields exactly; the flag count comes before the type and
		/// value pairs.
		/// </summary>
		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, Fleet);
			Write4ByteInteger(ms, Vehicle);
			WriteMoreFlag(ms, (int)ReasonCode);
			WriteString(ms, SerialNumber);
			WriteMoreFlag(ms, TrackingFlags.Count);
			foreach (TrackingFlag flag in TrackingFlags)
			{
				WriteMoreFlag(ms, (int)flag.FlagType);
				Write4ByteUInteger(ms, flag.Value);
			}
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			Fleet = Read4ByteInteger(d, ref i);
			Vehicle = Read4ByteInteger(d, ref i);
			ReasonCode = (ReasonCodes)ReadMoreFlag(d, ref i);
			SerialNumber = ReadString(d, ref i);
			// The list is replaced rather than appended to, so decoding into the same object twice
			// does not duplicate flags.
			TrackingFlags = new List<TrackingFlag>();
			// A count of zero leaves the list empty; each flag is a MoreFlag type followed by a
			// 4-byte unsigned value.
			for (int n = ReadMoreFlag(d, ref i); n > 0; n--)
				TrackingFlags.Add(new TrackingFlag((TrackingFlagTypes)ReadMoreFlag(d, ref i), Read4ByteUInteger(d, ref i)));
		}
	}
}
