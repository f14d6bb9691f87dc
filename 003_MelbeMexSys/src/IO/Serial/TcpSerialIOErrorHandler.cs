using System;

namespace MelbeMex.Sys.IO.Serial
{
	/// <summary>
	/// An error on a TCP serial link, reported to the owner of its factory.
	/// </summary>
	public delegate void TcpSerialIOErrorHandler(TcpSerialIO sender, Exception ex);
}
