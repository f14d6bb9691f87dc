using System.Xml;

namespace MelbeMex.Sys.Loader
{
	/// <summary>
	/// A type that configures itself from its node, with the Loader that created it (to create its own parts).
	/// </summary>
	public interface ILoaderConfigurable
	{
		void Configure(Loader loader, object context, XmlNode configNode);
	}
}
