/*
 * Reads values one after another from a fixed byte array, moving a single cursor that every read,
 * skip and peek method shares. Each read first calls EnsureSize with the number of bytes it needs.
 * A read that would run past the end therefore throws ByteStreamReaderException and leaves the
 * cursor where it was. Integers come in little-endian forms and in MsbToLsb big-endian forms,
 * strings in fixed-length and delimiter-ended ASCII forms, and floats go through BitConverter.
 */
using System;
using System.Text;

namespace MelbeMex.Sys.IO
{
    public class ByteStreamReader {
        /// <summary>
        /// The constructor stores a reference to the caller's array, not a copy, so later changes
        /// the caller makes to that array are seen by later reads.
        /// </summary>
        byte[] _buffer;
        /// <summary>
        /// Index of the next byte to read; it equals the buffer length once everything has been
        /// consumed.
        /// </summary>
        int _nextRead;

        public ByteStreamReader(byte[] buffer) {
            _buffer = buffer;
            _nextRead = 0;
        }

        public bool EndOfBuffer 
        {
            get 
            {
                // True once the cursor reaches the buffer length, and an empty buffer reports true
                // straight away.
                return _nextRead >= _buffer.Length;
            }
        }

        public byte ReadByte() {
            EnsureSize(1);
            return _buffer[_nextRead++];
        }

        /// <summary>
        /// Length of the remaining bytes
        /// </summary>
        public int RemainingLength
        {
            get {
                return _buffer.Length - _nextRead;
            }
        }

        /// <summary>
        /// Skip over the given number of bytes
        /// </summary>
        /// <param name="length"></param>
        public void MoveBytes (int length)
        {
            // Uses the same bounds check as a read, so skipping past the end throws instead of
            // leaving the cursor beyond the buffer.
            EnsureSize (length);
            _nextRead += length;
        }

        /// <summary>
        /// Peek the next byte without moving the read position
        /// </summary>
        /// <returns></returns>
        public byte PeekByte()
        {
            EnsureSize(1);
            return _buffer[_nextRead];
        }

        /// <summary>
        /// Peek the byte that was read last. Useful when getting return values when the buffer has moved already
        /// </summary>
        /// <returns></returns>
        public byte PeekLastByte()
        {
            // EnsureSize(0) only checks that the cursor is not already past the end; the explicit
            // check below rejects the case where nothing has been read yet.
            EnsureSize(0);
            if (_nextRead == 0)
            {
                throw new ByteStreamReaderException("CAnont read prior to Start of List", _buffer.Length, 1, (int)_nextRead - 1);
            }
            return _buffer[_nextRead - 1];
        }

        public byte[] ReadBytes(int length) {
            EnsureSize(length);
            byte[] result = new byte[length];

            // The result is a new array, so changing it does not alter the reader's buffer.
            Array.Copy(_buffer, _nextRead, result, 0, length);
            _nextRead += length;
            return result;
        }

        public int Read4ByteInteger()
        {
            EnsureSize(4);
            // Builds a little-endian value, so the byte at the cursor is the least significant.
            // Because + binds tighter than <<, each shift applies to the sum so far: bytes 01 02
            // 03 04 give 0x04030201. A last byte of 0x80 or more gives a negative int.
            int result = ((((_buffer[_nextRead + 3] << 8) + 
                    _buffer[_nextRead + 2]) << 8) + _buffer[_nextRead + 1] << 8) + _buffer[_nextRead];
            _nextRead += 4;
            return result;
        }

        public UInt32 Read4ByteUInteger()
        {
            EnsureSize(4);
            UInt32 result = (UInt32)(((((_buffer[_nextRead + 3] << 8) + 
                    _buffer[_nextRead + 2]) << 8) + _buffer[_nextRead + 1] << 8) + _buffer[_nextRead]);
            _nextRead += 4;
            return result;
        }

        public UInt32 Read4ByteUnsignedInteger()
        {
            EnsureSize(4);
            UInt32 result = (UInt32)(((((_buffer[_nextRead + 3] << 8) + 
                    _buffer[_nextRead + 2]) << 8) + _buffer[_nextRead + 1] << 8) + _buffer[_nextRead]);
            _nextRead += 4;
            return result;
        }

        public int Read2ByteInteger()
        {
            EnsureSize(2);
            // The result is always between 0 and 65535 because no sign extension is done; bytes FF
            // FF give 65535, not -1.
            int result =  (_buffer[_nextRead + 1] << 8) + _buffer[_nextRead];
            _nextRead += 2;
            return result;
        }

        public int Read4ByteIntegerMsbToLsb()
        {
            EnsureSize(4);
            // Same assembly in the opposite byte order, so bytes 01 02 03 04 give 0x01020304.
            int result = ((((_buffer[_nextRead] << 8) + 
                    _buffer[_nextRead + 1]) << 8) + _buffer[_nextRead + 2] << 8) + _buffer[_nextRead + 3];
            _nextRead += 4;
            return result;
        }

        public UInt32 Read4ByteUnsignedIntegerMsbToLsb()
        {
            EnsureSize(4);
            UInt32 result = (UInt32)(((((_buffer[_nextRead] << 8) + 
                    _buffer[_nextRead + 1]) << 8) + _buffer[_nextRead + 2] << 8) + _buffer[_nextRead + 3]);
            _nextRead += 4;
            return result;
        }

        public int Read2ByteIntegerMsbToLsb()
        {
            EnsureSize(2);
            // Big-endian order, so bytes 12 34 give 0x1234.
            int result = (_buffer[_nextRead] << 8) + _buffer[_nextRead + 1];
            _nextRead += 2;
            return result;
        }

		public string ReadASCIIStringFixedLength(int length, byte padding)
		{
			EnsureSize (length);
			int stringLength = 0;
			// The scan stops at the first padding byte and the string ends there, but the cursor
			// still moves by the full field length. For example, length 6 over "AB" followed by
			// four padding bytes returns "AB" and advances six bytes.
			for (;stringLength < length; ++stringLength)
			{
				if (_buffer[stringLength + _nextRead] == padding)
				{
					break;
				}
			}

			string result = Encoding.ASCII.GetString(_buffer, _nextRead, stringLength);
            _nextRead += length;
            return result;
		}

        public string ReadASCIIStringDelimited(int maxLength, byte delimiter)
        {
            return ReadASCIIStringDelimited(maxLength, delimiter, true);
        }
		public string ReadASCIIStringDelimited(int maxLength, byte delimiter, bool readDelimiter)
		{
            int i = 0;
            for(;;i++)
            {
                // The check runs before each byte is examined, so a missing delimiter throws when
                // the scan reaches the end of the buffer rather than returning a partial string.
                EnsureSize (i + 1);
                // A negative maxLength turns off the length limit, leaving only the delimiter or
                // the buffer end to stop the scan.
                if (maxLength >= 0 && i > maxLength)
                {
                    break;
                }
				if (_buffer[i + _nextRead] == delimiter)
				{
					break;
                }
            }

			string result = Encoding.ASCII.GetString (_buffer, _nextRead, i);
            // When readDelimiter is true the delimiter byte is also consumed, though it is never
            // part of the returned string; otherwise the cursor stops on it so the next read sees
            // it.
            if (readDelimiter)
            {
                _nextRead += i + 1;
                return result;
            }
            else
            {
                _nextRead += i;
                return result;
            }
		}

        public string ReadASCIIStringDelimited(int maxLength, byte[] delimiters)
        {
            return ReadASCIIStringDelimited(maxLength, delimiters, true);
        }
		public string ReadASCIIStringDelimited(int maxLength, byte[] delimiters, bool readDelimiter)
		{
            int i = 0;
            for(;;i++)
            {
                EnsureSize (i + 1);
                if (maxLength >= 0 && i > maxLength)
                {
                    break;
                }
                bool isDelimiter = false;
                // Any one of the delimiter bytes ends the string; with an empty delimiters array
                // only maxLength or the buffer end can stop the scan.
                for (int j = 0; j < delimiters.Length; ++j)
                {
                    if (_buffer[i + _nextRead] == delimiters[j])
                    {
                        isDelimiter = true;
                        break;
                    }
                }
                if (isDelimiter)
                {
                    break;
                }
            }

			string result = Encoding.ASCII.GetString (_buffer, _nextRead, i);
            if (readDelimiter)
            {
                _nextRead += i + 1;
                return result;
            }
            else
            {
                _nextRead += i;
                return result;
            }
		}

        public float Read4ByteFloat()
        {
            // BitConverter uses the host's byte order, so this matches the little-endian integer
            // reads only on a little-endian host.
            return BitConverter.ToSingle(ReadBytes(4), 0);
        }

        public float Read4ByteFloatMsbToLsb()
        {
            byte[] values = ReadBytes(4);
            // Reverses the four bytes of the copy from ReadBytes before converting, so on a
            // little-endian host the first byte in the buffer becomes the most significant.
            byte b = values[0];
            values[0] = values[3];
            values[3] = b;
            b = values[1];
            values[1] = values[2];
            values[2] = b;
            return BitConverter.ToSingle(values, 0);
        }
        private void EnsureSize(int requiredSize)
        {
            // requiredSize is a count measured from the cursor; the exception is given the buffer
            // length, the requested count and the cursor position.
            if (_nextRead + requiredSize > _buffer.Length)
            {
                throw new ByteStreamReaderException("Attempt to read past end of buffer", 
                    _buffer.Length, requiredSize, (int)_nextRead);
            }
        }
        
	}
}
