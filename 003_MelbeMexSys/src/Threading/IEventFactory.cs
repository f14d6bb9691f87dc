namespace MelbeMex.Sys.Threading
{
	/// <summary>
	/// Makes the events that comms and models wait on; named in config as "EventFactoryType".
	/// </summary>
	public interface IEventFactory
	{
		IResetEvent CreateAutoResetEvent(bool initialState);
	}
}
