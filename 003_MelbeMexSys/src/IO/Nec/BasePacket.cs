using System;
using System.IO;
using System.Text;

namespace MelbeMex.Sys.IO.Nec
{
	/// <summary>
	/// The payload of a NEC packet: ToStream writes its fields, Parse reads them back. The helpers write and
	/// read numbers in either byte order and ASCII strings in these forms:
	/// - String: the text, then the delimiter (0 when none is given); read up to the delimiter or the end.
	/// - MaxLengthString: at most maxLength - 1 characters, then the delimiter; read up to the delimiter,
	///   at most maxLength bytes.
	/// - NullMaxLengthString: exactly maxLength bytes, zero padded, the last always 0; read takes maxLength
	///   bytes (or what is left) and keeps the text before the first 0.
	/// - FixedLengthString: length - 1 characters padded with the pad byte, then 0; read takes length characters
	///   (trailing pad and zeros trimmed) and then the 0 after them.
	/// Every multi-byte write goes through the byte-array overloads, so a subclass that overrides those sees
	/// every byte written (checksummed structs do).
	/// </summary>
	public abstract class BasePacket
	{
		public abstract void ToStream(Stream stream);

		public abstract void Parse(byte[] data, ref int byteIndex);

		public void Parse(byte[] data)
		{
			int byteIndex = 0;
			Parse(data, ref byteIndex);
		}

		public byte[] ToByte()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				ToStream(stream);
				return stream.ToArray();
			}
		}

		#region Write big endian
		protected virtual int WriteBigEndian(Stream stream, byte value)
		{
			stream.WriteByte(value);
			return 1;
		}

		protected virtual int WriteBigEndian(Stream stream, byte[] bytes)
		{
			return WriteBigEndian(stream, bytes, 0, bytes.Length);
		}

		protected virtual int WriteBigEndian(Stream stream, byte[] bytes, int offset, int length)
		{
			stream.Write(bytes, offset, length);
			return length;
		}

		protected virtual int WriteBigEndian(Stream stream, short value)
		{
			return WriteBigEndian(stream, ToBigEndian((ulong)value, 2));
		}

		protected virtual int WriteBigEndian(Stream stream, ushort value)
		{
			return WriteBigEndian(stream, ToBigEndian(value, 2));
		}

		protected virtual int WriteBigEndian(Stream stream, int value)
		{
			return WriteBigEndian(stream, ToBigEndian((ulong)value, 4));
		}

		protected virtual int WriteBigEndian(Stream stream, uint value)
		{
			return WriteBigEndian(stream, ToBigEndian(value, 4));
		}

		protected virtual int WriteBigEndian(Stream stream, long value)
		{
			return WriteBigEndian(stream, ToBigEndian((ulong)value, 8));
		}

		protected virtual int WriteBigEndian(Stream stream, float value)
		{
			return WriteBigEndian(stream, ToBigEndian((uint)BitConverter.ToInt32(BitConverter.GetBytes(value), 0), 4));
		}

		/// <summary>
		/// 7 bits a byte, lowest group first, the high bit set on every byte but the last.
		/// </summary>
		protected virtual int WriteBigEndianMoreFlag(Stream stream, int value)
		{
			int written = 0;
			while (value > 0x7F)
			{
				written += WriteBigEndian(stream, (byte)((value & 0x7F) | 0x80));
				value >>= 7;
			}
			return written + WriteBigEndian(stream, (byte)(value & 0x7F));
		}

		protected int WriteBigEndianString(Stream stream, string text)
		{
			return WriteBigEndianString(stream, text, 0);
		}

		protected int WriteBigEndianString(Stream stream, string text, byte delimiter)
		{
			byte[] bytes = Encode(text, Int32.MaxValue - 1, 1);
			bytes[bytes.Length - 1] = delimiter;
			return WriteBigEndian(stream, bytes);
		}

		protected int WriteBigEndianMaxLengthString(Stream stream, string text, int maxLength, byte delimiter)
		{
			byte[] bytes = Encode(text, maxLength - 1, 1);
			bytes[bytes.Length - 1] = delimiter;
			return WriteBigEndian(stream, bytes);
		}

		protected virtual int WriteBigEndianNullMaxLengthString(Stream stream, string text, int maxLength)
		{
			return WriteBigEndian(stream, Pad(Encode(text, maxLength - 1, 0), maxLength, 0));
		}

		protected int WriteBigEndianFixedLengthString(Stream stream, string text, int length, byte pad)
		{
			byte[] bytes = Pad(Encode(text, length - 1, 0), length, pad);
			bytes[length - 1] = 0;
			return WriteBigEndian(stream, bytes);
		}
		#endregion

		#region Write little endian
		protected virtual int WriteLittleEndian(Stream stream, byte value)
		{
			stream.WriteByte(value);
			return 1;
		}

		protected virtual int WriteLittleEndian(Stream stream, byte[] bytes)
		{
			return WriteLittleEndian(stream, bytes, 0, bytes.Length);
		}

		protected virtual int WriteLittleEndian(Stream stream, byte[] bytes, int offset, int length)
		{
			stream.Write(bytes, offset, length);
			return length;
		}

		protected virtual int WriteLittleEndian(Stream stream, short value)
		{
			return WriteLittleEndian(stream, ToLittleEndian((ulong)value, 2));
		}

		protected virtual int WriteLittleEndian(Stream stream, ushort value)
		{
			return WriteLittleEndian(stream, ToLittleEndian(value, 2));
		}

		protected virtual int WriteLittleEndian(Stream stream, int value)
		{
			return WriteLittleEndian(stream, ToLittleEndian((ulong)value, 4));
		}

		protected virtual int WriteLittleEndian(Stream stream, uint value)
		{
			return WriteLittleEndian(stream, ToLittleEndian(value, 4));
		}

		protected virtual int WriteLittleEndianNullMaxLengthString(Stream stream, string text, int maxLength)
		{
			return WriteLittleEndian(stream, Pad(Encode(text, maxLength - 1, 0), maxLength, 0));
		}
		#endregion

		#region Read big endian
		protected void ReadBigEndian(byte[] data, ref int byteIndex, ref byte value)
		{
			value = (byte)ReadNumber(data, ref byteIndex, 1);
		}

		protected void ReadBigEndian(byte[] data, ref int byteIndex, ref short value)
		{
			value = (short)ReadNumber(data, ref byteIndex, 2);
		}

		protected void ReadBigEndian(byte[] data, ref int byteIndex, ref ushort value)
		{
			value = (ushort)ReadNumber(data, ref byteIndex, 2);
		}

		protected void ReadBigEndian(byte[] data, ref int byteIndex, ref int value)
		{
			value = (int)ReadNumber(data, ref byteIndex, 4);
		}

		protected void ReadBigEndian(byte[] data, ref int byteIndex, ref uint value)
		{
			value = (uint)ReadNumber(data, ref byteIndex, 4);
		}

		protected void ReadBigEndian(byte[] data, ref int byteIndex, ref long value)
		{
			value = (long)ReadNumber(data, ref byteIndex, 8);
		}

		protected void ReadBigEndian(byte[] data, ref int byteIndex, ref float value)
		{
			value = BitConverter.ToSingle(BitConverter.GetBytes((uint)ReadNumber(data, ref byteIndex, 4)), 0);
		}

		/// <summary>
		/// Fills the whole array.
		/// </summary>
		protected void ReadBigEndian(byte[] data, ref int byteIndex, ref byte[] value)
		{
			Require(data, byteIndex, value.Length);
			Array.Copy(data, byteIndex, value, 0, value.Length);
			byteIndex += value.Length;
		}

		protected void ReadBigEndianString(byte[] data, ref int byteIndex, ref string value, byte delimiter)
		{
			ReadBigEndianMaxLengthString(data, ref byteIndex, ref value, data.Length - byteIndex, delimiter);
		}

		protected void ReadBigEndianMaxLengthString(byte[] data, ref int byteIndex, ref string value, int maxLength, byte delimiter)
		{
			int end = Math.Min(data.Length, byteIndex + maxLength);
			int stop = byteIndex;
			while (stop < end && data[stop] != delimiter)
				stop++;
			value = Encoding.ASCII.GetString(data, byteIndex, stop - byteIndex);
			byteIndex = stop < end ? stop + 1 : stop;
		}

		protected void ReadBigEndianNullMaxLengthString(byte[] data, ref int byteIndex, ref string value, int maxLength)
		{
			int length = Math.Min(maxLength, data.Length - byteIndex);
			int stop = Array.IndexOf(data, (byte)0, byteIndex, length);
			value = Encoding.ASCII.GetString(data, byteIndex, (stop < 0 ? byteIndex + length : stop) - byteIndex);
			byteIndex += length;
		}

		protected void ReadBigEndianFixedLengthString(byte[] data, ref int byteIndex, ref string value, int length)
		{
			Require(data, byteIndex, length + 1);
			value = Encoding.ASCII.GetString(data, byteIndex, length).TrimEnd(' ', '\0');
			byteIndex += length + 1;
		}
		#endregion

		#region Helpers
		private static byte[] ToBigEndian(ulong value, int size)
		{
			byte[] bytes = new byte[size];
			for (int i = size - 1; i >= 0; i--, value >>= 8)
				bytes[i] = (byte)value;
			return bytes;
		}

		private static byte[] ToLittleEndian(ulong value, int size)
		{
			byte[] bytes = ToBigEndian(value, size);
			Array.Reverse(bytes);
			return bytes;
		}

		private static ulong ReadNumber(byte[] data, ref int byteIndex, int size)
		{
			Require(data, byteIndex, size);
			ulong value = 0;
			for (int i = 0; i < size; i++)
				value = (value << 8) | data[byteIndex++];
			return value;
		}

		private static void Require(byte[] data, int byteIndex, int size)
		{
			if (byteIndex < 0 || byteIndex + size > data.Length)
				throw new InvalidPacketException(String.Format("Packet too short: {0} bytes wanted at {1} of {2}", size, byteIndex, data.Length));
		}

		/// <summary>
		/// The text's ASCII bytes, cut to maxChars, with room for extra bytes after them.
		/// </summary>
		private static byte[] Encode(string text, int maxChars, int extra)
		{
			byte[] encoded = Encoding.ASCII.GetBytes(text ?? String.Empty);
			int length = Math.Min(encoded.Length, Math.Max(maxChars, 0));
			byte[] bytes = new byte[length + extra];
			Array.Copy(encoded, bytes, length);
			return bytes;
		}

		private static byte[] Pad(byte[] bytes, int length, byte pad)
		{
			byte[] padded = new byte[length];
			Array.Copy(bytes, padded, Math.Min(bytes.Length, length));
			for (int i = bytes.Length; i < length; i++)
				padded[i] = pad;
			return padded;
		}
		#endregion
	}
}
