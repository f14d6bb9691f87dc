using System;

namespace MelbeMex.Sys.IO
{
    /// <summary>
    /// A byte buffer that grows as bytes are added; TrimmedBuffer returns exactly the bytes added since the last Reset.
    /// </summary>
    public class ExpandingByteBuffer
    {
        byte[] _buffer;
        int _count;

        public ExpandingByteBuffer(int initialSize)
        {
            _buffer = new byte[Math.Max(1, initialSize)];
        }

        public void Reset()
        {
            _count = 0;
        }

        public void Add(byte b)
        {
            if (_count == _buffer.Length)
            {
                Array.Resize(ref _buffer, _buffer.Length * 2);
            }
            _buffer[_count++] = b;
        }

        public byte[] TrimmedBuffer
        {
            get
            {
                byte[] result = new byte[_count];
                Array.Copy(_buffer, result, _count);
                return result;
            }
        }
    }
}
