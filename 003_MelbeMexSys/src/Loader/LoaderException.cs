using System;

namespace MelbeMex.Sys.Loader
{
	/// <summary>
	/// Signals an error occurred while loading the type.
	/// </summary>
	public class LoaderException : Exception
	{
		#region Construction
		/// <summary>
		/// Instatiates an instance of the LoaderException class
		/// </summary>
		/// <param name="message"></param>	
		public LoaderException(string message) : base(message)
		{
		}

		/// <summary>
		/// Instatiates an instance of the LoaderException class
		/// </summary>
		/// <param name="message"></param>	
		/// <param name="innerException"></param>	
		public LoaderException(string message, System.Exception innerException) : base(message, innerException)
		{	
		}
		#endregion
	}
}
