using System;

namespace MelbeMex.Sys.GPS
{
	/// <summary>
	/// An error while reading a GPS receiver: where it happened and the exception.
	/// </summary>
	public delegate void ErrorCallbackDelegate(object sender, string message, Exception ex);
}
