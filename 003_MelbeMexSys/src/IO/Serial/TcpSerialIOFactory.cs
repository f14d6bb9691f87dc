using System;
using MelbeMex.Sys.Config;

namespace MelbeMex.Sys.IO.Serial
{
	/// <summary>
	/// Opens TcpSerialIO links. The config section's "IPEndpoint" ("host:port") wins over the host and port given
	/// here; "ConnectTimeout" (ms, default 5000) bounds the connect.
	/// </summary>
	public class TcpSerialIOFactory : ISerialIOFactory
	{
		private string _host;
		private int _port;
		private TcpSerialIOErrorHandler _errorHandler;

		public TcpSerialIOFactory()
		{
		}

		public TcpSerialIOFactory(string host, int port, TcpSerialIOErrorHandler errorHandler)
		{
			_host = host;
			_port = port;
			_errorHandler = errorHandler;
		}

		public ISerialIO Create(IConfigSection configSection, object context)
		{
			string host = _host;
			int port = _port;
			string endPoint = configSection != null ? configSection["IPEndpoint", (string)null] : null;
			if (!String.IsNullOrEmpty(endPoint))
			{
				int colon = endPoint.LastIndexOf(':');
				host = endPoint.Substring(0, colon);
				port = Int32.Parse(endPoint.Substring(colon + 1));
			}
			if (String.IsNullOrEmpty(host) || port <= 0)
				throw new ArgumentException("No TCP endpoint configured for the serial link");

			int timeout = configSection != null ? configSection["ConnectTimeout", 5000] : 5000;
			return new TcpSerialIO(host, port, timeout, _errorHandler);
		}
	}
}
