/*
 * Converts MCC packets between byte arrays and Iridium_MCC_Packet objects, and streams queues of
 * them through BinaryReader and BinaryWriter. DecodeToObject and EncodeToArray define the layout
 * of a single packet. DecodeFromReader2Queue and EncodeFromQueue2Writer frame a queue as a count
 * followed by an index, a length and the encoded bytes for each packet. Encoding always writes a
 * New type, so the hardware byte is always present, while decoding also accepts the Old types
 * without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16
{
	public class MCC_Iridium_Protocols
	{
		public enum MCCTypes
		{
			OldSingle = 0x30,
			OldMulti = 0x31,
			NewSingle = 0x32,
			NewMulti = 0x33
		}

		public class Iridium_MCC_Packet
		{
			public uint iUnitId;
			public MCCPacketType cMessageType;
			public byte IridiPacketNo;
			public byte IridiPacketTotal;
			public byte iPacketNumber;
			public byte iPacketTotal;
			public byte SequenceNumber;
			public byte[] Payload;
			public int Channel;
			public Int64 SerialNumber; 
			public MelbeMex.Transport.GenericProtocol.HardwareType Hardware;
		}

		public Iridium_MCC_Packet DecodeToObject(byte[] bData)
		{
			Iridium_MCC_Packet nmccandiridiumpacket = new Iridium_MCC_Packet();
			int Index = 0;

			MCCTypes MccType = MCCTypes.OldSingle;

			Index++;//dontcare MT Packet Type =8
			// The second byte selects the layout: the Multi types add a byte packing packet number
			// and total, and the New types add a hardware byte.
			MccType = (MCCTypes)bData[Index++];
			if(	MccType == MCCTypes.OldMulti || 
				MccType == MCCTypes.NewMulti )
			{
				// The high nibble is the packet number and the low nibble is the total, so 0x23
				// decodes as packet 2 of 3.
				nmccandiridiumpacket.IridiPacketNo = (byte)((bData[Index] >> 4) & 0xF);
				nmccandiridiumpacket.IridiPacketTotal = (byte)(bData[Index++] & 0xF);
			}
			else
			{
				nmccandiridiumpacket.IridiPacketNo = 1;
				nmccandiridiumpacket.IridiPacketTotal = 1;
			}
			nmccandiridiumpacket.SequenceNumber = bData[Index++];
			nmccandiridiumpacket.iPacketNumber = bData[Index++];
			nmccandiridiumpacket.iPacketTotal = bData[Index++];

			// The raw byte is turned into its decimal string and parsed into MCCPacketType.
			nmccandiridiumpacket.cMessageType = (MCCPacketType)System.Enum.Parse(typeof(MCCPacketType), (bData[Index++]).ToString(), true);

			nmccandiridiumpacket.Channel = bData[Index++];

			if (MccType == MCCTypes.NewSingle || MccType == MCCTypes.NewMulti)
			{
				nmccandiridiumpacket.Hardware = (MelbeMex.Transport.GenericProtocol.HardwareType)bData[Index++];
			}
			else
			{
				// Old types carry no hardware byte, so UIC is assumed.
				nmccandiridiumpacket.Hardware = MelbeMex.Transport.GenericProtocol.HardwareType.UIC;
			}

			// Every byte left after the header becomes the payload, which is empty when the header
			// fills the whole array.
			nmccandiridiumpacket.Payload = new byte[bData.Length - Index];
			for( int a = 0; a < nmccandiridiumpacket.Payload.Length; a++ )
			{
				nmccandiridiumpacket.Payload[a] = bData[Index++];
			}

			return nmccandiridiumpacket;
		}

		public byte[] EncodeToArray( Iridium_MCC_Packet  IridiMCC )
		{
			MemoryStream ms = new MemoryStream();
			// Decoding skips this first byte, and the sequence number is written again after the
			// type byte where it is actually read back.
			ms.WriteByte(IridiMCC.SequenceNumber); //Element 0

			if (IridiMCC.IridiPacketTotal > 1)
			{
				ms.WriteByte((byte)MCCTypes.NewMulti); 
				// Each value keeps only its low four bits, so packet 3 of 4 packs to 0x34.
				byte IridiPacketNos = (byte)(((IridiMCC.IridiPacketNo << 4) & 0xF0) + (IridiMCC.IridiPacketTotal & 0xF));
				ms.WriteByte(IridiPacketNos); 
			}
			else
			{
				ms.WriteByte((byte)MCCTypes.NewSingle); 
			}
					
			ms.WriteByte(IridiMCC.SequenceNumber); 
			ms.WriteByte(IridiMCC.iPacketNumber); 
			ms.WriteByte(IridiMCC.iPacketTotal); 
			ms.WriteByte((byte)IridiMCC.cMessageType); 
			ms.WriteByte((byte)IridiMCC.Channel);
			ms.WriteByte((byte)IridiMCC.Hardware);
			
			ms.Write(IridiMCC.Payload, 0, IridiMCC.Payload.Length);

			return ms.ToArray();
		}

		public Queue<Iridium_MCC_Packet> DecodeFromReader2Queue( ref BinaryReader reader )
		{
			byte[] MessagePacket = null;
			Iridium_MCC_Packet MccPacket = null;
			Queue<Iridium_MCC_Packet> q = new Queue<Iridium_MCC_Packet>();
				
				
			int ncount = reader.ReadInt32();
			for( int x = 0; x < ncount; x++ )
			{
				// Each record must carry its position. On the first mismatch, reading stops and
				// the packets decoded so far are returned.
				int index = reader.ReadInt32();
				if( index != x )
					break;

				int nlength = reader.ReadInt32();
				MessagePacket = reader.ReadBytes(nlength);

				MccPacket  = DecodeToObject(MessagePacket);

				q.Enqueue(MccPacket);
			}

			return q;
		}

		public void EncodeFromQueue2Writer( Queue<Iridium_MCC_Packet> mccIridiPackets, ref BinaryWriter writer  )
		{
			byte[] bytes = null;
			
			// This is the layout DecodeFromReader2Queue reads: a count, then for each packet its
			// zero-based index, its byte length and the bytes from EncodeToArray.
			writer.Write(mccIridiPackets.Count);

			int index = 0;
			foreach( Iridium_MCC_Packet MCCmessagepackets in mccIridiPackets )
			{
				writer.Write(index);

				bytes = EncodeToArray(MCCmessagepackets);
				writer.Write(bytes.Length);

				writer.Write(bytes);

				index++;
			}
		}
	}
}
