/*	
	Simple class to perform delayed operations.
	Use this class to accumulate a number of actions over a very short period of time into one
	operation.
	For example, when you have a runTime log file grid and it needs to raise an event when the user
	selects the current row (where selecting a row takes the user to another screen).  However no events
	should be raised when the row selected by the system as the user scrolls through the log file.
	All the system generated events should be ignored, the last event before the system goes idle is 
	considered to be the user selected row.  The delay should be only a short period.
	When the system raises a set event, cancel any existing events and start a new timer to fire the
	event in the set time.
	If the 'resetStop' flag is true, calling 'Reset' within the delay period cancels the pending event;
	otherwise 'Reset' restarts the delay.
*/
using System;
using System.Threading;

namespace MelbeMex.Sys
{
	/// <summary>
	/// Summary description for DelayedExecute.
	/// </summary>
	public class DelayedExecute : IDisposable
	{
		public delegate void CallBackDelegate(object sender, object state);
		public event CallBackDelegate CallBack;

		/// <summary>
		/// Default only; the constructor always overwrites it.
		/// </summary>
		int _delayMilliseconds=500;
		object _state;
		System.Threading.Timer _timer;
		bool _resetStop;

		public DelayedExecute(int delayMilliseconds, object state, bool resetStop)
		{
			_delayMilliseconds = delayMilliseconds;
			_state = state;
			_resetStop = resetStop;
		}

		public object State
		{
			get { return _state; }
			set { _state = value; }
		}

		/// <summary>
		/// Set the delayed execute, start timer, after the _delayMillisecond fire the 'CallBack' method
		/// unless a 'Reset' is called first
		/// </summary>
		public void Set()
		{
			if (_timer == null)
			{
				// Single-shot timer (period Infinite); the callback runs on a thread-pool thread,
				// not the caller's thread.
				_timer = new Timer( new TimerCallback(TimerCallbackMethod), null, _delayMilliseconds, Timeout.Infinite);
			}
			else
			{
				// Calling Set again restarts the full delay, so rapid calls collapse into one
				// callback after the last call.
				_timer.Change(_delayMilliseconds, Timeout.Infinite);
			}
		}

		public void Reset()
		{
			if (_timer != null)
			{
				// Stops any pending fire first, so with resetStop the callback is cancelled.
				_timer.Change(-1, -1);

				if (!_resetStop)
				{
					// Without resetStop, Reset restarts the delay instead of cancelling it.
					_timer.Change(_delayMilliseconds, Timeout.Infinite);
				}						
			}
		}
		
		private void TimerCallbackMethod(object state)
		{
			if (CallBack != null)
			{
				// The current State is read when the timer fires, so changes made after Set are
				// seen.
				CallBack(this, _state);
			}
		}

		public void Dispose()
		{
			if (_timer != null)
			{
				_timer.Change(-1,-1);
				_timer.Dispose();
				_timer = null;
			}
		}
	}
}
