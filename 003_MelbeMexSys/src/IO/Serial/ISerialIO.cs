using System;

namespace MelbeMex.Sys.IO.Serial
{
	/// <summary>
	/// A byte link: TxBytes sends, RxHandler gets what arrives, ErrorHandler gets link errors.
	/// </summary>
	public interface ISerialIO : IDisposable
	{
		void TxBytes(byte[] data);
		SerialIORxHandler RxHandler { get; set; }
		SerialIOErrorHandler ErrorHandler { get; set; }
	}
}
