/*
 * Holds a named collection of providers and looks them up by name as models, either as IModel or
 * as a requested type. Initialise must run first: it creates the collection, the event factory
 * read from configuration and the response timer built from that factory. Every other member
 * except Name and the version properties depends on that step. Dispose passes disposal on to each
 * held provider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using log4net;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Threading;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public class ModelList : IService, IDisposable, IVersion, IEnumerable, IModelList
    {
        #region Member Variables

        private string _name = "Models";
        private ProviderCollection _providers;
        private ResponseTimer _timer;
        private IEventFactory _eventFactory;
        private static readonly ILog _log = LogManager.GetLogger(typeof(ModelList));
        #endregion

        #region Public Methods

        /// <summary>
        /// Get the model with the specified name
        /// </summary>
        /// <param name="id">The name of the model to get</param>
        /// <returns>The requested model</returns>
        public IModel GetModel(string id)
        {
            // Returns null both when no provider has this name and when the named provider is not
            // an IModel, since the as cast yields null.
            if (_providers.ContainsProvider(id))
            {
                return _providers[id] as IModel;
            }
            else
            {
                return null;
            }
        }

        public T GetModel<T>(string modelName) where T: IModel
        {
            if (_providers.ContainsProvider(modelName))
            {
                IProvider provider = _providers[modelName];
                // A provider of another type gives default(T), the same result as a missing name,
                // so callers cannot tell the two cases apart.
                if (provider is T)
                {
                    return (T) provider;
                }
                else
                {
                    return default(T);
                }
            }
            return default(T);
        }

        public ResponseTimer Timer
        {
            get { return _timer; }
        }

        public IEventFactory EventFactory
        {
            get { return _eventFactory; }
        }

        #endregion

        #region IService Members

        /// <summary>
        /// Dispose of all the providers held in the list
        /// </summary>
        public void Dispose()
        {
            // Providers stay in the collection after being disposed.
            foreach (IProvider provider in _providers)
            {
                provider.Dispose();
            }
        }

        #endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return _providers.GetEnumerator();
        }

        #endregion

        #region IService Members

        public void AddProvider(IProvider provider)
        {
            _providers.Add(provider);
        }
        
        public void Initialise(string name, IConfigSection configSection)
        {
            // Calling Initialise again replaces the collection, so providers added earlier are
            // dropped.
            _name = name;

            // Create a collection to store the models
            _providers = new ProviderCollection();
            // The cast throws if the created object does not implement IEventFactory.
            _eventFactory = (IEventFactory)configSection.CreateInstance("EventFactoryType");
            _timer = new ResponseTimer(_eventFactory);
        }

        public string Name
        {
            get { return _name; }
        }
        #endregion

        #region IVersion Members

        public string VersionNumber
        {
            get { return string.Format("{0}.{1}", MajorNumber, MinorNumber); }
        }

        public int MajorNumber
        {
            get { return GetType().Assembly.GetName().Version.Major; }
        }

        public int MinorNumber
        {
            get { return GetType().Assembly.GetName().Version.Minor; }
        }

        public DateTime Date
        {
            get
            {
                // Uses the file system creation time of the loaded assembly's file, which can
                // change when the file is copied.
                return new System.IO.FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime;
            }
        }

        #endregion
    }
}
