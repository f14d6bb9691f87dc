namespace MelbeMex.Sys.Threading
{
	/// <summary>
	/// An event that can be set, reset and waited on.
	/// </summary>
	public interface IResetEvent : IEvent
	{
		bool Reset();
	}
}
