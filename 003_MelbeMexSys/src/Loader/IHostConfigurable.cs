namespace MelbeMex.Sys.Loader
{
	/// <summary>
	/// Marks a type whose settings come from the hosting application: the Loader hands each instance it creates
	/// to its IHostConfigProvider.
	/// </summary>
	public interface IHostConfigurable
	{
	}
}
