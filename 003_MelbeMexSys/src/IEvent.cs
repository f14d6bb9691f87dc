namespace MelbeMex.Sys
{
	/// <summary>
	/// A waitable event.
	/// </summary>
	public interface IEvent
	{
		bool WaitOne();
		bool WaitOne(int millisecondsTimeout);
		bool Set();
	}
}
