namespace MelbeMex.Sys.Threading
{
	/// <summary>
	/// The event factory over the framework's wait handles.
	/// </summary>
	public class EventFactory : IEventFactory
	{
		public IResetEvent CreateAutoResetEvent(bool initialState)
		{
			return new ResetEvent(new System.Threading.AutoResetEvent(initialState));
		}
	}
}
