/*
 * Keeps named IService objects in a dictionary and a static stack of lists whose top is the
 * current one. Instance builds a list on first use through CreateFromConfig, then pushes and
 * starts it; InitialiseFromConfig loads config into the top list, or into a new one if the stack
 * is empty. Initialise creates each service and its providers through a Loader and merges them
 * with an entry of the same key. Start runs the services and providers that implement IRunnable,
 * and Dispose disposes every service and drops the dictionary.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using log4net;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Loader;

namespace MelbeMex.Sys.Services
{
	/// <summary>
	/// Maintains a list of Services by name
	/// </summary>
	public class ServicesList : IDisposable, IEnumerable
	{
		/// <summary>
		/// Push and Pop let a caller place a list over the current one and later restore the
		/// previous one; Instance and InitialiseFromConfig only read or fill the top.
		/// </summary>
		static Stack<ServicesList> _instanceStack = new Stack<ServicesList>();

		public static void Push(ServicesList list)
		{
			_instanceStack.Push(list);
		}

		public static ServicesList Pop()
		{
			return _instanceStack.Count > 0 ? _instanceStack.Pop() : null;
		}

		public static ServicesList InitialiseFromConfig(IConfigSection configSection)
		{
			ServicesList instance;
			if (_instanceStack.Count == 0)
				_instanceStack.Push(instance = new ServicesList());
			else
			    instance = _instanceStack.Peek();

			instance.Initialise(configSection);
			return instance;
		}

		public static ServicesList Instance
		{
			get
			{
				if (_instanceStack.Count == 0)
					lock(typeof(ServicesList))
						if (_instanceStack.Count == 0)
						{
							// If CreateFromConfig throws, nothing is pushed, so the next read of
							// Instance tries again. The list is started here, whereas
							// InitialiseFromConfig leaves starting to the caller.
							ServicesList instance = CreateFromConfig(Config.Config.ConfigurationManager, typeof(ServicesList).FullName.Replace(".", "/"), null);
							_instanceStack.Push(instance);
							instance.Start();
						}

				return _instanceStack.Peek();
			}
		}


		/// <summary>
		/// Instantiates a new instance of the <see cref="ServicesList"/> class
		/// </summary>
		public ServicesList()
		{
			_services = new Dictionary<string, IService>();
		}

		/// <summary>
		/// Initialises an new instance of the <see cref="ServicesList"/> class from an XmlConfigFile
		/// </summary>
		public void Initialise(IConfigSection configSection)
		{
			if (configSection != null)
			{
				Loader.Loader loader = new Loader.Loader();
				foreach(IConfigSection section in configSection.GetSections())
				{
					_log.DebugFormat("Loading service {0} from config", section.Key);
					try
					{
						IService service;
						if (_services.ContainsKey(section.Key))
						{
							service = _services[section.Key];
							// An existing key is merged only when ClassName resolves, through
							// Type.GetType without the Loader's type conversions, to exactly the
							// stored service's type; otherwise the exception is logged and the
							// section is skipped.
							if (Type.GetType(section["ClassName", null]) != service.GetType())
								throw new InvalidOperationException(String.Format("Cannot merge named service '{0}'. The Service class-names differ", section.Key));
						}
						else
						{
							service = ((IService)(loader.Create(this, section["ClassName", null])));
							// The service is stored before Initialise runs, so one that fails in
							// Initialise or provider loading still stays in the list.
							_services.Add(section.Key, service);
						}

						if (service != null)
						{
							// A merged service is initialised again with the new section, and its
							// new providers are added to those it already has.
							service.Initialise(section.Key, section);
							CreateProvidersForService(service, section, loader);
						}
					}
					catch(Exception e)
					{
						// A failing section is logged, and the loop carries on with the next one.
						_log.ErrorFormat("Error loading service {0}: {1}", section.Key, e.Message);
					}
				}
			}
		}

		/// <summary>
		/// Gets a service by name
		/// </summary>
		public IService this[string name]
		{
			get { return _services.ContainsKey(name)?_services[name]:null; }
		}

		/// <summary>
		/// Gets the number of services
		/// </summary>
		public int Count
		{
			get { return _services.Count; }
		}

		public void Start()
		{
			foreach (IService service in _services.Values)
			{
				try
				{
					IRunnable runnableService = service as IRunnable;
					if (runnableService != null)
						runnableService.Run();
				}
				catch(Exception ex)
				{
					_log.Error(String.Format("Error initialise Service: {0}, {1}", service.Name, ex.Message), ex);
				}

				// Providers are run even if the service's own Run threw, since each has its own
				// try.
				foreach (IProvider provider in service)
				{
					try
					{
						IRunnable runnableProvider = provider as IRunnable;
						if (runnableProvider != null)
							runnableProvider.Run();
					}
					catch(Exception ex)
					{
						_log.Error(String.Format("Error initialise Service: {0}, Provider: {1}, {2}", service.Name, provider.Name, ex.Message), ex);
					}
				}
			}
		}


		/// <summary>
		/// Merges another ServicesList into this one
		/// </summary>
		/// <param name="list"></param>
		public void Merge(ServicesList list)
		{
			IService existingService;
			foreach(KeyValuePair<string, IService> pair in list._services)
			{
				if (_services.TryGetValue(pair.Key, out existingService))
				{
					// A type clash throws partway through, after earlier entries have already been
					// merged into this list.
					if (pair.Value.GetType() != existingService.GetType())
						throw new InvalidOperationException(String.Format("The service entries for service '{0}' cannot be merged as they are different types", pair.Key));

					foreach (IProvider provider in pair.Value)
						existingService.AddProvider(provider);
				}
				else
				{
					// The service object is added by reference, so both lists then hold the same
					// instance.
					_services.Add(pair.Key, pair.Value);
				}
			}
		}

		/// <summary>
		/// Instantiates and Initialises all Providers for a specified 
		/// </summary>
		/// <param name="service"></param>
		/// <param name="serviceConfig"></param>
		/// <param name="loader"></param>
		private void CreateProvidersForService(IService service, IConfigSection serviceConfig, Loader.Loader loader)
		{
			// Load the Providers from config
			IConfigSection providersSection = serviceConfig.GetConfigSection("Providers");
			foreach (IConfigSection section in providersSection.GetSections())
			{
				_log.DebugFormat("Loading provider {0} from config", section.Key);
				try
				{
					// Unlike services, which get this list, each provider receives its own config
					// section as the Loader context.
					IProvider provider = (IProvider)loader.Create(section, section["ClassName", null]);

					if (provider != null)
					{
						provider.Initialise(section.Key, section);
						service.AddProvider(provider);
					}
				}
				catch(Exception e)
				{
					_log.ErrorFormat("Error loading provider {0}: {1}", section.Key, e.Message);
				}
			}
		}


		/// <summary>
		/// Perfrorms the provider shutdown
		/// </summary>
		public void Dispose()
		{
			if (_services != null)
			{
				foreach (IService service in _services.Values)
				{
					if (service != null)
						try { service.Dispose(); } catch {}
				}
				_services.Clear();
				// Nulling the dictionary makes a second Dispose do nothing, while Count, the
				// indexer and enumeration need a list that has not been disposed.
				_services = null;
			}
		}

		public IEnumerator GetEnumerator()
		{
			return _services.Values.GetEnumerator();
		}

		#region Static Methods

		public static ServicesList CreateFromConfig(Config.Config config, string path, object context)
		{
			string[] serviceNames = config.GetSectionNames(path);
			Loader.Loader loader = new Loader.Loader();

			ServicesList list = new ServicesList();

			foreach(string serviceName in serviceNames)
			{
				string servicePath = String.Format("{0}/{1}", path, serviceName);

				IService service = (IService)config.GetSection(servicePath, context);		
				// Services are keyed by service.Name rather than the section name, so a duplicate
				// name makes Add throw; unlike Initialise, nothing here is caught.
				list._services.Add(service.Name, service);

				XmlNode serviceNode = config.GetSectionConfigNode(servicePath);
				if (serviceNode != null)
				{
					XmlNode providerNode;
					// SelectNodes is evaluated again on each pass, and the XmlNodeList indexer
					// returns null once the index passes the last Provider child, which ends the
					// loop. Each Provider element needs a type attribute, or assembly and class
					// attributes, for Loader.Create.
					for(int providerIndex = 0; null != (providerNode = serviceNode.SelectNodes("Provider")[providerIndex]); providerIndex += 1)
					{
						IProvider provider = (IProvider)loader.Create(context, providerNode);

						service.AddProvider(provider);
					}
				}
			}

			return list;
		}


		#endregion

		#region Members
		private static readonly ILog _log = LogManager.GetLogger(typeof(ServicesList));

		private Dictionary<string, IService> _services;
		#endregion
	}
}
