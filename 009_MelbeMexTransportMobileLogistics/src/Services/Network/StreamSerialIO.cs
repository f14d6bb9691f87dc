/*
 * Wraps a Stream as serial I/O with a continuous asynchronous read loop. Received bytes go to
 * RxHandler as new arrays, and read or write failures go to ErrorHandler. When built with a
 * creation callback, the stream is created on demand. After a failure the field is cleared, and
 * the next TxBytes reconnects and starts a new read loop. A stream passed in directly is never
 * replaced.
 */
using log4net;
using MelbeMex.Sys.IO.Serial;
using System;
using System.IO;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Network
{
    #region StreamComms

    public class StreamSerialIO : ISerialIO
    {
        protected static ILog _log = log4net.LogManager.GetLogger(typeof(StreamSerialIO));
        private FunctionInvoker<Stream> _createStreamCallback;
        private Stream _stream;
        private SerialIORxHandler _rxHandler;
        private SerialIOErrorHandler _errorHandler;
        /// <summary>
        /// Caps each read at 1024 bytes. A reconnect allocates a fresh buffer so that a late
        /// completion from the old loop does not write into the new loop's memory.
        /// </summary>
        private byte[] _rxBuffer = new byte[1024];

        public StreamSerialIO(Stream stream)
        {
            _stream = stream;
            // The read starts at once. Bytes that arrive while RxHandler is unset are read and
            // discarded.
            _stream.BeginRead(_rxBuffer, 0, _rxBuffer.Length, StreamEndRead, new object[] { _stream, _rxBuffer });
        }
        private Stream GetStream()
        {
            // The outer check skips the lock when a stream exists. Locking on the callback object
            // makes concurrent reconnects create only one stream.
            if (_stream == null && _createStreamCallback != null)
            {
                lock (_createStreamCallback)
                {
                    if (_stream == null)
                    {
                        _stream = _createStreamCallback.Invoke();
                        _rxBuffer = new byte[_rxBuffer.Length];
                        _stream.BeginRead(_rxBuffer, 0, _rxBuffer.Length, StreamEndRead, new object[] { _stream, _rxBuffer });
                    }
                }
            }
            return _stream;
        }
        public StreamSerialIO(FunctionInvoker<Stream> createStreamCallback)
        {
            _createStreamCallback = createStreamCallback;
            GetStream();
        }

        /// <summary>
        /// Each completed read immediately starts the next one into the stream's buffer. The data is
        /// copied out first so that the handler gets its own array.
        /// </summary>
        private void StreamEndRead(IAsyncResult ar)
        {
            Stream str = null;
            try
            {
                // The state holds the stream and buffer this read belongs to, so a completion from
                // an older stream uses its own pair.
                object[] state = (object[])ar.AsyncState;
                str = (Stream)state[0];
                byte[] buffer = (byte[])state[1];
                if (str != null)
                {
                    // A read count of 0 ends the loop and is reported as a disconnect.
                    int readCount = str.EndRead(ar);
                    // A read count of zero is turned into an exception so that the catch block
                    // reports it through ErrorHandler.
                    if (readCount == 0)
                    {
                        throw new EndOfStreamException();
                    }
                    if (readCount > 0 && _rxHandler != null)
                    {
                        byte[] output = new byte[readCount];
                        Array.Copy(buffer, 0, output, 0, readCount);
                        _rxHandler(this, output);
                    }
                    // The next read starts only after the handler returns, so handler calls for
                    // one stream never overlap.
                    str.BeginRead(buffer, 0, buffer.Length, StreamEndRead, state);
                }
            }
            catch (Exception ex)
            {
                _log.Error("StreamSerialIO_StreamEndRead Exception", ex);
                // Only the current stream is cleared, so an error from an old loop cannot drop a
                // newer connection. A directly supplied stream is kept.
                if (_createStreamCallback != null && _stream == str)
                {
                    _stream = null;
                }
                if (_errorHandler != null)
                {
                    _errorHandler(this, ex);
                }
            }
        }

        public void TxBytes(byte[] data)
        {
            // This may reconnect through the callback. Because the call sits outside the try, a
            // failing callback throws to the caller.
            Stream str = GetStream();
            if (str != null)
            {
                try
                {
                    str.Write(data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    _log.Error("StreamSerialIO_TxBytes Exception", ex);
                    if (_createStreamCallback != null)
                    {
                        // The failed data is not resent. The next TxBytes opens a new stream.
                        _stream = null;
                    }
                    if (_errorHandler != null)
                    {
                        _errorHandler(this, ex);
                    }
                }
            }
        }

        #region ICommsBase Members

        public SerialIORxHandler RxHandler
        {
            get
            {
                return _rxHandler;
            }
            set
            {
                _rxHandler = value;
            }
        }

        public SerialIOErrorHandler ErrorHandler
        {
            get
            {
                return _errorHandler;
            }
            set
            {
                _errorHandler = value;
            }
        }
        #endregion


        #region IDisposable Members

        /// <summary>
        /// Closes only the current stream. The handlers and the creation callback stay set.
        /// </summary>
        public void Dispose()
        {
            if (_stream != null)
            {
                _stream.Close();
            }
        }

        #endregion
    }

    #endregion
}
