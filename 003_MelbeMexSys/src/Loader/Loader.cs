using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;

using log4net;

using MelbeMex.Sys;
using MelbeMex.Sys.ContextProvider;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Template;

namespace MelbeMex.Sys.Loader
{
	/// <summary>
	/// Dynamically loads a type and potentially configures that type based on an XmlNode
	/// </summary>
	/// <remarks>
	/// This class is used, for example, by the Service and Provider framework to 
	/// instantiate services/providers from a config file. It can also perform the initial
	/// configuration of these instances.
	/// </remarks>
	public class Loader
	{
		/// <summary>
		/// Custom setters for property types that Convert.ChangeType cannot produce; registered by
		/// type in a shared map.
		/// </summary>
		public interface ILoaderPropertyTypeHandler
		{
			Type[] GetTypes();
			void SetValue(object instance, PropertyInfo property, string value);
		}

		#region Member Variables
		private const string ERROR_TYPENODE_NOTFOUND = "Could not find 'type' attribute in supplied Xml Node";
		private const string ERROR_TYPENAME_INVALID = "The type name supplied is invalid";
		private const string ERROR_TYPE_NOTFOUND = "The type '{0}' could not be found";
		private const string ERROR_TYPE_NOTFOUND_TRANSLATED = "The type '{0}' translated from '{1}' could not be found";
		private const string ERROR_TYPE_NOTINSTANTIATED = "The type '{0}' could not be instantiated";
		private const string ERROR_TYPE_NOTCONFIGURED = "The type '{0}' could not be configured";

		private IHostConfigProvider _hostConfigProvider;
		private static Dictionary<Type, ILoaderPropertyTypeHandler> _propertyHandlers = new Dictionary<Type, ILoaderPropertyTypeHandler>();
		private static LoaderConfig _defaultConfig = null;
		private static bool _defaultConfigLoaded = false;
		
		private static ArrayList _shutdownNotifications = new ArrayList();
		private static object _shutdownSyncRoot = new object();

		/// <summary>
		/// Properties that can be assigned to a loader instance
		/// </summary>
		private LoaderConfig _config;		
		#endregion


		#region Static Methods


		/// <summary>
		/// Loads the default config section designated by the namespace/classname
		/// </summary>
		/// <returns></returns>
		private static LoaderConfig GetDefaultConfig()
		{
			// Double-checked load, done once per process. A failure leaves the default null rather
			// than retrying.
			if (!_defaultConfigLoaded)
				lock(typeof(Loader))
					if (!_defaultConfigLoaded)
					{
						try
						{
							string configSection = typeof(Loader).FullName.Replace(".", "/");
							_defaultConfig = new LoaderConfig();

							// Reads "<entry assembly full name>.config" from the MyDocuments
							// folder.
							Config.Config config = new Config.Config(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Assembly.GetEntryAssembly().FullName + ".config"));
							_defaultConfig = (LoaderConfig)config.GetSection(configSection);
						}
						catch (Exception)
						{
							_defaultConfig = null;
						}

						// Do both cases so the init only happens once
						_defaultConfigLoaded = true;
					}

			return _defaultConfig;
		}

				#endregion

		#region Construction

		/// <summary>
		/// Instatiates an instance of the Config Node Loader
		/// </summary>
		public Loader()
		{
			_config = GetDefaultConfig();
		}

		/// <summary>
		/// Instatiates an instance of the Config Node Loader
		/// </summary>
		/// <param name="config"></param>
		public Loader(LoaderConfig config)
		{	
			_config = config;
		}

		/// <summary>
		/// Instatiates an instance of the Config Node Loader
		/// </summary>
		/// <param name="hostConfigProvider"></param>
		public Loader(IHostConfigProvider hostConfigProvider) : this()
		{	
			_hostConfigProvider = hostConfigProvider;
		}

		/// <summary>
		/// Instatiates an instance of the Config Node Loader
		/// </summary>
		/// <param name="config"></param>
		/// <param name="hostConfigProvider"></param>
		public Loader(LoaderConfig config, IHostConfigProvider hostConfigProvider) : this(config)
		{	
			_hostConfigProvider = hostConfigProvider;
		}




		#endregion

		#region Properties

		/// <summary>
		/// Gets /Sets the HostConfigProvider
		/// </summary>
		/// <remarks>
		/// The Loader will execute the HostConfigProvider if the instantiated type implements IHostConfigurable
		/// </remarks>
		public IHostConfigProvider HostConfigProvider
		{
			get{ return _hostConfigProvider; }
			set{ _hostConfigProvider = value; }
		}

		#endregion

		#region Create Methods


		/// <summary>
		/// Instances and configures an object based on a config node
		/// </summary>
		/// <param name="context"></param>
		/// <param name="configNode"></param>
		/// <returns></returns>
		public object Create(object context, XmlNode configNode)
		{
			string assembly = null;
			// A "type" attribute wins; otherwise both "assembly" and "class" must be present and
			// are joined as "class,assembly".
			XmlNode typeNode = configNode.Attributes.GetNamedItem("type");
			if (typeNode == null)
			{
				typeNode = configNode.Attributes.GetNamedItem("assembly");
				if (typeNode != null)
				{
					assembly = typeNode.Value;
					typeNode = configNode.Attributes.GetNamedItem("class");
					if (typeNode != null)
						assembly = String.Format("{0},{1}", typeNode.Value, assembly);
					else
						assembly = null;;
				}
			}
			else
				assembly = typeNode.Value;

			// Neither form present is an error, not a default type.
			if (assembly == null)
				throw new LoaderException(ERROR_TYPENODE_NOTFOUND);

			return Create(context, assembly, configNode);

		}

		/// <summary>
		/// Instances and configures an object based on an assembly name
		/// </summary>
		/// <param name="context"></param>
		/// <param name="typeName"></param>
		/// <returns></returns>
		public object Create(object context, string typeName)
		{
			return Create(context, typeName, null);
		}

		/// <summary>
		/// Instances and configures an object based on a type object for an assembly name
		/// </summary>
		/// <param name="context"></param>
		/// <param name="type"></param>
		/// <returns></returns>
		public object Create(object context, Type type)
		{
			return Create(context, type, null);
		}


		/// <summary>
		/// Instances and configures an object based on an assembly name and a config node
		/// </summary>
		/// <param name="context"></param>
		/// <param name="typeName"></param>
		/// <param name="configNode"></param>
		/// <returns></returns>
		public object Create(object context, string typeName, XmlNode configNode)
		{
			if (typeName == null || typeName == "")
				throw new LoaderException(ERROR_TYPENAME_INVALID);

			string convertedTypeName = null;
			// A mapped type also brings its own config node name, used in place of the class name
			// when the node is searched.
			if (_config != null && _config.HasTypeConversions)
				convertedTypeName = _config.ConvertTypeName(typeName);

			if (convertedTypeName == null)
				convertedTypeName = typeName;

			string convertedConfigNodeName = null;
			if (convertedTypeName != typeName)
				convertedConfigNodeName = _config.ConvertConfigNodeName(typeName);


			// Type.GetType without an assembly name only searches the calling and core assemblies,
			// so the code-base fallback loads "<assembly>.dll" from CodeBase.
			Type type = Type.GetType(convertedTypeName);
			
			// Check if we're using a classbase and not a full name - try and load from the base folder
			if (type == null)
				if (_codeBase != null)
				{
					string[] typeParts = convertedTypeName.Split(',');
					// Only the first two comma parts are used, trimmed of the spaces from
					// "class, assembly".
					if (typeParts.Length >= 2)
                       type = Assembly.LoadFrom(Path.Combine(_codeBase, typeParts[1].Trim() + ".dll")).GetType(typeParts[0].Trim());
				}

			if (type == null)
			{
				if (convertedTypeName != typeName)
					throw new LoaderException(string.Format(ERROR_TYPE_NOTFOUND_TRANSLATED , convertedTypeName,  typeName));
				else
					throw new LoaderException(string.Format(ERROR_TYPE_NOTFOUND , typeName));
			}

			if (convertedConfigNodeName != null)
				return this.Create(context, type, configNode, convertedConfigNodeName);
			else
				return Create(context, type, configNode);

		}

		/// <summary>
		/// Instances and configures an object based on the Type and an optional XmlNode
		/// </summary>
		/// <param name="context"></param>
		/// <param name="type"></param>
		/// <param name="configNode"></param>
		/// <returns></returns>
		public object Create(object context, Type type, XmlNode configNode)
		{
			return Create(context, type, configNode, type.Name);
		}

		/// <summary>
		/// Instances and configures an object based on the Type and an optional XmlNode and name to use within the node
		/// </summary>
		/// <param name="context"></param>
		/// <param name="type"></param>
		/// <param name="configNode"></param>
		/// <param name="configNodeName"></param>
		/// <returns></returns>
		public object Create(object context, Type type, XmlNode configNode, string configNodeName)
		{
			object instance = null;
			try
			{
				// Needs a public parameterless constructor; any failure is wrapped as
				// LoaderException.
				instance = Activator.CreateInstance(type);
				if (instance == null)
					throw new LoaderException(String.Format(ERROR_TYPE_NOTINSTANTIATED, type.Name));
			}
			catch(Exception ex)
			{
				throw new LoaderException(String.Format(ERROR_TYPE_NOTINSTANTIATED, type.Name), ex);
			}

			// Configure

			try
			{
				XmlNode typedNode = null;
				if (configNode != null)
					typedNode = configNode.SelectSingleNode(configNodeName);

				if (typedNode == null)
					typedNode = configNode;

				bool configured = false;
				// Self-configuring types skip attribute population. ILoaderConfigurable takes
				// precedence over IConfigurable.
				if (instance is ILoaderConfigurable || instance is Config.IConfigurable)
				{
					if (instance is ILoaderConfigurable)
						((ILoaderConfigurable)instance).Configure(this, context, typedNode);
					else
						((Config.IConfigurable)instance).Configure(context, null, null, typedNode);

					configured = true;
				}

				// A host provider can configure the instance as well, even after
				// self-configuration.
				if (_hostConfigProvider != null && instance is IHostConfigurable)
				{
					_hostConfigProvider.ConfigureGuest(context, instance as IHostConfigurable);
					configured = true;
				}

				if (!configured)
				{
					// Attribute-to-property copying is the fallback only when nothing else
					// configured the instance.
					if (typedNode != null)
						PopulatePropertiesFromNode(instance, typedNode);
				}
			}
			catch(Exception ex)
			{
				throw new LoaderException(String.Format(ERROR_TYPE_NOTCONFIGURED, type.Name), ex);
			}

			return instance;
		}

		#endregion

		#region Populate Methods

		public string CodeBase
		{
			get{ return _codeBase; }
			set{ _codeBase = value; }
		}
		private string _codeBase;

		/// <summary>
		/// Populates an object instance with properties similar to the attributes of the specified configNode
		/// </summary>
		/// <param name="instance"></param>
		/// <param name="configNode"></param>
		public static void PopulatePropertiesFromNode(object instance, XmlNode configNode)
		{
			foreach(XmlAttribute attribute in configNode.Attributes)
			{
				PopulatePropertyFromNameValue(instance, attribute.Name, attribute.Value);
			}
		}

		public static void PopulatePropertiesFromNode(object instance, XmlNode configNode, IContextProvider templateContextProvider)
		{
			foreach(XmlAttribute attribute in configNode.Attributes)
			{
				TemplateProcessor processor = new TemplateProcessor(new TemplateStringParser(attribute.Value));
				PopulatePropertyFromNameValue(instance, attribute.Name, processor.Evaluate(templateContextProvider));
			}
		}

		/// <summary>
		/// Populates an object instance with properties similar to the attributes of the specified configNode
		/// </summary>
		/// <param name="instance"></param>
		/// <param name="nameValueCollection"></param>
		public static void PopulatePropertiesFromCollection(object instance, NameValueCollection nameValueCollection)
		{
			foreach(string key in nameValueCollection.Keys)
				PopulatePropertyFromNameValue(instance, key, nameValueCollection[key]);
		}

		/// <summary>
		/// Populates an object instance with one property
		/// </summary>
		/// <param name="instance"></param>
		/// <param name="name"></param>
		/// <param name="value"></param>
		public static void PopulatePropertyFromNameValue(object instance, string name, string value)
		{
			// Names match property names by exact case; unknown attributes are ignored silently.
			PropertyInfo property = instance.GetType().GetProperty(name);
			if (property != null)
			{
				if (!property.CanWrite)
					throw new InvalidOperationException(String.Format("The property {0} in type {1} is read-only and cannot be assigned the value {2}", name, instance.GetType().Name, value));
 
				ILoaderPropertyTypeHandler handler = null;
				// Registered handlers take priority over enum and ChangeType conversion.
				if (_propertyHandlers.TryGetValue(property.PropertyType, out handler))
				{
					handler.SetValue(instance, property, value);
				}
				else
				{
					if (property.PropertyType.IsEnum)
					{
						// Check the value
						object enumValue = null;
						try { enumValue = Enum.Parse(property.PropertyType, value, true); }
						catch (ArgumentException) { }
						catch (OverflowException) { }
						if (enumValue != null)
							property.SetValue(instance, Convert.ChangeType(enumValue, property.PropertyType), null);
					}
					else
					{
						// ChangeType uses the current culture, so decimal separators in config
						// depend on device locale.
						property.SetValue(instance, Convert.ChangeType(value, property.PropertyType), null);
					}
				}
			}
		}

		public static void RegisterPropertyTypeHandler(ILoaderPropertyTypeHandler handler)
		{
			// A later handler for the same type replaces the earlier one.
			foreach(Type type in handler.GetTypes())
				_propertyHandlers[type] = handler;
		}


		public static void RegisterForShutdown(IDisposable instance)
		{
			// Once Shutdown has run the list is null and further registrations are ignored.
			if (_shutdownNotifications != null)
			{
				lock (_shutdownSyncRoot)
				{
					if (_shutdownNotifications != null && !_shutdownNotifications.Contains(instance))
						_shutdownNotifications.Add(instance);
				}
			}
		}

		public static void Shutdown()
		{
			ArrayList list = null;
			// The list is detached under the lock so disposal runs outside it and only once; a
			// throwing Dispose stops the rest.
			lock (_shutdownSyncRoot)
			{
				list = _shutdownNotifications;;
				_shutdownNotifications = null;
			}

			if (list != null)
			{
				foreach (IDisposable instance in list)
					instance.Dispose();

				list.Clear();
			}
		}
		#endregion


	}
}
