namespace MelbeMex.Sys.ContextProvider
{
	/// <summary>
	/// Supplies named values to templates; null when the name is unknown.
	/// </summary>
	public interface IContextProvider
	{
		string GetValue(string name);
	}
}
