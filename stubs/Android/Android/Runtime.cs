// Stand-in for Android.Runtime (Mono.Android): attributes, Java-cast helpers, the unhandled-exception hook
// and ResourceIdManager, which finds the application's Resource class by its ResourceDesigner attribute.
using System;
using System.Linq;
using System.Reflection;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0 }

    public interface IJavaObject : IDisposable { }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
    }

    /// <summary>Names the Resource class of an assembly; IsApplication marks the app's own, whose UpdateIdValues fixes the library ids.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
        public string FullName { get; }
        public bool IsApplication { get; set; }
    }

    public static class Extensions
    {
        public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class
        {
            if (instance == null) return null;
            return instance as TResult ?? throw new InvalidCastException(instance.GetType().FullName + " is not a " + typeof(TResult).FullName);
        }
    }

    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(Exception e) { Exception = e; }
        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        /// <summary>Offers an exception from the UI thread to the app's handlers; true when one of them handled it.</summary>
        public static bool RaiseUnhandled(Exception e)
        {
            var handlers = UnhandledExceptionRaiser;
            if (handlers == null) return false;
            var args = new RaiseThrowableEventArgs(e);
            foreach (EventHandler<RaiseThrowableEventArgs> h in handlers.GetInvocationList())
            {
                h(null, args);
                if (args.Handled) return true;
            }
            return false;
        }
    }

    public static class ResourceIdManager
    {
        static bool _initialised;
        static readonly object _lock = new object();

        /// <summary>Calls the application Resource class's UpdateIdValues once, as Xamarin does.</summary>
        public static void UpdateIdValues()
        {
            lock (_lock)
            {
                if (_initialised) return;
                var type = ApplicationResourceType;
                if (type == null) return;
                _initialised = true;
                type.GetMethod("UpdateIdValues", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);
            }
        }

        static Type _appResource;

        /// <summary>The Resource class named by [assembly: ResourceDesigner(..., IsApplication = true)] in a loaded assembly.</summary>
        public static Type ApplicationResourceType
        {
            get
            {
                if (_appResource != null) return _appResource;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.IsDynamic) continue;
                    foreach (var a in asm.GetCustomAttributes<ResourceDesignerAttribute>())
                        if (a.IsApplication)
                            return _appResource = asm.GetType(a.FullName, true);
                }
                return null;
            }
        }
    }
}
