namespace MelbeMex.Sys.Services
{
	/// <summary>
	/// A service or provider that ServicesList.Start runs once everything is loaded.
	/// </summary>
	public interface IRunnable
	{
		void Run();
	}
}
