using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml;
using MelbeMex.Sys.Loader;

namespace MelbeMex.Sys.Config
{
	/// <summary>
	/// An IConfigSection read from an XmlNode: the node's attributes and its &lt;add key value/&gt; children are
	/// the values (children win), &lt;section key&gt; children the sub-sections, a &lt;custom&gt; child the custom node.
	/// </summary>
	public class ConfigurationSection : IConfigSection
	{
		/// <summary>
		/// A section with no values and no sub-sections, returned for a missing section so callers can enumerate it.
		/// </summary>
		public static readonly IConfigSection EmptyConfigurationSection = new ConfigurationSection(null);

		private string _key;
		private Dictionary<string, string> _values = new Dictionary<string, string>();
		private Dictionary<string, IConfigSection> _sections = new Dictionary<string, IConfigSection>();
		private List<IConfigSection> _sectionList = new List<IConfigSection>();
		private XmlNode _customNode;

		public ConfigurationSection(XmlNode node)
		{
			if (node == null)
			{
				_key = String.Empty;
				return;
			}

			XmlAttribute keyAttribute = node.Attributes != null ? node.Attributes["key"] : null;
			_key = keyAttribute != null ? keyAttribute.Value : node.Name;

			if (node.Attributes != null)
				foreach (XmlAttribute attribute in node.Attributes)
					if (attribute.Name != "key")
						_values[attribute.Name] = attribute.Value;

			foreach (XmlNode child in node.ChildNodes)
			{
				switch (child.Name)
				{
					case "add":
						_values[child.Attributes["key"].Value] = child.Attributes["value"].Value;
						break;
					case "section":
						ConfigurationSection section = new ConfigurationSection(child);
						if (_sections.ContainsKey(section.Key))
							_sectionList.Remove(_sections[section.Key]);
						_sections[section.Key] = section;
						_sectionList.Add(section);
						break;
					case "custom":
						_customNode = child;
						break;
				}
			}
		}

		public string Key
		{
			get { return _key; }
		}

		public string this[string key, string defaultValue]
		{
			get
			{
				string value;
				return _values.TryGetValue(key, out value) ? value : defaultValue;
			}
		}

		public int this[string key, int defaultValue]
		{
			get
			{
				int value;
				return int.TryParse(this[key, (string)null], out value) ? value : defaultValue;
			}
		}

		public bool this[string key, bool defaultValue]
		{
			get
			{
				bool value;
				return bool.TryParse(this[key, (string)null], out value) ? value : defaultValue;
			}
		}

		public IConfigSection GetConfigSection(string section)
		{
			IConfigSection result;
			return _sections.TryGetValue(section, out result) ? result : EmptyConfigurationSection;
		}

		public IConfigSection[] GetSections()
		{
			return _sectionList.ToArray();
		}

		/// <summary>
		/// Creates an instance of the type named by the value under key; null when the key is missing.
		/// </summary>
		public object CreateInstance(string key)
		{
			string typeName = this[key, (string)null];
			if (typeName == null)
				return null;

			return TypeHelper.CreateInstance(typeName);
		}

		public string GetFileName(string key, string defaultFileName)
		{
			return this[key, defaultFileName];
		}

		public bool IsSecure
		{
			get { return false; }
		}

		public NameValueCollection GetStrings()
		{
			NameValueCollection strings = new NameValueCollection();
			foreach (KeyValuePair<string, string> pair in _values)
				strings.Add(pair.Key, pair.Value);
			return strings;
		}

		public XmlNode CustomNode
		{
			get { return _customNode; }
		}
	}
}
