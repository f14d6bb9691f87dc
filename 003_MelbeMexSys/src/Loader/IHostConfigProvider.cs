namespace MelbeMex.Sys.Loader
{
	/// <summary>
	/// The hosting application's part in configuring what the Loader creates.
	/// </summary>
	public interface IHostConfigProvider
	{
		void ConfigureGuest(object context, IHostConfigurable guest);
	}
}
