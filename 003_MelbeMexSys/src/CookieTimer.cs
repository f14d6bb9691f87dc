/*
 * Runs a background thread that raises CookieTimedOut when a keyed timer set through SetTimer
 * expires, passing the cookie and the data stored with it. Entries live in _cookieTimers, keyed by
 * cookie, and are read or changed under _lockObj. SetTimer and ClearTimer signal _responseEvent so
 * the thread rescans and works out a new wait. On each pass the thread sleeps until the earliest
 * expiry or a signal, fires at most one entry, and then loops until Dispose is called.
 */
using System;
using System.Threading;
using System.Collections;

namespace MelbeMex.Sys
{
	/// <summary>
	/// Summary description for CookieTimer.
	/// </summary>
	public class CookieTimer : IDisposable
	{
		private Thread _cookieTimerThread;
		private AutoResetEvent _responseEvent = null;

		private bool _disposed = false;

		public delegate void CookieTimerEvent(object cookie, ref object data);
		public event CookieTimerEvent CookieTimedOut;

		protected Hashtable _cookieTimers = new Hashtable();
		protected object _lockObj = new object();

		protected class CookieExpireTime
		{
			public object Cookie;
			public object Data;
			public int ExpireMilliseconds;
			
			public CookieExpireTime(object cookie, object data, int expireMilliseconds)
			{
				Cookie = cookie;
				Data = data;
				ExpireMilliseconds = expireMilliseconds;
			}

			/// <summary>
			/// Positive while the entry is still pending at compareTime; e.g. ExpireMilliseconds
			/// 1500 against 1200 gives 300.
			/// </summary>
			public Int32 MillisecondsBeforeExpiry(int compareTime)
			{
				return ExpireMilliseconds - compareTime;
			}
		}

		public CookieTimer()
		{
			_responseEvent = new AutoResetEvent(false);

			_cookieTimerThread = new Thread(new ThreadStart(CookieTimerThread));
			_cookieTimerThread.IsBackground = true;
			_cookieTimerThread.Start();
		}

		private void CookieTimerThread()
		{
			do
			{
				CookieExpireTime firstExpireTime = null;

				lock(_lockObj)
				{
					foreach(CookieExpireTime cookiExpireTime in _cookieTimers.Values)
					{
						// Keeps the entry with the smallest ExpireMilliseconds: a negative
						// difference means this entry expires before the current pick.
						if (firstExpireTime == null ||
							cookiExpireTime.MillisecondsBeforeExpiry(firstExpireTime.ExpireMilliseconds) < 0)
						{
							firstExpireTime = cookiExpireTime;
						}
					}
					// The reset happens inside the lock, and Set is called inside the same lock. A
					// signal sent after the scan is therefore never lost, and one sent before it
					// is already reflected in the chosen entry.
					_responseEvent.Reset();
				}

				bool hadTimeOut = true;


				if (firstExpireTime != null)
				{
					int waitTime = firstExpireTime.MillisecondsBeforeExpiry(Environment.TickCount);
					if (waitTime > 0)
					{
						// WaitOne returns true when signalled, which sends the loop back to
						// rescan; false means the wait ran out and the entry is due.
						hadTimeOut = _responseEvent.WaitOne(waitTime, false);
					}
					else
					{
						// The entry is already past its expiry, so it fires without waiting.
						hadTimeOut = false;
					}
				}
				else
				{
					// Nothing is pending: block until a timer is set or Dispose signals.
					_responseEvent.WaitOne();
				}

				if (!hadTimeOut)
				{
					bool stillCurrent;
					lock(_lockObj)
					{
						// Only the entry that was scanned is expired; one replaced or cleared since is left alone.
						stillCurrent = object.ReferenceEquals(_cookieTimers[firstExpireTime.Cookie], firstExpireTime);
						if (stillCurrent)
							_cookieTimers.Remove(firstExpireTime.Cookie);
					}

					// The handler runs outside the lock, and any exception it throws is caught so
					// the thread keeps running.
					if (stillCurrent)
					try
					{
						if (CookieTimedOut != null)
						{
							CookieTimedOut(firstExpireTime.Cookie, ref firstExpireTime.Data);
						}
					}
					catch(Exception ex)
					{
						string msg = "";
						if (ex.InnerException!=null)
							msg = ex.InnerException.ToString();
						msg += " | " + ex.ToString();
					}
				}
			} while (!_disposed);
		}

		public void Dispose()
		{
			if (!_disposed)
			{
				_disposed = true;
				// Wakes the thread so the loop condition sees _disposed and exits.
				_responseEvent.Set();
			}
		}

		public void SetTimer(object cookie, object data, int millisecondTimeOut)
		{
			lock(_lockObj)
			{
				// Replaces any existing entry for the cookie; the expiry is TickCount plus the
				// timeout, e.g. 1000 + 500 = 1500.
				_cookieTimers[cookie] = new CookieExpireTime(cookie, data, Environment.TickCount + millisecondTimeOut);
				_responseEvent.Set();
			}
		}

		public void ClearTimer(object cookie)
		{
			lock(_lockObj)
			{
				if (_cookieTimers.ContainsKey(cookie))
				{
					_cookieTimers.Remove(cookie);
					_responseEvent.Set();
				}
			}
		}

		public int Length
		{
			get { return _cookieTimers.Count; }
		}

		public bool CookieInUse(object cookie)
		{
			bool result = false;
			lock(_lockObj)
			{
				result = _cookieTimers.ContainsKey(cookie);
			}
			return result;
		}

		public object GetCookieData(object cookie)
		{
			object result = null;
			lock(_lockObj)
			{
				if (_cookieTimers.ContainsKey(cookie))
				{
					result = ((CookieExpireTime)_cookieTimers[cookie]).Data;
				}
			}
			return result;
		}
	}
}
