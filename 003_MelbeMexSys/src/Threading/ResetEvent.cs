using System.Threading;

namespace MelbeMex.Sys.Threading
{
	/// <summary>
	/// An IResetEvent over a framework EventWaitHandle.
	/// </summary>
	public class ResetEvent : IResetEvent
	{
		/// <summary>
		/// Every call goes straight to this handle; the wrapper keeps no state of its own.
		/// </summary>
		private EventWaitHandle _handle;

		public ResetEvent(EventWaitHandle handle)
		{
			_handle = handle;
		}

		public bool WaitOne()
		{
			return _handle.WaitOne();
		}

		/// <summary>
		/// Returns false if the timeout runs out before the event is set.
		/// </summary>
		public bool WaitOne(int millisecondsTimeout)
		{
			return _handle.WaitOne(millisecondsTimeout);
		}

		public bool Set()
		{
			return _handle.Set();
		}

		public bool Reset()
		{
			return _handle.Reset();
		}
	}
}
