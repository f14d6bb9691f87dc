using System;
using System.Text;
using System.IO;
using log4net;

namespace MelbeMex.Transport.GenericProtocol
{
	/// <summary>
	/// Abstract class represent a communication layer that can encode to byte
	/// array and decode byte array to itself
	/// </summary>
	public abstract class BaseLayer
	{
		private byte _startOfPacket;  // a blyte used to indicate the start of the packet
		private int _type;			  // the type of packet, used in the higher level to identify the different segments
		private int _version;		  // version of the packet
		private byte[] _data;		  // a reference to the data that was contained in the packet

		/// <summary>
		/// Delimiters of strings that carry no length limit and of forwarded message strings: the default one (18).
		/// </summary>
		public const byte NO_MAX_LENGTH = 18;
		public const byte MessageForwardStringOptions = 18;

		/// <summary>
		/// Implementations return the number of bytes they consumed, so several encodings packed
		/// back to back can be walked one after another.
		/// </summary>
		public abstract byte[] GetBytes();
		public abstract int Decode(byte[] payload);

		public byte StartOfPacket
		{
			get { return _startOfPacket; }
		}

		public int Type
		{
			get { return _type; }
			set { _type = value; }
		}

		public int Version
		{
			get { return _version; }
			set { _version = value; }
		}

		public byte[] Data
		{
			get { return _data; }
			set { _data = value; }
		}


		/// <summary>
		/// Reads 0 when Data is null, and this value is what gets written as the encoded data
		/// length.
		/// </summary>
		public int Length
		{
			get 
			{
				if (_data != null)
					return _data.Length; 
				else
					return 0;
			}
		}

		public BaseLayer(byte startOfPacket)
		{
			_startOfPacket = startOfPacket;
		}

		
		/// <summary>
		/// Calculates the check sum of the packet
		/// </summary>
		/// <returns> A byte seeded for accurate checksum of the preceding bytes</returns>
		protected internal byte CalculateCheckSum(byte[] data, int startIndex, int length)
		{
			// The sum is a byte, so it wraps modulo 256; for example 200 + 100 gives 44.
			byte checksum=0;
			int endIndex = startIndex + length;
			// The range is clipped to the end of the array, so a length that runs past it does not
			// throw.
			if(data.Length < endIndex)
				endIndex = data.Length;
			while(startIndex < endIndex)
			{
				checksum += data[startIndex++];
			}

			return checksum;
		}

		/// <summary>
		/// Writes a uinteger in a MoreFlag Format
		/// </summary>
		/// <returns> The number of written bytes</returns>
		public static int WriteMoreFlag(Stream stream, int value)
		{
			int numBytes=0;
			// Seven bits per byte, lowest group first, with the high bit set on every byte except
			// the last. For example 300 is written as 0xAC 0x02, and values 0 to 127 take a single
			// byte.
			while(value > 127) 
			{
				stream.WriteByte((byte)((value & 0x7F) | 0x80));
				value >>= 7;
				numBytes++;
			}

			// write the ending value
			stream.WriteByte((byte)(value & 0x7F));
			numBytes++;

			return numBytes;
		}


		/// <summary>
		/// Reads a uinteger in a MoreFlag Format
		/// </summary>
		/// <param name="data">The data buffer </param>
		/// <param name="byteIndex">The index wher eto start reading</param>
		/// <returns>
		/// The read integer
		/// </returns>
		public static int ReadMoreFlag(byte[] data, ref int byteIndex)
		{
			byte b;
			int shift=0;
			int result=0;
			do
			{
				// only read data if it is available, if not we will read 0 until we finish reading number of bytes
				if(byteIndex < data.Length)
					b = data[byteIndex++];
				else
					b = 0;

				// Each byte adds its low seven bits above the ones already read, so 0xAC 0x02
				// reads back as 44 + (2 << 7) = 300.
				result |= (b & 0x7f) << shift;
				shift += 7;
			} while ((b & 0x80) != 0);

			return result;
		}


		/// <summary>
		/// Writes a 4-byte integer
		/// </summary>
		public static void Write4ByteInteger(Stream stream, int value)
		{
			// BitConverter uses the host's byte order, so sender and receiver must share it.
			byte [] buffer = BitConverter.GetBytes(value);
			stream.Write(buffer, 0, 4);
		}


		/// <summary>
		/// Reads a 4-byte integer
		/// </summary>
		public static int Read4ByteInteger(byte[] data, ref int byteIndex)
		{
			int val = (int)BitConverter.ToInt32(data, byteIndex);
			byteIndex += 4;
			return val;
		}

		
		/// <summary>
		/// Writes a 2-byte integer
		/// </summary>
		public static void Write2ByteInteger(Stream stream, int value)
		{
			byte [] buffer = BitConverter.GetBytes(value);
			stream.Write(buffer, 0, 2);
		}


		/// <summary>
		/// Reads a 2-byte integer
		/// </summary>
		public static int Read2ByteInteger(byte[] data, ref int byteIndex)
		{
			// The two bytes are read back sign-extended, so 0xFF 0xFF gives -1 and not 65535.
			int val = (int)BitConverter.ToInt16(data, byteIndex);
			byteIndex += 2;
			return val;
		}


		/// <summary>
		/// Writes a date time
		/// </summary>
		public static void WriteDateTime(Stream stream, DateTime date)
		{
			// Always writes exactly six bytes. MinValue and MaxValue get the all-0 and all-255
			// patterns, which ReadDateTime maps back.
			if(date.Equals(System.DateTime.MinValue))
			{
				// 0/0/2000 0:0:0
				stream.WriteByte(0);
				stream.WriteByte(0);
				stream.WriteByte(0);
				stream.WriteByte(0);
				stream.WriteByte(0);
				stream.WriteByte(0);
				return;
			}
			else if(date.Equals(System.DateTime.MaxValue))
			{
				// all bytes set to 255
				stream.WriteByte(255);
				stream.WriteByte(255);
				stream.WriteByte(255);
				stream.WriteByte(255);
				stream.WriteByte(255);
				stream.WriteByte(255);
				return;
			}

			stream.WriteByte((byte)date.Day);
			stream.WriteByte((byte)date.Month);
			// The year is stored as an offset from 2000 in one byte, so only years 2000 to 2255
			// round-trip.
			stream.WriteByte((byte)(date.Year - 2000));
			stream.WriteByte((byte)date.Hour);
			stream.WriteByte((byte)date.Minute);
			stream.WriteByte((byte)date.Second);
		}

		
		/// <summary>
		/// Reads a date time
		/// </summary>
		public static DateTime ReadDateTime(byte[] data, ref int byteIndex)
		{
			byte day = data[byteIndex++];
			byte month = data[byteIndex++];
			int year = data[byteIndex++] + 2000;
			byte hour = data[byteIndex++];
			byte minute = data[byteIndex++];
			byte second = data[byteIndex++];
		
			// A real date always has day and month of at least 1, so it can never produce either
			// sentinel pattern.
			if(day == 0 && month == 0 && year == 2000 && hour == 0 && minute == 0 && second == 0)
				return System.DateTime.MinValue;

			if(day == 255 && month == 255 && year == 2255 && hour == 255 && minute == 255 && second == 255)
				return System.DateTime.MaxValue;

			// Any other byte pattern goes to the DateTime constructor, which throws when a field
			// is out of range.
			return new DateTime(year, month, day, hour, minute, second);
		}


		/// <summary>
		/// Write a string that is terminated by the default delimiter (18)
		/// </summary>
		/// <param name="stream">The buffer</param>
		/// <param name="value">The string</param>
		/// Returns The number of written bytes
		public static int WriteString(Stream stream, string value)
		{
			return WriteString(stream, value, (byte)18);
		}

		/// <summary>
		/// Write a string that is terminated by a delimiter
		/// </summary>
		/// <param name="stream">The buffer</param>
		/// <param name="value">The string</param>
		/// <param name="delimiter">Set the delimiter to use, 18 is default </param>
		/// Returns The number of written bytes
		public static int WriteString(Stream stream, string value, byte delimiter)
		{
			if(value == null)
				value = "";
			// A null value is written as an empty string, so only the delimiter byte goes out. The
			// value must not contain the delimiter byte, or the reader stops early. The return
			// value counts the delimiter.
			byte[] buffer = Encoding.ASCII.GetBytes(value);
			stream.Write(buffer, 0, buffer.Length);
			stream.WriteByte(delimiter);
			return buffer.Length + 1;
		}

		/// <summary>
		/// Read a string that is terminated by the default delimiter (18)
		/// </summary>
		public static string ReadString(byte[] data, ref int byteIndex)
		{
			return ReadString(data, ref byteIndex, (byte)18);
		}

		/// <summary>
		/// Read a string that is terminated by the given delimiter
		/// </summary>
		public static string ReadString(byte[] data, ref int byteIndex, byte delimiter)
		{
			// find the end of the string
			int length=0;
			// With no delimiter before the end of the array this throws IndexOutOfRangeException.
			// On success byteIndex ends just past the delimiter.
			while(data[byteIndex+length] != delimiter)
				++length;
			
			// extract the string
			string value = Encoding.ASCII.GetString(data, byteIndex, length);
			byteIndex += (length+1);

			return value;
		}

		/// <summary>
		/// Writes a 4-byte unsigned integer
		/// </summary>
		public static void Write4ByteUInteger(Stream stream, uint value)
		{
			byte [] buffer = BitConverter.GetBytes(value);
			stream.Write(buffer, 0, 4);
		}


		/// <summary>
		/// Reads a 4-byte unsigned integer
		/// </summary>
		public static uint Read4ByteUInteger(byte[] data, ref int byteIndex)
		{
			uint val = BitConverter.ToUInt32(data, byteIndex);
			byteIndex += 4;
			return val;
		}



		/// <summary>
		/// Writes a coordinate using 30 bits
		/// </summary>
		public static void WriteCoordinate(Stream stream, double coordinate)
		{
			uint coordinateBinary = ConvertCoordinate(coordinate);
			Write4ByteUInteger(stream, coordinateBinary);
		}

		
		/// <summary>
		/// Reads a coordinate using 30 bits
		/// </summary>
		public static double  ReadCoordinate(byte[] data, ref int byteIndex)
		{
			uint coordinateBinary = Read4ByteUInteger(data, ref byteIndex);
			return ConvertCoordinate(coordinateBinary);
		}


		/// <summary>
		/// Bit 0x10000000 marks a negative value, and the remaining bits hold the magnitude in
		/// units of 1/600000. For example 0x10000000 + 900000 gives -1.5.
		/// </summary>
		private static double ConvertCoordinate(uint coordinate)
		{
			uint coordinate30bits = 0;
			bool negative = false;
			if((coordinate & 0x10000000) == 0x10000000)
			{
				coordinate30bits = coordinate - 0x10000000;
				negative=true;
			}
			else
				coordinate30bits = coordinate;

			double coordinateValue = System.Convert.ToDouble(coordinate30bits) / 600000.0;
			
			// we need to make this a negative number if it was negative
			if(negative)
				coordinateValue *= -1.0;
		
			return coordinateValue;
		}


		private static uint ConvertCoordinate(double coordinate)
		{
			uint coordinate30bits = 0;
			try
			{
				if(coordinate < 0.0)
				{
					// Convert.ToUInt32 rounds to the nearest integer, so 1.5 becomes 900000.
					// Negative magnitudes must stay below 0x10000000 (about 447.39) so they do not
					// disturb the sign bit.
					coordinate30bits = System.Convert.ToUInt32(coordinate * -1.0 * 600000.0);
					coordinate30bits += 0x10000000;
				}
				else
					coordinate30bits = System.Convert.ToUInt32(coordinate * 600000.0);
			}
			catch(Exception ex)
			{
				// Overflow or NaN makes the conversion throw; it is logged here and encoded as 0.
				_log.ErrorFormat("Unable to convert coordinate {0}, setting it to 0. Error - {1}", coordinate, ex.Message);
				coordinate30bits = 0;
			}
			
			return coordinate30bits;
		}


		private static readonly ILog _log = LogManager.GetLogger(typeof(BaseLayer));



		/// <summary>
		/// Write a bool
		/// </summary>
		public static void WriteBool(Stream stream, bool value)
		{
			if(value)
				stream.WriteByte(1);
			else
				stream.WriteByte(0);
		}

		
		/// <summary>
		/// Reads a bool
		/// </summary>
		public static bool ReadBool(byte[] data, ref int byteIndex)
		{
			// Only the byte 1 reads as true; every other value reads as false.
			if(data[byteIndex++] == 1)
				return true;
			
			return false;
		}


		/// <summary>
		/// Write a nullable bool
		/// </summary>
		public static void WriteNullableBool(Stream stream, bool? value)
		{
			if(!value.HasValue)
				stream.WriteByte(2);
			else
			{
				if(value.Value)
					stream.WriteByte(1);
				else
					stream.WriteByte(0);
			}
		}

		
		/// <summary>
		/// Reads a nullable bool
		/// </summary>
		public static bool? ReadNullableBool(byte[] data, ref int byteIndex)
		{
			byte value = data[byteIndex++];
			// 2 means null and 1 means true; any other byte, not just 0, reads as false.
			if(value == 2)
				return null;
			else if(value == 1)
				return true;
			else
				return false;
		}


		/// <summary>
		/// Writes a 4-byte float
		/// </summary>
		public static void WriteFloat(Stream stream, float value)
		{
			byte [] buffer = BitConverter.GetBytes(value);

			stream.Write(buffer, 0, 4);
		}


		/// <summary>
		/// Reads a 4-byte float
		/// </summary>
		public static float ReadFloat(byte[] data, ref int byteIndex)
		{
			float val = (float)BitConverter.ToSingle(data, byteIndex);
			byteIndex += 4;
			return val;
		}


		/// <summary>
		/// Writes a long
		/// </summary>
		public static void WriteLong(Stream stream, long value)
		{
			byte [] buffer = BitConverter.GetBytes(value);
			stream.Write(buffer, 0, 8);
		}


		/// <summary>
		/// Reads the long
		/// </summary>
		public static long ReadLong(byte[] data, ref int byteIndex)
		{
			long val = (long)BitConverter.ToInt64(data, byteIndex);
			byteIndex += 8;
			return val;
		}


		public static void CopyStream(Stream from, Stream to, int bufferSize)
		{
			// Rewinds the source first, so the whole stream is copied whatever its position. The
			// source must therefore be seekable.
			from.Position = 0;
			byte[] buffer = new byte[bufferSize];

			int count;
			while ((count = from.Read(buffer, 0, bufferSize)) > 0)
				to.Write(buffer, 0, count);

			to.Flush();
		}

		public static void CopyStream(Stream from, Stream to)
		{
			CopyStream(from, to, 8192);
		}

		public static void Write4ByteNullableInteger(Stream stream, int? value)
		{
			// A presence byte comes first, followed by four value bytes only when present, so this
			// writes 1 or 5 bytes.
			WriteBool(stream, value.HasValue);

			if (value.HasValue)
				Write4ByteInteger(stream, value.Value);
		}

		public static int? Read4ByteNullableInteger(byte[] data, ref int byteIndex)
		{
			if (ReadBool(data, ref byteIndex))
				return Read4ByteInteger(data, ref byteIndex);
			
			return null;
		}
	}

}
