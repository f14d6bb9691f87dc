using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;

namespace MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport
{
	/// <summary>
	/// Answers to an incident report, with the id of the incident they belong to.
	/// Body: incident id, answer count, answers.
	/// </summary>
	public class IncidentExtraDataSegment : SegmentLayer
	{
		public IncidentExtraDataSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.IncidentExtraData;
		}

		public IncidentExtraDataSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.IncidentExtraData)
		{
		}

		public int IncidentId { get; set; }
		public List<DisplayAnswer> Answers { get; set; } = new List<DisplayAnswer>();

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, IncidentId);
			// The count precedes the answers, each of which writes its own version and length.
			WriteMoreFlag(ms, Answers.Count);
			foreach (DisplayAnswer item in Answers)
				item.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			IncidentId = Read4ByteInteger(d, ref i);
			// Replaced rather than appended to, so decoding twice does not duplicate answers.
			Answers = new List<DisplayAnswer>();
			for (int n = ReadMoreFlag(d, ref i); n > 0; n--)
			{
				DisplayAnswer item = new DisplayAnswer();
				item.Decode(d, ref i);
				Answers.Add(item);
			}
		}
	}
}
