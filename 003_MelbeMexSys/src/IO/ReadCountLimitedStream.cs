/*
 * Read-only Stream wrapper that exposes at most maxLength bytes of another stream, starting from
 * the source's position when the wrapper is created. It tracks its own relative position, trims
 * reads so they stop at the limit, and turns seeks into source positions offset by the recorded
 * start. Closing closes the source and raises Closed with the context object passed at
 * construction. Writes throw and SetLength does nothing.
 */
using System;
using System.IO;

namespace MelbeMex.Sys.IO
{
    public class ReadCountLimitedStream : Stream
    {
        long _maxLength;
        /// <summary>
        /// Source position at construction and the base for every seek; it is 0 when the source
        /// cannot seek.
        /// </summary>
        long _startPosition;
        /// <summary>
        /// Bytes consumed, or the position set within the window; it stays between 0 and
        /// _maxLength.
        /// </summary>
        long _relativePosition;
        Stream _source;
        object _context;
        bool _closed;

        /// <summary>
        /// Delegate for the closed event
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="context"></param>
        public delegate void ClosedDelegate(ReadCountLimitedStream stream, object context);

        /// <summary>
        /// Event raised when the stream is closed
        /// </summary>
        public event ClosedDelegate Closed;

        void OnClose()
        {
            if (Closed != null)
            {
                Closed(this, _context);
            }
        }
        public ReadCountLimitedStream(Stream source, long maxLength, object context)
        {
            _maxLength = maxLength;
            _source = source;
            if (source.CanSeek)
            {
                _startPosition = source.Position;
            }
            else
            {
                _startPosition = 0;
            }
            _relativePosition = 0;
            _context = context;
        }

        public ReadCountLimitedStream(Stream source, long maxLength) : this(source, maxLength, null)
        {
        }

        public override bool CanRead
        {
            get
            {
                return _source.CanRead;
            }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return _source.CanSeek; }
        }

        public override bool CanTimeout
        {
            get
            {
                return _source.CanTimeout;
            }
        }

        public override void Close()
        {
            // The source is closed before Closed fires, and _closed is set last so that Dispose
            // does not close the stream a second time.
            _source.Close();
            OnClose();
            _closed = true;
        }

        protected override void Dispose(bool disposing)
        {
            // Dispose calls Close only if it has not run yet, then disposes the source as well.
            if (! _closed)
            {
                Close();
            }
            base.Dispose(disposing);
            if (_source != null)
            {
                _source.Dispose();
            }
        }

        /// <summary>
        /// We dont let this work; the call is ignored
        /// </summary>
        /// <param name="value"></param>
        public override void SetLength(long value)
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (CanSeek)
            {
                switch (origin)
                {
                    case SeekOrigin.Begin:
                        Position = offset;
                        break;
                    case SeekOrigin.Current:
                        Position = Position + offset;
                        break;
                    case SeekOrigin.End:
                        // SeekOrigin.End counts back from _maxLength, not from the source's real
                        // end, and the Position setter clamps the result; on a source that cannot
                        // seek, the call changes nothing and returns the current position.
                        Position = _maxLength + offset;
                        break;
                }
            }
            return Position;
        }

        public override void Flush()
        {
            _source.Flush();
        }

        public override long Length
        {
            // Reports the size of the window even if the source holds fewer bytes.
            get { return _maxLength; }
        }

        public override long Position
        {
            get
            {
                return _relativePosition;
            }
            set
            {
                if (!_source.CanSeek)
                {
                    throw new NotSupportedException("Cannot set position");
                }
                long position = value;
                // Clamps the value to the window and maps it onto the source: with a start of 100
                // and maxLength 50, setting 70 leaves Position at 50 and the source at 150.
                if (value > _maxLength)
                {
                    position = _maxLength;
                }
                if (position < 0)
                {
                    position = 0;
                }
                _relativePosition = position;

                _source.Position = position + _startPosition;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Trims the request to what is left in the window: at position 45 of 50, a request for
            // 10 reads at most 5, and at the limit it reads 0, which signals end of stream.
            if (_relativePosition + count > _maxLength)
            {
                count = (int)(_maxLength - _relativePosition);
            }
            int readCount = _source.Read(buffer, offset, count);
            _relativePosition += readCount;
            return readCount;
        }

        public override int ReadByte()
        {
            // Returns -1 once the window is used up, without reading from the source.
            if (_relativePosition >= _maxLength)
            {
                return -1;
            }
            _relativePosition++;
            return _source.ReadByte();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("Write functonality is not supported in this class");
        }
    }
}
