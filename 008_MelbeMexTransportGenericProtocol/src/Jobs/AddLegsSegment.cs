using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// The base adds legs to jobs the unit holds; each leg names its job by DispatchId.
	/// </summary>
	public class AddLegsSegment : SegmentLayer
	{
		public AddLegsSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.AddLeg;
		}

		public AddLegsSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.AddLeg)
		{
		}

		public int AllocationId { get; set; }
		private List<ILeg> _legs = new List<ILeg>();
		/// <summary>
		/// A null list is replaced by an empty one, so Encode and Decode never meet null.
		/// </summary>
		public List<ILeg> Legs { get { return _legs; } set { _legs = value ?? new List<ILeg>(); } }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, AllocationId);
			WriteMoreFlag(ms, Legs.Count);
			foreach (ILeg leg in Legs)
			{
				// The leg type byte comes first so the reader can build the right leg class
				// through Job.CreateLeg before decoding it.
				ms.WriteByte((byte)leg.LegType);
				leg.Encode(ms);
			}
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			AllocationId = Read4ByteInteger(d, ref i);
			// Cleared first so a reused segment holds only the decoded legs.
			Legs.Clear();
			for (int c = ReadMoreFlag(d, ref i); c > 0; c--)
			{
				ILeg leg = Job.CreateLeg((LegTypes)d[i++]);
				leg.Decode(d, ref i);
				Legs.Add(leg);
			}
		}
	}
}
