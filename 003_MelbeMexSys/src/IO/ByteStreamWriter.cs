/*
 * Builds a byte array by appending values at a write cursor into an internal buffer that grows on
 * demand. Each write calls EnsureSize with the absolute end position it will reach, and EnsureSize
 * enlarges the buffer in BUFFER_INCREMENT steps, copying the old contents across. Multi-byte
 * integers are split with BitConverter and written either in the order it returns or reversed for
 * the MsbToLsb forms. ToByteArray returns only the bytes written so far.
 */
using System;
using System.Text;

namespace MelbeMex.Sys.IO
{
    public class ByteStreamWriter
    {
        /// <summary>
        /// Growth step in bytes, also used as the default starting capacity.
        /// </summary>
        public const int BUFFER_INCREMENT = 1024;
        byte[] _buffer;
        /// <summary>
        /// Number of bytes written so far, which is also the index of the next write.
        /// </summary>
        int _nextWrite;

        public ByteStreamWriter() : this(BUFFER_INCREMENT)
        {
        }

        public ByteStreamWriter(int initialSize)
        {
            _buffer = new byte[initialSize];
            _nextWrite = 0;
        }

        public void WriteByte(byte value)
        {
            EnsureSize(_nextWrite + 1);
            _buffer[_nextWrite++] = value;
        }

        public void WriteChar(char value)
        {
            EnsureSize(_nextWrite + 1);
            // Only the low eight bits of the char are kept, so characters above 255 lose their
            // upper bits.
            _buffer[_nextWrite++] = (byte) value;
        }

        public void WriteByteArray(byte[] value)
        {
            EnsureSize(_nextWrite + value.Length);
            Array.Copy(value, 0, _buffer, _nextWrite, value.Length);
            _nextWrite += value.Length;
        }

        public void WriteRepeatingByte(byte value, int length)
        {
            EnsureSize(_nextWrite + length);
            for (int i = _nextWrite; i < _nextWrite + length; ++i)
            {
                _buffer[i] = value;
            }
            _nextWrite += length;
        }

        public void Write4ByteInteger(int value)
        {
            EnsureSize(_nextWrite + 4);
            // BitConverter.GetBytes returns bytes in host order, so on a little-endian host this
            // writes the least significant byte first, matching ByteStreamReader.Read4ByteInteger;
            // the length checks write zeros if fewer bytes come back.
            byte[] bytes = BitConverter.GetBytes(value);
            _buffer[_nextWrite++] = bytes.Length >= 1 ? bytes[0] : (byte) 0;
            _buffer[_nextWrite++] = bytes.Length >= 2 ? bytes[1] : (byte) 0;
            _buffer[_nextWrite++] = bytes.Length >= 3 ? bytes[2] : (byte) 0;
            _buffer[_nextWrite++] = bytes.Length >= 4 ? bytes[3] : (byte) 0;
        }

        public void Write4ByteUnsignedInteger(UInt32 value)
        {
            EnsureSize(_nextWrite + 4);
            byte[] bytes = BitConverter.GetBytes(value);
            _buffer[_nextWrite++] = bytes.Length >= 1 ? bytes[0] : (byte) 0;
            _buffer[_nextWrite++] = bytes.Length >= 2 ? bytes[1] : (byte) 0;
            _buffer[_nextWrite++] = bytes.Length >= 3 ? bytes[2] : (byte) 0;
            _buffer[_nextWrite++] = bytes.Length >= 4 ? bytes[3] : (byte) 0;
        }

        public void Write2ByteInteger(int value)
        {
            EnsureSize(_nextWrite + 2);
            // Only the first two of the int's four bytes are written; on a little-endian host
            // these are the low 16 bits, so 0x12345 is stored as 45 23.
            byte[] bytes = BitConverter.GetBytes(value);
            _buffer[_nextWrite++] = bytes.Length >= 1 ? bytes[0] : (byte) 0;
            _buffer[_nextWrite++] = bytes.Length >= 2 ? bytes[1] : (byte) 0;
        }

        public void Write4ByteIntegerMsbToLsb(int value)
        {
            EnsureSize(_nextWrite + 4);
            byte[] bytes = BitConverter.GetBytes(value);
            // Writes the GetBytes result in reverse, so on a little-endian host the most
            // significant byte comes first: 0x01020304 becomes 01 02 03 04.
            _buffer[_nextWrite++] = bytes.Length >= 4 ? bytes[3] : (byte) 0;
            _buffer[_nextWrite++] = bytes.Length >= 3 ? bytes[2] : (byte) 0;
            _buffer[_nextWrite++] = bytes.Length >= 2 ? bytes[1] : (byte) 0;
            _buffer[_nextWrite++] = bytes.Length >= 1 ? bytes[0] : (byte) 0;
        }

        public void Write4ByteUnsignedIntegerMsbtoLsb(UInt32 value)
        {
            EnsureSize(_nextWrite + 4);
            byte[] bytes = BitConverter.GetBytes(value);
            _buffer[_nextWrite++] = bytes.Length >= 4 ? bytes[3] : (byte) 0;
            _buffer[_nextWrite++] = bytes.Length >= 3 ? bytes[2] : (byte) 0;
            _buffer[_nextWrite++] = bytes.Length >= 2 ? bytes[1] : (byte) 0;
            _buffer[_nextWrite++] = bytes.Length >= 1 ? bytes[0] : (byte) 0;
        }

        public void Write2ByteIntegerMsbtoLsb(int value)
        {
            EnsureSize(_nextWrite + 2);
            byte[] bytes = BitConverter.GetBytes(value);
            // Writes byte 1 and then byte 0 of the int, which on a little-endian host puts the low
            // 16 bits in big-endian order.
            _buffer[_nextWrite++] = bytes.Length >= 2 ? bytes[1] : (byte) 0;
            _buffer[_nextWrite++] = bytes.Length >= 1 ? bytes[0] : (byte) 0;
        }

        
        public void WriteASCIIStringFixedLength(string value, int length, byte padding)
        {
            if (value == null)
            {
                value = "";
            }
            // The field always takes exactly length bytes: longer strings are cut short, shorter
            // ones are filled with padding, and null becomes all padding. For example, "ABC" in a
            // 5-byte field with padding 0x20 gives "ABC  ".
            EnsureSize(_nextWrite + length);
            // Encoding.ASCII replaces characters outside ASCII with '?', so each character still
            // takes one byte.
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            int copyLen = (bytes.Length < length) ? bytes.Length : length;
            int i = 0;
            for (; i < copyLen; ++i)
            {
                _buffer[_nextWrite++] = bytes[i];
            }
            if (i < length)
            {
                for (; i < length; ++i)
                {
                    _buffer[_nextWrite++] = padding;
                }
            }
        }

        public int WriteASCIIStringDelimited(string value, int maxLength, byte delimiter)
        {
            int result = WriteASCIIString(value, maxLength);
            // There is no size check here because WriteASCIIString already reserved one byte past
            // the string for this delimiter.
            _buffer[_nextWrite++] = delimiter;
            return result + 1;
        }


        public int WriteASCIIString(string value, int maxLength)
        {
            if (value == null)
            {
                value = "";
            }
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            int copyLen;
            // A maxLength of -1 means there is no limit on the copied bytes.
            if (maxLength == -1)
            {
                copyLen = bytes.Length;
            }
            else
            {
                copyLen = (bytes.Length < maxLength) ? bytes.Length : maxLength;
            }
            // Reserves one byte past the string so WriteASCIIStringDelimited can append its
            // delimiter, while the cursor itself moves only by copyLen.
            EnsureSize(_nextWrite + copyLen + 1);
            for (int i = 0; i < copyLen; ++i)
            {
                _buffer[_nextWrite++] = bytes[i];
            }
            return copyLen;
        }

        public byte[] ToByteArray()
        {
            // Copies only the bytes written, so spare capacity from growth is left out and later
            // writes do not change the returned array.
            byte[] output = new byte[_nextWrite];
            Array.Copy(_buffer, 0, output, 0, _nextWrite);
            return output;
        }

        private void EnsureSize(int requiredSize)
        {
            int bufferSize = _buffer.Length;
            // Adds whole increments until the size covers requiredSize, so a 1024-byte buffer that
            // needs 2500 grows to 3072; if it is already large enough, nothing is copied.
            while (requiredSize > bufferSize)
            {
                bufferSize += BUFFER_INCREMENT;
            }

            if (bufferSize != _buffer.Length)
            {
                byte[]  _newBuffer = new byte[bufferSize];
                Array.Copy(_buffer, 0, _newBuffer, 0, _buffer.Length);
                _buffer = _newBuffer;
            }

        } 
    }
}
