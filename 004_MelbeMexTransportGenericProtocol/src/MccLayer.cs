using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol
{
	/// <summary>
	/// One MCC datagram: start byte 0x05, Type (MccPacketType), channel, unit id (4 bytes LE),
	/// serial number (8 bytes LE), hardware byte, sequence number (2 bytes LE), packet number,
	/// packet total, data length (2 bytes LE), the data (a DeviceLayer) and a 1-byte additive checksum.
	/// </summary>
	public class MccLayer : BaseLayer, IMccPacket
	{
		public const byte START_OF_PACKET = 0x05;
		public const int HeaderLength = 23;	// header 22 bytes + checksum

		public MccLayer() : base(START_OF_PACKET)
		{
			PacketNumber = 1;
			PacketTotal = 1;
			Version = 1;
		}

		public int Channel { get; set; }
		public int UnitId { get; set; }
		public long SerialNumber { get; set; }
		public HardwareType Hardware { get; set; }
		public int SequenceNumber { get; set; }
		public int PacketNumber { get; set; }
		public int PacketTotal { get; set; }

		public MccPacketType PacketType
		{
			get { return (MccPacketType)Type; }
		}

		public byte[] Payload
		{
			get { return Data ?? new byte[0]; }
		}

		public byte[] ToByteArray
		{
			get { return GetBytes(); }
		}

		/// <summary>
		/// The DeviceLayer held in the data, or null when there is none.
		/// </summary>
		public DeviceLayer DeviceLayer
		{
			get
			{
				if (Length == 0)
					return null;
				var dev = new DeviceLayer();
				dev.Decode(Data);
				return dev;
			}
		}

		public UnitKey CreateUnitKey()
		{
			return new UnitKey(this);
		}

		public override byte[] GetBytes()
		{
			using (MemoryStream ms = new MemoryStream())
			{
				ms.WriteByte(StartOfPacket);
				ms.WriteByte((byte)Type);
				ms.WriteByte((byte)Channel);
				Write4ByteInteger(ms, UnitId);
				WriteLong(ms, SerialNumber);
				ms.WriteByte((byte)Hardware);
				Write2ByteInteger(ms, SequenceNumber);
				ms.WriteByte((byte)PacketNumber);
				ms.WriteByte((byte)PacketTotal);
				Write2ByteInteger(ms, Length);
				if (Data != null)
					ms.Write(Data, 0, Length);
				byte[] bytes = ms.ToArray();
				ms.WriteByte(CalculateCheckSum(bytes, 0, bytes.Length));
				return ms.ToArray();
			}
		}

		public override int Decode(byte[] payload)
		{
			if (payload.Length < HeaderLength || payload[0] != StartOfPacket)
				throw new Exception("Not an MCC packet");
			int index = 1;
			Type = payload[index++];
			Channel = payload[index++];
			UnitId = Read4ByteInteger(payload, ref index);
			SerialNumber = ReadLong(payload, ref index);
			Hardware = (HardwareType)payload[index++];
			SequenceNumber = (ushort)Read2ByteInteger(payload, ref index);
			PacketNumber = payload[index++];
			PacketTotal = payload[index++];
			int length = (ushort)Read2ByteInteger(payload, ref index);
			if (payload.Length < index + length + 1)
				throw new Exception(String.Format("MCC packet is too short: {0} bytes, data length {1}", payload.Length, length));
			if (CalculateCheckSum(payload, 0, index + length) != payload[index + length])
				throw new Exception("MCC packet checksum is incorrect");
			Data = new byte[length];
			Array.Copy(payload, index, Data, 0, length);
			return index + length + 1;
		}

		/// <summary>
		/// Splits a packet whose encoding exceeds maxPacketSize into parts numbered 1..N of N, each
		/// at most maxPacketSize long. Sequence numbers are left to the sender.
		/// </summary>
		public static MccLayer[] SplitMccPacket(MccLayer packet, int maxPacketSize)
		{
			int chunk = maxPacketSize - HeaderLength;
			if (chunk <= 0)
				throw new ArgumentException("maxPacketSize is smaller than the MCC header");
			byte[] data = packet.Payload;
			int total = Math.Max(1, (data.Length + chunk - 1) / chunk);
			if (total > 255)
				throw new ArgumentException("packet is too long to split");
			var parts = new MccLayer[total];
			for (int i = 0; i < total; i++)
			{
				byte[] part = new byte[Math.Min(chunk, data.Length - i * chunk)];
				Array.Copy(data, i * chunk, part, 0, part.Length);
				parts[i] = new MccLayer { Type = packet.Type, Version = packet.Version, Channel = packet.Channel, UnitId = packet.UnitId,
					SerialNumber = packet.SerialNumber, Hardware = packet.Hardware, PacketNumber = i + 1, PacketTotal = total, Data = part };
			}
			return parts;
		}

		/// <summary>
		/// Joins the parts of a split packet (in any order) back into one packet.
		/// Throws when a part is missing, repeated or from another set.
		/// </summary>
		public static MccLayer ReformMccPacket(MccLayer[] parts)
		{
			if (parts == null || parts.Length == 0)
				throw new ArgumentException("no parts to reform");
			var sorted = new List<MccLayer>(parts);
			sorted.Sort((a, b) => a.PacketNumber.CompareTo(b.PacketNumber));
			int total = sorted[0].PacketTotal;
			if (sorted.Count != total)
				throw new Exception(String.Format("have {0} of {1} parts", sorted.Count, total));
			using (MemoryStream ms = new MemoryStream())
			{
				for (int i = 0; i < total; i++)
				{
					if (sorted[i].PacketNumber != i + 1 || sorted[i].PacketTotal != total)
						throw new Exception(String.Format("part {0} of {1} is missing", i + 1, total));
					ms.Write(sorted[i].Payload, 0, sorted[i].Payload.Length);
				}
				MccLayer first = sorted[0];
				return new MccLayer { Type = first.Type, Version = first.Version, Channel = first.Channel, UnitId = first.UnitId,
					SerialNumber = first.SerialNumber, Hardware = first.Hardware, SequenceNumber = sorted[total - 1].SequenceNumber, Data = ms.ToArray() };
			}
		}
	}
}
