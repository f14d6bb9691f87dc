using System;

namespace MelbeMex.Sys.IO.Nec
{
	/// <summary>
	/// A packet or payload that does not have the expected form.
	/// </summary>
	public class InvalidPacketException : Exception
	{
		public InvalidPacketException(string message) : base(message)
		{
		}
	}
}
