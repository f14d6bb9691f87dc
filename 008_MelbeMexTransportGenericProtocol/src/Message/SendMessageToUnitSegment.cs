using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Message
{
	/// <summary>
	/// A message from the base to the driver, with an optional place and expiry, or about a safe journey plan when SjpId is above 0.
	/// </summary>
	public class SendMessageToUnitSegment : SegmentLayer
	{
		public SendMessageToUnitSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.SendMessage;
		}

		public SendMessageToUnitSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.SendMessage)
		{
		}

		public int MessageId { get; set; }
		public string Message { get; set; }
		public bool ReplyRequired { get; set; }
		public string Name { get; set; }
		public string Address { get; set; }
		public string PhoneNumber { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public DateTime ExpiryDate { get; set; }
		public int SjpId { get; set; }

		/// <summary>
		/// There are no presence flags: all ten fields are always written in this fixed order, so
		/// an unset place or expiry still goes out with its default value.
		/// </summary>
		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, MessageId);
			WriteString(ms, Message);
			WriteBool(ms, ReplyRequired);
			WriteString(ms, Name);
			WriteString(ms, Address);
			WriteString(ms, PhoneNumber);
			WriteCoordinate(ms, Latitude);
			WriteCoordinate(ms, Longitude);
			WriteDateTime(ms, ExpiryDate);
			// SjpId comes last; per the class summary, a value above 0 ties the message to a safe
			// journey plan.
			Write4ByteInteger(ms, SjpId);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			MessageId = Read4ByteInteger(d, ref i);
			Message = ReadString(d, ref i);
			ReplyRequired = ReadBool(d, ref i);
			Name = ReadString(d, ref i);
			Address = ReadString(d, ref i);
			PhoneNumber = ReadString(d, ref i);
			Latitude = ReadCoordinate(d, ref i);
			Longitude = ReadCoordinate(d, ref i);
			ExpiryDate = ReadDateTime(d, ref i);
			SjpId = Read4ByteInteger(d, ref i);
		}
	}
}
