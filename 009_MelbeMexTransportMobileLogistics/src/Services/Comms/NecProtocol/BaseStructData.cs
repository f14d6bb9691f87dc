/*
 * Builds the checksummed framing for NEC packet bodies. Every write overload here ends in the
 * single-byte or byte-array writer, which adds each byte to a running one-byte checksum before it
 * reaches the stream. WriteHeader resets the checksum and emits SOH, and WriteTrailer appends the
 * checksum and EOT. ReadHeader checks SOH and stores its position and the two-byte length.
 * ReadTrailer needs both to recompute the checksum, so ReadHeader must run first on the same
 * instance.
 */
using System.IO;
using System.Text;
using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
    {
    public class BaseStructData : PrivatePacket
        {
        private const byte SOH = 1;
        private const byte EOT = 4;

        /// <summary>
        /// Running sum of every byte written through the overrides. Byte addition wraps, so it
        /// holds the total modulo 256; for example, 200 + 100 leaves 44.
        /// </summary>
        private byte _checkSum;
        private int _SOHPos;
        /// <summary>
        /// Frame length read after SOH, low byte first. It spans SOH through EOT, so the checksum
        /// byte sits at the SOH position plus length minus 2.
        /// </summary>
        private short _lengthOfFile;

        public BaseStructData(CEPrivateMessageType messageType)
            : base((byte)messageType)
            {
            _checkSum = 0;
            }

        public BaseStructData(NECPrivateMessageType messageType)
            : base((byte)messageType)
            {
            _checkSum= 0;
            }

        public BaseStructData(byte messageType)
            : base(messageType)
            {
            _checkSum = 0;
            }
        /// <summary>
        /// Single-byte little-endian write. Every wider little-endian value passes through here, so
        /// each of its bytes is added to the checksum before the base class writes it.
        /// </summary>
        protected override int WriteLittleEndian(Stream stream, byte value)
            {
            _checkSum += value;
            base.WriteLittleEndian(stream, value);
            return 1;
            }

        protected override int WriteLittleEndian(Stream stream, byte[] bytes)
            {
            return WriteLittleEndian(stream, bytes, 0, bytes.Length);
            }

        /// <summary>
        /// Low byte first: 0x12345678 goes out as 78 56 34 12, with each byte added to the
        /// checksum.
        /// </summary>
        protected override int WriteLittleEndian(Stream stream, int value)
            {
            WriteLittleEndian(stream, (byte)value);
            WriteLittleEndian(stream, (byte)(value >> 8));
            WriteLittleEndian(stream, (byte)(value >> 16));
            WriteLittleEndian(stream, (byte)(value >> 24));
            return 4;
            }

        protected override int WriteLittleEndian(Stream stream, uint value)
            {
            WriteLittleEndian(stream, (byte)(value));
            WriteLittleEndian(stream, (byte)(value >> 8));
            WriteLittleEndian(stream, (byte)(value >> 16));
            WriteLittleEndian(stream, (byte)(value >> 24));
            return 4;
            }

        protected override int WriteLittleEndian(Stream stream, short value)
            {
            WriteLittleEndian(stream, (byte)(value));
            WriteLittleEndian(stream, (byte)(value >> 8));
            return 2;
            }

        protected override int WriteLittleEndian(Stream stream, ushort value)
            {
            WriteLittleEndian(stream, (byte)(value));
            WriteLittleEndian(stream, (byte)(value >> 8));
            return 2;
            }

        /// <summary>
        /// Sums only the requested slice into the checksum, then writes that slice in one call.
        /// </summary>
        protected override int WriteLittleEndian(Stream stream, byte[] bytes, int offset, int length)
            {
            for (int i = 0; i < length; i++)
                {
                    _checkSum += bytes[i + offset];
                }
            stream.Write(bytes, offset, length);
            return length;
            }

        /// <summary>
        /// Always writes exactly maxLength bytes: the ASCII text cut to maxLength - 1 bytes, zero
        /// padding, then one final zero. So "AB" with maxLength 4 gives A, B, 0, 0.
        /// </summary>
        protected override int WriteLittleEndianNullMaxLengthString(Stream stream, string text, int maxLength)
            {
            byte[] encodedText = Encoding.ASCII.GetBytes(text);
            for (int i = 0; i < maxLength - 1; i++)
                {
                if (i < encodedText.Length)
                    WriteLittleEndian(stream, encodedText[i]);
                else
                    WriteLittleEndian(stream, (byte)0);
                }
            WriteLittleEndian(stream, (byte)0);

            return maxLength;
            }

        #region Write overloads
        protected override int WriteBigEndian(Stream stream, int value)
            {
            WriteBigEndian(stream, (byte)(value >> 24));
            WriteBigEndian(stream, (byte)(value >> 16));
            WriteBigEndian(stream, (byte)(value >> 8));
            WriteBigEndian(stream, (byte)(value));
            return 4;
            }

        protected override int WriteBigEndian(Stream stream, uint value)
            {
            WriteBigEndian(stream, (byte)(value >> 24));
            WriteBigEndian(stream, (byte)(value >> 16));
            WriteBigEndian(stream, (byte)(value >> 8));
            WriteBigEndian(stream, (byte)(value));
            return 4;
            }

        protected override int WriteBigEndian(Stream stream, short value)
            {
            WriteBigEndian(stream, (byte)(value >> 8));
            WriteBigEndian(stream, (byte)(value));
            return 2;
            }

        protected override int WriteBigEndian(Stream stream, ushort value)
            {
            WriteBigEndian(stream, (byte)(value >> 8));
            WriteBigEndian(stream, (byte)(value));
            return 2;
            }

        protected override int WriteBigEndian(Stream stream, byte value)
            {
            _checkSum += value;
            stream.WriteByte(value);
            return 1;
            }

        protected override int WriteBigEndian(Stream stream, byte[] bytes)
            {
            return WriteBigEndian(stream, bytes, 0, bytes.Length);
            }

        protected override int WriteBigEndian(Stream stream, byte[] bytes, int offset, int length)
            {
            for (int i = 0; i < length; i++)
                {
                    _checkSum += bytes[i + offset];
                }
            stream.Write(bytes, offset, length);
            return length;
            }

        /// <summary>
        /// Byte order does not matter for single bytes, so this reuses the little-endian padded
        /// writer.
        /// </summary>
        protected override int WriteBigEndianNullMaxLengthString(Stream stream, string text, int maxLength)
            {
            return WriteLittleEndianNullMaxLengthString(stream, text, maxLength);
            }

        /// <summary>
        /// Writes the value in 7-bit groups, lowest group first, with the top bit set on every byte
        /// except the last. 300 becomes 0xAC then 0x02, and a value of 0x7F or less takes one byte.
        /// </summary>
        protected override int WriteBigEndianMoreFlag(Stream stream, int value)
            {
            int bytesWritten = 0;

            while (value > 0x7F)
                {
                bytesWritten += WriteBigEndian(stream, (byte)((value & 0x7F) | 0x80));
                value >>= 7;
                }

            bytesWritten += WriteBigEndian(stream, (byte)(value & 0x7F));

            return bytesWritten;
            }
        #endregion

        #region header / trailer
        protected void WriteHeader(Stream stream)
            {
            // Reset here so the checksum covers only this frame, starting with the SOH byte
            // itself.
            _checkSum = 0;
            WriteLittleEndian(stream, SOH);
            }

        protected void WriteTrailer(Stream stream)
            {
            // Written straight to the stream, so neither the checksum byte nor EOT is added into
            // the checksum.
            stream.WriteByte(_checkSum);
            stream.WriteByte(EOT);
            }

        protected void ReadHeader(byte[] data, ref int byteIndex)
            {
            _SOHPos = byteIndex;
            // Leaves byteIndex past SOH and the two length bytes. A missing SOH throws before the
            // length is read.
            if (data[byteIndex++] != SOH)
                {
                throw new InvalidPacketException("Expected SOH in custom NEC Struct");
                }

            _lengthOfFile = (short) (data[byteIndex++] + (data[byteIndex++] << 8));
            }

        protected void ReadTrailer(byte[] data, ref int byteIndex)
            {
            byte checksum = 0;

            if (data[_SOHPos] == SOH)
                {
                // Sums from SOH up to the checksum byte. With SOH at 0 and length 10, bytes 0 to 7
                // are summed, the checksum is at 8 and EOT at 9, and byteIndex ends at 10.
                for (int i = _SOHPos; i < _SOHPos + _lengthOfFile - 2; i++)
                    {
                    checksum += data[i];
                    }
                // Moves byteIndex to the checksum byte, whatever position the caller's field
                // parsing reached.
                byteIndex = _SOHPos + _lengthOfFile - 2;
                }
            if (checksum != data[byteIndex++])
                {
                throw new InvalidPacketException("Checksum Invalid in custom NEC Struct");
                }
            if (data[byteIndex++] != EOT)
                {
                throw new InvalidPacketException("Expected EOT in custom NEC Struct");
                }           
             }
        #endregion
        }
    }
