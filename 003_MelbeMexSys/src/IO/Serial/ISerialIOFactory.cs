using MelbeMex.Sys.Config;

namespace MelbeMex.Sys.IO.Serial
{
	/// <summary>
	/// Opens a serial link described by a config section; named in config as "SerialIOFactoryType".
	/// </summary>
	public interface ISerialIOFactory
	{
		ISerialIO Create(IConfigSection configSection, object context);
	}
}
