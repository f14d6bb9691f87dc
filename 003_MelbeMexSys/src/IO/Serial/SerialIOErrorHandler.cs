using System;

namespace MelbeMex.Sys.IO.Serial
{
	/// <summary>
	/// An error on a serial link.
	/// </summary>
	public delegate void SerialIOErrorHandler(ISerialIO sender, Exception ex);
}
