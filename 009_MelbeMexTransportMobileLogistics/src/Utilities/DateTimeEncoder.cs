/*
 * Packs a DateTime into 32 bits and unpacks it again, keeping year, month, day, hour and minute
 * plus a 4-bit custom value, and dropping seconds. The packed value goes to a stream as 4
 * big-endian bytes. The byte-array overloads read from an offset and advance it by the bytes
 * consumed. A second, 8-byte format stores full ticks with the DateTimeKind folded into the top
 * two bits.
 */
using System;
using System.IO;

namespace MelbeMex.Transport.Mobile.Logistics.Utilities
{
    public class DateTimeEncoder
    {
        private DateTimeEncoder()
        {
        }

        /// <summary>
        /// The MemoryStream is a view starting at byteIndex, so its Position counts only the bytes
        /// read here (normally 4). The finally block advances byteIndex by that count even if
        /// decoding throws.
        /// </summary>
        public static DateTime Decompress(byte[] data, ref int byteIndex)
        {
            var stream = new System.IO.MemoryStream(data, byteIndex, data.Length-byteIndex);
            try
            {
                return Decompress(stream);
            }
            finally
            {
                byteIndex += (int)stream.Position;
                stream.Close();
            }
        }

        public static DateTime Decompress(byte[] data, ref int byteIndex, ref int custom)
        {
            var stream = new System.IO.MemoryStream(data, byteIndex, data.Length - byteIndex);
            try
            {
                return Decompress(stream, ref custom);
            }
            finally
            {
                byteIndex += (int)stream.Position;
                stream.Close();
            }
        }

        /// <summary>
        /// The custom nibble is read but discarded.
        /// </summary>
        public static DateTime Decompress(Stream stream)
        {
            var custom = 0;
            return Decompress(stream, ref custom);
        }

        public static DateTime Decompress(uint dateTimeBits, ref int custom)
        {
            // Bit layout from high to low: year-2000 (8 bits), month-1 (4), day-1 (5), hour (5),
            // minute (6), custom (4).
            var year = (short)((dateTimeBits & 0xff000000) >> 24);
            var month = (short)((dateTimeBits & 0x00f00000) >> 20);
            var day = (short)((dateTimeBits & 0x000f8000) >> 15);
            var hour = (short)((dateTimeBits & 0x00007c00) >> 10);
            var min = (short)((dateTimeBits & 0x000003f0) >> 4);
            custom = (int)(dateTimeBits & 0x0000000f);

            // Fields are stored zero-based where DateTime is one-based, hence the +1s. A field
            // value that is out of range, such as month 12 or more, makes the DateTime constructor
            // throw.
            return new DateTime(year + 2000, month + 1, day + 1, hour, min, 0);
        }

        public static DateTime Decompress(Stream stream, ref int custom)
        {
            // The first byte read is the most significant, which matches the write order in
            // Compress.
            return Decompress(0 | (uint)(stream.ReadByte() << 24) |
                             (uint)(stream.ReadByte() << 16) |
                             (uint)(stream.ReadByte() << 8) |
                             (uint)(stream.ReadByte()), ref custom);
        }

        public static byte[] Compress(DateTime dateTime)
        {
            var stream = new System.IO.MemoryStream();
            try
            {
                Compress(dateTime, stream);
                return stream.ToArray();
            }
            finally
            {
                stream.Close();
            }
        }
        
        public static void Compress(DateTime dateTime, Stream stream)
        {
            Compress(dateTime, 0, stream);
        }

        /// <summary>
        /// Year must be 2000–2255 to fit its 8 bits, and only the low 4 bits of custom are kept.
        /// For example, 2023-03-15 14:30 with custom 5 gives 0x17000000 | 0x200000 | 0x70000 |
        /// 0x3800 | 0x1E0 | 5 = 0x172739E5.
        /// </summary>
        public static int Compress(DateTime dateTime, int custom)
        {
            int val = 0;
            val |= (dateTime.Year - 2000) << 24;
            val |= (dateTime.Month - 1) << 20;
            val |= (dateTime.Day - 1) << 15;
            val |= (dateTime.Hour) << 10;
            val |= (dateTime.Minute) << 4;
            val |= (custom & 0x0F);
            return val;
        }

        public static void Compress(DateTime dateTime, int custom, Stream stream)
        {
            int val = Compress(dateTime, custom);
            // Bytes are written most significant first; 0x172739E5 becomes 17 27 39 E5.
            stream.WriteByte((byte) (val >> 24));
            stream.WriteByte((byte) (val >> 16));
            stream.WriteByte((byte) (val >> 8));
            stream.WriteByte((byte) (val));
        }

        public static void WriteMSDateTime(Stream stream, DateTime date)
        {
            // Tick values stay below 2^62, so the top two bits are free to hold the Kind.
            // BitConverter uses the machine's byte order.
            var ticksAsBytes = BitConverter.GetBytes(date.Ticks | ((long)date.Kind << 62));
            stream.Write(ticksAsBytes, 0, 8);
        }

        public static DateTime ReadMSDateTime(byte[] data, ref int byteIndex)
        {
            var ticks = BitConverter.ToInt64(data, byteIndex);
            byteIndex += 8;
            // Masking off the two Kind bits restores the plain tick count; the shift then recovers
            // the Kind.
            var ticksLong = ticks & 0x3FFFFFFFFFFFFFFF;
            var kind = (DateTimeKind)(int)((ulong) ticks >> 62);
            return new DateTime(ticksLong, kind);
        }
    }
}
