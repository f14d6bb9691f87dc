/*
 * Routes login, logout and status queries to named ILoginProvider instances held in a
 * ProviderCollection, and re-raises each provider's status-change event through its own
 * OnLoginStatusChanged event. Providers must be registered with AddProvider before any call that
 * names them, because each such call looks the provider up by name and throws if it cannot get an
 * ILoginProvider. Bulk operations such as LogoutAllUsersAllProviders and ForceLogout walk every
 * registered provider in collection order. Dispose disposes each provider and drops the
 * collection, after which calls that use it fail.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using log4net;
using Config = MelbeMex.Sys.Config;
using IProvider = MelbeMex.Sys.Services.IProvider;
using IService = MelbeMex.Sys.Services.IService;
using IVersion = MelbeMex.Sys.IVersion;

using IRunnable = MelbeMex.Sys.Services.IRunnable;
using ProviderCollection = MelbeMex.Sys.Services.ProviderCollection;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
	public class LoginService : IService, IDisposable, IVersion, IEnumerable, IRunnable
	{
        private static readonly string DEFAULT_SERVICE_NAME = "Login";

        private string _name;
        private ProviderCollection _providers;

		public LoginService()
		{
            _name = DEFAULT_SERVICE_NAME;
            _providers = new ProviderCollection();
		}

		public event LoginStatusChanged OnLoginStatusChanged;
		
		public void Login(string provider, string username, string password, int odometer)
		{
			Provider(provider).Login(username, password, odometer);
		}

        public IUser IsLoggedIn( string provider, string username )
        {
            return Provider( provider ).IsLoggedIn( username );
        }

        public IUser[] UsersLoggedIn(string provider)
        {
            return Provider(provider).UsersLoggedIn();
        }

        public bool AnyUserLoggedIn( string provider )
        {
            // Fetches the whole array of logged-in users only to check its length, so an empty
            // array gives false.
            return Provider( provider ).UsersLoggedIn().Length > 0;
        }

		public void Logout(string provider, string username, int odometer)
		{
			Provider(provider).Logout(username, odometer);
		}

        public void LogoutAllUsersAllProviders( int odometer )
        {
            // The foreach cast to ILoginProvider holds because AddProvider stores nothing but
            // ILoginProvider instances.
            foreach ( ILoginProvider provider in _providers )
            {
                provider.LogoutAllUsers( odometer );
            }
        }

        public bool IsLoginInProcess(string provider)
        {
            return Provider(provider).IsLoginInProcess;
        }

        public bool SaveLoginStateBetweenReboots( string provider )
        {
            return Provider( provider ).SaveLoginStateBetweenReboots;
        }

        public ILoginProvider this[string provider]
        {
            get
            {
                return Provider(provider);
            }
        }

        public bool IsPretripInProgress(string provider)
        {
            return Provider(provider).IsPretripInProgress;
        }

        public void ForceLogout()
        {
            foreach (ILoginProvider provider in _providers)
            {
                provider.ForceLogout();
            }
        }

		#region IService Members

		public string Name
		{
			get { return _name; }
		}

		public void AddProvider(IProvider provider)
		{
            // Providers that do not implement ILoginProvider are silently ignored: they are
            // neither stored nor subscribed to.
            ILoginProvider loginProvider = provider as ILoginProvider;
            if (loginProvider != null)
            {
                _providers.Add(provider);
                // Subscribing here forwards each registered provider's status changes to the
                // listeners of this service.
                loginProvider.OnLoginStatusChanged += OnProviderLoginStatusChanged;
            }
		}

		public void Initialise(string name, Config.IConfigSection section)
		{
			// Only the name is taken; the configuration section is not read.
			_name = name;
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
            if (_providers != null)
            {
                foreach (IProvider provider in _providers)
                {
                    if ( provider != null )
                    {
                        provider.Dispose();
                    }
                }
            }
            // Once the collection is null, lookups by name throw and GetEnumerator throws a
            // NullReferenceException; the null check above lets Dispose run twice without error.
            _providers = null;
		}

		#endregion

		#region Private Methods

		private ILoginProvider Provider( string name )
		{
            try
            {
                // The catch below replaces every exception raised in this block, including the
                // wrong-type exception thrown next. Callers therefore get the "not registered"
                // message both for an unknown name and for a provider of the wrong type.
                ILoginProvider provider = _providers[name] as ILoginProvider;
                if (provider == null)
                {
                    throw new Exception("Provider " + name + " does not implement the ILoginProvider interface");
                }

                return provider;
            }
            catch (Exception)
            {
                throw new Exception("Provider " + name + " not registered with the LoginService");
            }
		}

		private void OnProviderLoginStatusChanged( string name, LoginResult result)
		{
			// The null check means a status change with no subscribers does nothing rather than
			// throwing.
			if (OnLoginStatusChanged != null)
				OnLoginStatusChanged( name, result );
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
            // Reports the file-system creation time of the assembly's manifest module file, read
            // from disk each time the property is accessed.
            get { return new System.IO.FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime; }
        }
        #endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return this._providers.GetEnumerator();
        }

        #endregion

        #region IRunnable Members

        public void Run()
        {
        }

        #endregion
    }
}
