using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol
{
	/// <summary>
	/// One segment carried in the data of a DeviceLayer: start byte, Type (more-flag), Version,
	/// Length (more-flag), then the Data. Typed segments fill Data in GetBytes and read it back in Decode.
	/// </summary>
	public class SegmentLayer : BaseLayer
	{
		public const byte START_OF_SEGMENT = 0x03;

		public SegmentLayer() : base(START_OF_SEGMENT)
		{
		}

		/// <summary>
		/// Copies the type, version and data of another segment.
		/// </summary>
		public SegmentLayer(SegmentLayer segment) : base(START_OF_SEGMENT)
		{
			this.Type = segment.Type;
			this.Version = segment.Version;
			this.Data = segment.Data;
		}

		/// <summary>
		/// Copies a segment that must be of the given type and reads its fields.
		/// </summary>
		protected SegmentLayer(SegmentLayer segment, int type) : this(segment)
		{
			if (segment.Type != type)
				throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", type, segment.Type));
			int index = 0;
			DecodeFields(this.Data ?? new byte[0], ref index);
		}

		/// <summary>
		/// A typed segment writes its fields here and returns true; GetBytes then sends them as Data.
		/// </summary>
		protected virtual bool EncodeFields(MemoryStream stream)
		{
			return false;
		}

		/// <summary>
		/// A typed segment reads back here what EncodeFields wrote.
		/// </summary>
		protected virtual void DecodeFields(byte[] data, ref int index)
		{
		}

		/// <summary>
		/// Turns itself into an byte array
		/// </summary>
		public override byte[] GetBytes()
		{
			using (MemoryStream fields = new MemoryStream())
			{
				if (EncodeFields(fields))
					this.Data = fields.ToArray();
			}
			using (MemoryStream stream = new MemoryStream())
			{
				stream.WriteByte(this.StartOfPacket);
				WriteMoreFlag(stream, this.Type);
				stream.WriteByte((byte)this.Version);
				WriteMoreFlag(stream, this.Length);
				if (this.Data != null)
					stream.Write(this.Data, 0, this.Length);
				return stream.ToArray();
			}
		}

		/// <summary>
		/// Reads the segment from the start of payload
		/// </summary>
		/// <returns>The number of bytes read</returns>
		public override int Decode(byte[] payload)
		{
			int index = 0;
			if (payload.Length < 4 || payload[index++] != this.StartOfPacket)
				throw new Exception("Segment start of packet is incorrect");
			this.Type = ReadMoreFlag(payload, ref index);
			this.Version = payload[index++];
			int dataLength = ReadMoreFlag(payload, ref index);
			if (index > payload.Length || payload.Length - index < dataLength)
				throw new Exception(String.Format("segment is not long enough. Length = {0}, start of data {1}, data length {2}",
					payload.Length, index, dataLength));
			byte[] data = new byte[dataLength];
			Array.Copy(payload, index, data, 0, dataLength);
			this.Data = data;
			int fieldIndex = 0;
			DecodeFields(data, ref fieldIndex);
			return index + dataLength;
		}
	}
}
