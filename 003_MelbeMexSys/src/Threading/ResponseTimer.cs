using System;

namespace MelbeMex.Sys.Threading
{
	/// <summary>
	/// Cookie timeouts for requests awaiting a response: SetTimer arms (or re-arms) a cookie, ClearTimer drops
	/// it, and ResponseTimedOut is raised with the cookie and its data when one expires. Runs on a CookieTimer.
	/// </summary>
	public class ResponseTimer : IDisposable
	{
		public delegate void ResponseTimerEvent(object cookie, object data);
		public event ResponseTimerEvent ResponseTimedOut;

		private CookieTimer _cookieTimer = new CookieTimer();

		/// <summary>
		/// The event factory is the one the owner was configured with; the timer waits on its own handle.
		/// </summary>
		public ResponseTimer(IEventFactory eventFactory)
		{
			_cookieTimer.CookieTimedOut += CookieTimedOut;
		}

		public void SetTimer(object cookie, object data, int millisecondTimeOut)
		{
			_cookieTimer.SetTimer(cookie, data, millisecondTimeOut);
		}

		public void ClearTimer(object cookie)
		{
			_cookieTimer.ClearTimer(cookie);
		}

		public void Dispose()
		{
			_cookieTimer.Dispose();
		}

		private void CookieTimedOut(object cookie, ref object data)
		{
			ResponseTimerEvent handler = ResponseTimedOut;
			if (handler != null)
				handler(cookie, data);
		}
	}
}
