using System;
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Utilities
{
    /// <summary>
    /// The app's shared services and view models, one instance of each, built on first Resolve.
    /// The head (ServiceRegistrar) registers them and sets the head's settings at startup.
    /// </summary>
    public static class ServiceContainer
    {
        static readonly Dictionary<Type, Lazy<object>> _services = new Dictionary<Type, Lazy<object>>();

        /// <summary>The head's background service, started and bound by every activity.</summary>
        public static Type ServiceType { get; set; }

        /// <summary>The head's profiles screen.</summary>
        public static Type ProfilesActivity { get; set; }

        public static bool ShowLoginOnBoot { get; set; }

        public static HardwareType Hardware { get; set; }

        public static string OperatingSystemVersion { get; set; }

        /// <summary>Folder name for the app's pictures.</summary>
        public static string AppName { get; set; } = "MobileLogistics";

        public static void Register<T>() where T : new()
        {
            Register<T>(() => new T());
        }

        public static void Register<T>(Func<T> create)
        {
            lock (_services)
                _services[typeof(T)] = new Lazy<object>(() => create());
        }

        public static void Register<T>(T service)
        {
            lock (_services)
                _services[typeof(T)] = new Lazy<object>(() => service);
        }

        /// <summary>Throws KeyNotFoundException when nothing is registered for T.</summary>
        public static T Resolve<T>()
        {
            Lazy<object> service;
            lock (_services)
                if (!_services.TryGetValue(typeof(T), out service))
                    throw new KeyNotFoundException("No service registered for " + typeof(T).FullName);
            return (T)service.Value;
        }
    }
}
