namespace MelbeMex.Sys.IO.Serial
{
	/// <summary>
	/// A serial link factory that holds its own settings (configured by the Loader).
	/// </summary>
	public interface ISerialIOFactoryEx
	{
		ISerialIO Create();
	}
}
