/*
 * Builds an in-memory configuration section from an XML element. Its key attribute names the
 * section, "add" children become string values, nested "section" children become child sections
 * parsed recursively, and a "custom" child is kept as raw XML. Lookups go through typed indexers
 * that fall back to a caller-supplied default when a key is missing or its value does not parse.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Loader;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
    public class ConfigSection : IConfigSection
    {
        private string _key;
        private Dictionary<string, string> _singleValues;
        private Dictionary<string, IConfigSection> _sections;
        private XmlNode _customNode;

        public ConfigSection(XmlNode node)
        {
            // The element must carry a key attribute; without one, Attributes["key"] is null and
            // reading Value throws.
            _key = node.Attributes["key"].Value;

            _singleValues = new Dictionary<string, string>();
            _sections = new Dictionary<string, IConfigSection>();

            foreach (XmlNode childNode in node)
            {
                string key = null;
                // Children with any other name, such as comments or text, are skipped; if several
                // custom children exist, the last one is kept.
                switch (childNode.Name)
                {
                    case "custom":
                        _customNode = childNode;
                        break;
                    case "add":
                        key = (childNode).Attributes["key"].Value;
                        var value = (childNode).Attributes["value"].Value;
                        // A repeated key replaces the earlier value, so the last "add" element for
                        // a key wins; nested sections with the same key behave the same way.
                        if (_singleValues.ContainsKey(key))
                            _singleValues[key] = value;
                        else
                            _singleValues.Add(key, value);
                        break;
                    case "section":
                        key = (childNode).Attributes["key"].Value;
                        var section = new ConfigSection(childNode);
                        if (_sections.ContainsKey(key))
                            _sections[key] = section;
                        else
                            _sections.Add(key, section);
                        break;
                }
            }
        }

        #region IConfigSection Members

        /// <summary>
        /// Ignores the key and always returns the given default.
        /// </summary>
        public string GetFileName(string key, string defaultFileName)
        {
            return defaultFileName;
        }

        public object CreateInstance(string key)
        {
            // The null cast selects the string indexer. The value must be a type name; a missing
            // key returns null instead of an error.
            string providerTypeName = this[key, (string) null];
            if (providerTypeName == null)
                return null;

            Type providerType = TypeHelper.GetType(providerTypeName);
            if (providerType == null)
                throw new NullReferenceException("CreateInstance() Could not load Type " + providerTypeName);

            // The loaded type must have a public parameterless constructor.
            return Activator.CreateInstance(providerType);
        }

        public bool IsSecure
        {
            get { return false; }
        }

        public string this[string key, string defaultValue]
        {
            get
            {
                if (_singleValues.ContainsKey(key))
                    return _singleValues[key];
                return defaultValue;
            }
        }

        public int this[string key, int defaultValue]
        {
            get
            {
                if (_singleValues.ContainsKey(key))
                    try
                    {
                        // A value that int.Parse rejects, such as "12a" or an overflowing
                        // "99999999999", falls through to the default.
                        return int.Parse(_singleValues[key]);
                    }
                    catch
                    {
                    }
                return defaultValue;
            }
        }

        public bool this[string key, bool defaultValue]
        {
            get
            {
                if (_singleValues.ContainsKey(key))
                    try
                    {
                        // bool.Parse accepts only "true" or "false" in any letter case, with
                        // optional surrounding whitespace; "1" or "yes" give the default.
                        return bool.Parse(_singleValues[key]);
                    }
                    catch
                    {
                    }
                return defaultValue;
            }
        }

        public NameValueCollection GetStrings()
        {
            var nameValues = new NameValueCollection();
            foreach (string key in _singleValues.Keys)
            {
                nameValues.Add(key, _singleValues[key]);
            }

            return nameValues;
        }

        public IConfigSection GetConfigSection(string section)
        {
            if (_sections.ContainsKey(section))
                return _sections[section];

            // A missing child section yields the shared empty section rather than null, so callers
            // can chain lookups.
            return ConfigurationSection.EmptyConfigurationSection;
        }

        public IConfigSection[] GetSections()
        {
            var sections = new List<IConfigSection>();
            foreach (IConfigSection node in _sections.Values)
            {
                sections.Add(node);
            }

            return sections.ToArray();
        }

        public string Key
        {
            get { return _key; }
        }

        public XmlNode CustomNode
        {
            get { return _customNode; }
        }
        #endregion
    }
}
