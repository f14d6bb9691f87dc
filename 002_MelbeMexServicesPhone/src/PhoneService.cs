/*
 * Manages a collection of named phone providers and tracks which one is current. Initialise stores
 * the service name and the DefaultProvider name from configuration. AddProvider collects providers
 * and picks the current one from them as they arrive. SwitchProvider later replaces the current
 * provider by name, and Provider exposes the result. The service also reports its version and date
 * from its own assembly, enumerates its providers, and disposes them on Dispose.
 */
using System;
using System.Collections.Generic;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using System.Collections;
using System.IO;
using log4net;

namespace MelbeMex.Services.Phone
{
    public delegate void SwitchedProvider(object sender, NewProviderSwitchEvent e);

    public class NewProviderSwitchEvent : EventArgs
    {
        public string NewProviderName = string.Empty;
        public string OldProviderName = string.Empty;
    }

    public class PhoneService : IService, System.IDisposable, IVersion, IEnumerable, IPhoneService
    {
        private static ILog _log = LogManager.GetLogger(typeof(PhoneService));

        #region IService Members
        public PhoneService()
        {

        }

        private string _name = "PhoneService";
        public string Name
        {
            get
            {
                return _name;
            }
        }
        #endregion

        #region IService Members

        /// <summary>
        /// _currentProviderName and _currentProvider are shared by Initialise, AddProvider and
        /// SwitchProvider. The selection depends on the order in which those calls are made.
        /// </summary>
        ProviderCollection _providers = new ProviderCollection();
        string _currentProviderName = null; // Name of the phone provider we should be using
        IPhoneProvider _currentProvider = null; // Current phone provider if we have a found provider

        /// <summary>
        /// Every provider is stored, even one that does not become current.
        /// </summary>
        public void AddProvider(IProvider provider)
        {
            _providers.Add(provider);
            // If we don't have a current provider, use one anyway, it may be the 
            // one we want
            if (_currentProvider == null)
            {
                // With a configured name, only a provider whose Name matches by case-sensitive
                // ordinal comparison is chosen. For example, with "Nec" configured and "Sim" then
                // "Nec" added, "Nec" becomes current. With no name configured, the first provider
                // added wins and later ones never replace it. Providers added before Initialise
                // are compared against a null name, so the first of them is taken.
                if (_currentProviderName == null || _currentProviderName.Equals(provider.Name))
                    _currentProvider = (IPhoneProvider)provider;
            }
        }

        public void Initialise(string name, IConfigSection configSection)
        {
            _name = name;
            // Null is passed as the fallback value for DefaultProvider. A null name lets
            // AddProvider take the first provider it sees.
            _currentProviderName = configSection["DefaultProvider", (string)null];
        }

        public void Dispose()
        {
            if (_providers != null)
            {
                // Each non-null provider is cast to IDisposable and disposed. After that the
                // collection reference is dropped.
                foreach (IProvider provider in _providers)
                {
                    if (provider != null)
                        ((IDisposable)provider).Dispose();
                }
            }
            _providers = null;
        }
        #endregion


        #region Field Version Number
        public string VersionNumber
        {
            get
            {
                // Combines the assembly version's major and minor parts, so version 3.7.x.y gives
                // "3.7".
                return string.Format("{0}.{1}", MajorNumber, MinorNumber);
            }
        }
        #endregion

        #region Field Major Number
        public int MajorNumber
        {
            get
            {
                return (this.GetType().Assembly.GetName()).Version.Major;
            }
        }

        #endregion

        #region Field Minor Number

        public int MinorNumber
        {
            get
            {
                return (this.GetType().Assembly.GetName()).Version.Minor;
            }
        }
        #endregion

        #region Field Date
        public DateTime Date
        {
            get
            {
                // Uses the file-system creation time of the assembly's manifest module file, not a
                // value stored in the assembly.
                return new FileInfo(this.GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime;
            }
        }
        #endregion



        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return (IEnumerator)_providers.GetEnumerator();
        }

        #endregion

        #region Method Switch Provider
        /// <summary>
        /// The lookup or the cast may throw. In that case the exception is logged, false is
        /// returned, and _currentProvider keeps its previous value because the assignment never
        /// runs.
        /// </summary>
        public bool SwitchProvider(string name)
        {
            try
            {
                _currentProvider = (IPhoneProvider)_providers[name];
                return true;
            }
            catch
            {
                _log.ErrorFormat("Can't switch provider, unknown provider {0}", name);
                return false;
            }
        }

        #endregion

        #region Field CurrentProvider
        /// <summary>
        /// This can be null until a provider has been accepted by AddProvider or SwitchProvider.
        /// </summary>
        public IPhoneProvider Provider
        {
            get
            {
                return _currentProvider;
            }
        }
        #endregion

    }
}
