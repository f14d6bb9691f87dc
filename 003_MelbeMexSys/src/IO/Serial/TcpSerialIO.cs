using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using log4net;

namespace MelbeMex.Sys.IO.Serial
{
	/// <summary>
	/// A serial link over one TCP connection, connected on construction. A reader thread hands the bytes to
	/// RxHandler. A failed read or write, or the peer closing, is reported once to ErrorHandler and to the
	/// factory's handler; the link is then dead and its owner makes a new one. Dispose reports nothing.
	/// </summary>
	public class TcpSerialIO : ISerialIO
	{
		private static readonly ILog _log = LogManager.GetLogger(typeof(TcpSerialIO));

		private TcpClient _client;
		private NetworkStream _stream;
		private TcpSerialIOErrorHandler _linkErrorHandler;
		private volatile bool _closed;

		public TcpSerialIO(string host, int port, int connectTimeout, TcpSerialIOErrorHandler linkErrorHandler)
		{
			_linkErrorHandler = linkErrorHandler;
			_client = new TcpClient();
			IAsyncResult connect = _client.BeginConnect(host, port, null, null);
			if (!connect.AsyncWaitHandle.WaitOne(connectTimeout))
			{
				_client.Close();
				throw new TimeoutException(String.Format("Timed out connecting to {0}:{1}", host, port));
			}
			_client.EndConnect(connect);
			StartReading();
		}

		/// <summary>
		/// A link over a connection already made (the accepting end).
		/// </summary>
		public TcpSerialIO(TcpClient client, TcpSerialIOErrorHandler linkErrorHandler)
		{
			_linkErrorHandler = linkErrorHandler;
			_client = client;
			StartReading();
		}

		public SerialIORxHandler RxHandler { get; set; }

		public SerialIOErrorHandler ErrorHandler { get; set; }

		public void TxBytes(byte[] data)
		{
			try
			{
				_stream.Write(data, 0, data.Length);
			}
			catch (Exception ex)
			{
				Fail(ex);
			}
		}

		public void Dispose()
		{
			_closed = true;
			_client.Close();
		}

		private void StartReading()
		{
			_client.NoDelay = true;
			_stream = _client.GetStream();
			Thread reader = new Thread(ReadLoop);
			reader.IsBackground = true;
			reader.Name = "TcpSerialIO " + _client.Client.RemoteEndPoint;
			reader.Start();
		}

		private void ReadLoop()
		{
			byte[] buffer = new byte[1024];
			try
			{
				int count;
				while ((count = _stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					byte[] data = new byte[count];
					Array.Copy(buffer, data, count);
					SerialIORxHandler handler = RxHandler;
					if (handler != null)
						handler(this, data);
				}
				Fail(new IOException("The TCP serial link was closed by the remote end"));
			}
			catch (Exception ex)
			{
				Fail(ex);
			}
		}

		private void Fail(Exception ex)
		{
			lock (this)
			{
				if (_closed)
					return;
				_closed = true;
			}
			_log.Error("TCP serial link failed", ex);
			_client.Close();

			SerialIOErrorHandler errorHandler = ErrorHandler;
			if (errorHandler != null)
				errorHandler(this, ex);
			if (_linkErrorHandler != null)
				_linkErrorHandler(this, ex);
		}
	}
}
