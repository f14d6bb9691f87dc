using System;

namespace MelbeMex.Sys.IO
{
    /// <summary>
    /// A read that would run past the buffer: the buffer length, the bytes wanted and the read position.
    /// </summary>
    public class ByteStreamReaderException : Exception
    {
        public ByteStreamReaderException(string message, int bufferLength, int requiredSize, int position)
            : base(String.Format("{0} (buffer length {1}, reading {2} at {3})", message, bufferLength, requiredSize, position))
        {
            BufferLength = bufferLength;
            RequiredSize = requiredSize;
            Position = position;
        }

        public int BufferLength { get; private set; }
        public int RequiredSize { get; private set; }
        public int Position { get; private set; }
    }
}
