using System.Collections.Specialized;
using System.Xml;

namespace MelbeMex.Sys.Config
{
	/// <summary>
	/// A keyed set of values and sub-sections; every lookup takes the default to return when the key is missing.
	/// </summary>
	public interface IConfigSection
	{
		string Key { get; }
		string this[string key, string defaultValue] { get; }
		int this[string key, int defaultValue] { get; }
		bool this[string key, bool defaultValue] { get; }
		IConfigSection GetConfigSection(string section);
		IConfigSection[] GetSections();
		object CreateInstance(string key);
		string GetFileName(string key, string defaultFileName);
		bool IsSecure { get; }
		NameValueCollection GetStrings();
		XmlNode CustomNode { get; }
	}
}
