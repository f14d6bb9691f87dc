/*
 * Holds string pairs loaded from the "add" children of the configuration node, reading each from
 * its key and value attributes. Each Configure call clears the earlier set first, a repeated key
 * keeps its last value, and the indexer returns null for a key that is absent.
 */
using System.Collections.Generic;
using System.Xml;

using MelbeMex.Sys.Config;

namespace MelbeMex.Sys
{
	/// <summary>
	/// Summary description for KeyedList.
	/// </summary>
	public class KeyedList : IConfigurable
	{
		public void Configure(object context, Config.Config config, string path, XmlNode configNode)
		{
			_values.Clear();

			if (configNode != null)
			{
				foreach(XmlNode node in configNode.SelectNodes("add"))
				{
					string key = node.Attributes.GetNamedItem("key").Value;
					string val = node.Attributes.GetNamedItem("value").Value;

					_values[key] = val;
				}
			}
		}

		public string this[string key] {
			get
			{
				string returnStr = null;
				_values.TryGetValue(key, out returnStr);
				return returnStr;
			}
		}

		private Dictionary<string, string> _values = new Dictionary<string,string>();
	}
}
