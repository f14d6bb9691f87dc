using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace MelbeMex.Sys.Config
{
	/// <summary>
	/// An XML configuration document. Paths are element names joined by '/', taken from the root element
	/// (the root's own name may lead the path). A section whose element names a type ("type", or "assembly" and
	/// "class") is created and configured by the Loader; any other section is read as a ConfigurationSection.
	/// </summary>
	public class Config
	{
		private static Config _configurationManager;
		private static readonly object _syncRoot = new object();

		private XmlDocument _document;

		/// <summary>
		/// The application's default configuration: the process's configuration file, or an empty document
		/// when it has none. It may be replaced.
		/// </summary>
		public static Config ConfigurationManager
		{
			get
			{
				lock (_syncRoot)
				{
					if (_configurationManager == null)
					{
						string file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
						_configurationManager = file != null && File.Exists(file) ? new Config(file) : new Config(new XmlDocument());
					}
					return _configurationManager;
				}
			}
			set
			{
				lock (_syncRoot)
					_configurationManager = value;
			}
		}

		public Config(string path)
		{
			_document = new XmlDocument();
			_document.Load(path);
		}

		public Config(XmlDocument document)
		{
			_document = document;
		}

		/// <summary>
		/// The element at path, or null.
		/// </summary>
		public XmlNode GetSectionConfigNode(string path)
		{
			XmlElement root = _document.DocumentElement;
			if (root == null || String.IsNullOrEmpty(path))
				return root;

			XmlNode node = root.SelectSingleNode(path);
			if (node == null)
				node = _document.SelectSingleNode(path);
			return node;
		}

		/// <summary>
		/// The names of the child elements of the element at path; empty when there is no such element.
		/// </summary>
		public string[] GetSectionNames(string path)
		{
			List<string> names = new List<string>();
			XmlNode node = GetSectionConfigNode(path);
			if (node != null)
				foreach (XmlNode child in node.ChildNodes)
					if (child.NodeType == XmlNodeType.Element)
						names.Add(child.Name);
			return names.ToArray();
		}

		public object GetSection(string path)
		{
			return GetSection(path, null);
		}

		/// <summary>
		/// The object the element at path describes, created and configured by the Loader; null when there is
		/// no such element.
		/// </summary>
		public object GetSection(string path, object context)
		{
			XmlNode node = GetSectionConfigNode(path);
			if (node == null)
				return null;

			if (node.Attributes["type"] == null && node.Attributes["class"] == null)
				return new ConfigurationSection(node);

			return new Loader.Loader().Create(context, node);
		}
	}
}
