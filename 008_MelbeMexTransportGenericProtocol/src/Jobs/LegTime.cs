using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// The times of a leg. Wire form: version, length, arrive, depart, delivery window start and end (4-byte minutes from midnight).
	/// </summary>
	public class LegTime : ILegTime
	{
		private int _versionNumber = 1;

		public DateTime ArriveTime { get; set; } = DateTime.MinValue;
		public DateTime DepartTime { get; set; } = DateTime.MinValue;
		public int DeliveryWindowStart { get; set; } = -1;
		public int DeliveryWindowEnd { get; set; } = -1;

		public void Decode(byte[] data, ref int index)
		{
			// The version is read and discarded; the fields below are read the same way whatever
			// its value.
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			ArriveTime = BaseLayer.ReadDateTime(data, ref index);
			DepartTime = BaseLayer.ReadDateTime(data, ref index);
			DeliveryWindowStart = BaseLayer.Read4ByteInteger(data, ref index);
			DeliveryWindowEnd = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			// A payload longer than what was parsed is skipped, so index lands on the next item:
			// length 20 with 16 bytes parsed moves index on by 4.
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			// The body goes to its own stream first so its byte count is known before the length
			// prefix is written.
			using (MemoryStream payload = new MemoryStream())
			{
				BaseLayer.WriteDateTime(payload, ArriveTime);
				BaseLayer.WriteDateTime(payload, DepartTime);
				BaseLayer.Write4ByteInteger(payload, DeliveryWindowStart);
				BaseLayer.Write4ByteInteger(payload, DeliveryWindowEnd);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
