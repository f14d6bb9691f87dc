using System.Xml;

namespace MelbeMex.Sys.Config
{
	/// <summary>
	/// A component that configures itself from its own config node.
	/// </summary>
	public interface IConfigurable
	{
		void Configure(object context, Config config, string path, XmlNode configNode);
	}
}
