// Stand-in for Android.Content, Android.Content.PM and Android.Content.Res (Mono.Android): contexts, intents,
// receivers, service binding, SharedPreferences (a file under the host's data folder), package info and resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;

namespace Android.Content
{
    public enum FileCreationMode { Private = 0 }
    [Flags] public enum Bind { AutoCreate = 1 }

    [Flags] public enum ActivityFlags { NoHistory = 0x40000000, SingleTop = 0x20000000, NewTask = 0x10000000, ClearTop = 0x04000000, ClearTask = 0x00008000 }

    /// <summary>Context: everything an app component reaches the system through.</summary>
    public abstract class Context : Java.Lang.Object
    {
        public const string LayoutInflaterService = "layout_inflater", InputMethodService = "input_method", LocationService = "location",
            NotificationService = "notification", AlarmService = "alarm", PowerService = "power", TelephonyService = "phone",
            AppOpsService = "appops", ConnectivityService = "connectivity", WifiService = "wifi", AudioService = "audio",
            ActivityService = "activity", WindowService = "window", VibratorService = "vibrator", KeyguardService = "keyguard";

        static readonly Dictionary<string, Java.Lang.Object> _system = new Dictionary<string, Java.Lang.Object>();

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            if (name == LayoutInflaterService) return new Android.Views.LayoutInflater(this);
            lock (_system)
            {
                if (_system.TryGetValue(name, out var s)) return s;
                switch (name)
                {
                    case NotificationService: s = new NotificationManager(); break;
                    case AlarmService: s = new AlarmManager(); break;
                    case LocationService: s = new Android.Locations.LocationManager(); break;
                    case PowerService: s = new PowerManager(); break;
                    case TelephonyService: s = new Android.Telephony.TelephonyManager(); break;
                    case InputMethodService: s = new Android.Views.InputMethods.InputMethodManager(); break;
                    case AppOpsService: s = new AppOpsManager(); break;
                    // Other names give null in this stub, though Android also returns managers for
                    // connectivity, wifi, audio, activity, window, vibrator and keyguard.
                    default: return null;
                }
                _system[name] = s;
                return s;
            }
        }

        public virtual Context ApplicationContext => Host.Application;
        public virtual Context BaseContext => this;
        public virtual string PackageName => PackageManager.OwnPackage;
        public virtual PackageManager PackageManager => new PackageManager();
        public virtual Resources Resources => Resources.System;
        public virtual AssetManager Assets => new AssetManager();
        public virtual ContentResolver ContentResolver => new ContentResolver();
        public virtual Java.IO.File GetExternalFilesDir(string type)
        {
            var f = new Java.IO.File(Path.Combine(HostSettings.External, "Android", "data", PackageName ?? "app", "files", type ?? ""));
            f.Mkdirs();
            return f;
        }

        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Get(name);

        public virtual void StartActivity(Intent intent) => ActivityStarter.Start(this, intent, -1, null);
        public virtual void StartActivity(Type type) => StartActivity(new Intent(this, type));
        public virtual void SendBroadcast(Intent intent) => Host.SendBroadcast(intent);

        public virtual ComponentName StartService(Intent intent) => ServiceRunner.Start(intent);
        public virtual bool BindService(Intent service, IServiceConnection conn, Bind flags) => ServiceRunner.Bind(service, conn, flags);
        public virtual void UnbindService(IServiceConnection conn) => ServiceRunner.Unbind(conn);
    }

    public class ContextWrapper : Context
    {
        Context _base;
        public ContextWrapper() { }
        protected void AttachBaseContext(Context b) { _base = b; }
        /// <summary>
        /// Only BaseContext uses the attached context here, whereas Android's ContextWrapper
        /// forwards every call to it.
        /// </summary>
        public override Context BaseContext => _base ?? this;
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }
        public ComponentName(Context ctx, Type type) : this(ctx?.PackageName, type.FullName) { Type = type; }
        public string PackageName { get; }
        public string ClassName { get; }
        internal Type Type { get; }
        public override string ToString() => "ComponentInfo{" + PackageName + "/" + ClassName + "}";
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN", ActionView = "android.intent.action.VIEW", ActionCall = "android.intent.action.CALL",
            ActionDial = "android.intent.action.DIAL", ActionSend = "android.intent.action.SEND",
            ActionBootCompleted = "android.intent.action.BOOT_COMPLETED", ActionScreenOn = "android.intent.action.SCREEN_ON",
            ActionScreenOff = "android.intent.action.SCREEN_OFF", ActionPackageAdded = "android.intent.action.PACKAGE_ADDED",
            ActionPackageReplaced = "android.intent.action.PACKAGE_REPLACED", ActionBatteryChanged = "android.intent.action.BATTERY_CHANGED",
            ActionPowerConnected = "android.intent.action.ACTION_POWER_CONNECTED", ActionPowerDisconnected = "android.intent.action.ACTION_POWER_DISCONNECTED",
            ActionInstallPackage = "android.intent.action.INSTALL_PACKAGE", ActionUserPresent = "android.intent.action.USER_PRESENT",
            CategoryLauncher = "android.intent.category.LAUNCHER", CategoryDefault = "android.intent.category.DEFAULT", CategoryHome = "android.intent.category.HOME",
            ExtraText = "android.intent.extra.TEXT";

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context context, Type type) { ComponentType = type; Component = new ComponentName(context, type); }
        public Intent(Intent o)
        {
            Action = o.Action; Data = o.Data; Type = o.Type; Flags = o.Flags; Package = o.Package; ComponentType = o.ComponentType;
            Component = o.Component; Categories = new List<string>(o.Categories); if (o.Extras != null) Extras = new Bundle(o.Extras);
        }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string DataString => Data?.ToString();
        public string Type { get; set; }
        public ActivityFlags Flags { get; set; }
        public string Package { get; set; }
        public ComponentName Component { get; set; }
        public Type ComponentType { get; set; }
        public List<string> Categories { get; private set; } = new List<string>();
        public Bundle Extras { get; private set; }

        public Intent SetAction(string action) { Action = action; return this; }
        /// <summary>
        /// Setting data here keeps an earlier Type, unlike Android, where SetData clears the type.
        /// </summary>
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
        public Intent SetPackage(string pkg) { Package = pkg; return this; }
        public Intent SetFlags(ActivityFlags f) { Flags = f; return this; }
        public Intent AddFlags(ActivityFlags f) { Flags |= f; return this; }
        public Intent AddCategory(string c) { Categories.Add(c); return this; }

        Intent Put(string key, object v) { (Extras ?? (Extras = new Bundle())).Put(key, v); return this; }
        public Intent PutExtra(string key, string v) => Put(key, v);
        public Intent PutExtra(string key, int v) => Put(key, v);
        public Intent PutExtra(string key, bool v) => Put(key, v);
        public Intent PutExtra(string key, Android.Net.Uri v) => Put(key, v);
        public int GetIntExtra(string key, int def) => Extras == null ? def : Extras.GetInt(key, def);
        public bool GetBooleanExtra(string key, bool def) => Extras == null ? def : Extras.GetBoolean(key, def);

        public override string ToString() =>
            "Intent { " + string.Join(" ", new[] { Action == null ? null : "act=" + Action, Data == null ? null : "dat=" + Data, Type == null ? null : "typ=" + Type,
                Package == null ? null : "pkg=" + Package, Component == null ? null : "cmp=" + Component.ClassName, Extras == null ? null : "(has extras)" }.Where(s => s != null)) + " }";
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        protected BroadcastReceiver() { }
        protected BroadcastReceiver(IntPtr handle, JniHandleOwnership transfer) { }
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
    }

    public interface IServiceConnection : IJavaObject
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public interface IDialogInterface : IJavaObject { }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public class ContentResolver : Java.Lang.Object { }

    public interface ISharedPreferences : IJavaObject
    {
        bool GetBoolean(string key, bool defValue);
        float GetFloat(string key, float defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
    }

    /// <summary>SharedPreferences kept as Android keeps them: shared_prefs/NAME.xml under the host's data folder.</summary>
    internal sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> _open = new Dictionary<string, SharedPreferences>();
        readonly Dictionary<string, object> _map = new Dictionary<string, object>();

        internal static SharedPreferences Get(string name)
        {
            lock (_open)
            {
                if (!_open.TryGetValue(name, out var p)) _open[name] = p = new SharedPreferences(Path.Combine(HostSettings.Data("shared_prefs"), name + ".xml"));
                return p;
            }
        }

        SharedPreferences(string file)
        {
            if (!File.Exists(file)) return;
            foreach (var e in XDocument.Load(file).Root.Elements())
            {
                string key = (string)e.Attribute("name"), v = (string)e.Attribute("value");
                switch (e.Name.LocalName)
                {
                    case "boolean": _map[key] = bool.Parse(v); break;
                    case "int": _map[key] = int.Parse(v); break;
                    case "long": _map[key] = long.Parse(v); break;
                    case "float": _map[key] = float.Parse(v, System.Globalization.CultureInfo.InvariantCulture); break;
                    default: _map[key] = e.Value; break;
                }
            }
        }

        T Get<T>(string key, T def) { lock (_map) return _map.TryGetValue(key, out var v) ? (T)v : def; }
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
        public float GetFloat(string key, float defValue) => Get(key, defValue);
        public int GetInt(string key, int defValue) => Get(key, defValue);
        public long GetLong(string key, long defValue) => Get(key, defValue);
    }

    /// <summary>Starts and binds the app's services on the UI thread, as Android does.</summary>
    internal static class ServiceRunner
    {
        static int _startId;
        static readonly List<Tuple<IServiceConnection, Type>> _bound = new List<Tuple<IServiceConnection, Type>>();

        static Service Ensure(Type t, out bool created)
        {
            lock (Host._services)
            {
                created = false;
                if (Host._services.TryGetValue(t, out var s)) return s;
                s = (Service)Activator.CreateInstance(t);
                Host._services[t] = s;
                created = true;
                return s;
            }
        }

        internal static ComponentName Start(Intent intent)
        {
            var t = intent.ComponentType ?? throw new Java.Lang.IllegalArgumentException("Service Intent must be explicit: " + intent);
            Host.Post(() =>
            {
                var s = Ensure(t, out var created);
                if (created) s.OnCreate();
                s.OnStartCommand(intent, 0, System.Threading.Interlocked.Increment(ref _startId));
            });
            return new ComponentName(Host.Application, t);
        }

        internal static bool Bind(Intent intent, IServiceConnection conn, Bind flags)
        {
            var t = intent.ComponentType;
            if (t == null) return false;
            lock (_bound) _bound.Add(Tuple.Create(conn, t));
            Host.Post(() =>
            {
                Service s;
                lock (Host._services) Host._services.TryGetValue(t, out s);
                if (s == null)
                {
                    if ((flags & Content.Bind.AutoCreate) == 0) return;
                    s = Ensure(t, out var created);
                    if (created) s.OnCreate();
                }
                var binder = s.OnBind(intent);
                lock (_bound) if (!_bound.Any(b => b.Item1 == conn)) return;
                if (binder != null) conn.OnServiceConnected(new ComponentName(Host.Application, t), binder);
            });
            return true;
        }

        internal static void Unbind(IServiceConnection conn)
        {
            // A connection that is not bound is ignored here, where Android throws
            // IllegalArgumentException, and the service is never told of the unbind or destroyed.
            lock (_bound) _bound.RemoveAll(b => b.Item1 == conn);
        }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
    public enum ScreenOrientation { Unspecified = -1, SensorLandscape = 6 }
    [Flags] public enum PackageInfoFlags { MatchDefaultOnly = 0x10000 }
    public class ResolveInfo : Java.Lang.Object { }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName;
        public string VersionName;
        public int VersionCode;
        public ApplicationInfo ApplicationInfo;
    }

    public class ApplicationInfo : Java.Lang.Object
    {
        public string PackageName;
        public string SourceDir;
        public string DataDir;
    }

    /// <summary>Package facts: the app's own come from its AndroidManifest.xml beside the program (or its assembly), others from the host's list.</summary>
    public class PackageManager : Java.Lang.Object
    {
        public class NameNotFoundException : Java.Lang.Exception { public NameNotFoundException(string m) : base(m) { } }

        static XElement _manifest;
        static XElement Manifest
        {
            get
            {
                if (_manifest != null) return _manifest;
                var f = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "AndroidManifest.xml", SearchOption.AllDirectories).FirstOrDefault();
                return _manifest = f != null ? XDocument.Load(f).Root : new XElement("manifest");
            }
        }
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        static Assembly AppAssembly => Host.AppAssemblies.FirstOrDefault();

        internal static string OwnPackage => HostSettings.PackageName ?? (string)Manifest.Attribute("package") ?? AppAssembly?.GetName().Name.ToLowerInvariant();
        static string OwnVersionName => HostSettings.VersionName ?? (string)Manifest.Attribute(A + "versionName") ?? AppAssembly?.GetName().Version.ToString();
        static int OwnVersionCode => HostSettings.VersionCode != 0 ? HostSettings.VersionCode : (int?)Manifest.Attribute(A + "versionCode") ?? 0;

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName == OwnPackage)
                return new PackageInfo { PackageName = packageName, VersionName = OwnVersionName, VersionCode = OwnVersionCode, ApplicationInfo = GetApplicationInfo(packageName, 0) };
            if (packageName != null && HostSettings.InstalledPackages.TryGetValue(packageName, out var v))
                return new PackageInfo { PackageName = packageName, VersionName = v, ApplicationInfo = new ApplicationInfo { PackageName = packageName } };
            throw new NameNotFoundException(packageName);
        }

        public ApplicationInfo GetApplicationInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName == OwnPackage)
                return new ApplicationInfo { PackageName = packageName, SourceDir = AppAssembly?.Location, DataDir = HostSettings.DataFolder };
            if (packageName != null && HostSettings.InstalledPackages.ContainsKey(packageName)) return new ApplicationInfo { PackageName = packageName };
            throw new NameNotFoundException(packageName);
        }

        /// <summary>The camera is the host's operator (Host.Requests), present while HostSettings.HasCamera.</summary>
        public IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags)
        {
            // Only an image-capture intent can match in this stub, while Android resolves any
            // intent against the installed activities.
            var found = new List<ResolveInfo>();
            if (intent.Action == Android.Provider.MediaStore.ActionImageCapture && HostSettings.HasCamera) found.Add(new ResolveInfo());
            return found;
        }

        public Intent GetLaunchIntentForPackage(string packageName)
        {
            if (packageName == OwnPackage)
            {
                var main = Host.AppTypes.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                return main == null ? null : new Intent(Host.Application, main).SetAction(Intent.ActionMain);
            }
            if (packageName == null || !HostSettings.InstalledPackages.ContainsKey(packageName)) return null;
            // Android's launch intent also names the launcher activity and adds NewTask, but this
            // one carries only action, package and category.
            return new Intent(Intent.ActionMain).SetPackage(packageName).AddCategory(Intent.CategoryLauncher);
        }
    }
}

namespace Android.Content.Res
{
    public class AssetManager : Java.Lang.Object { }

    /// <summary>Resources: files under Resources/ of the app's output folder, named by the Resource classes' fields.</summary>
    public class Resources : Java.Lang.Object
    {
        public class NotFoundException : Java.Lang.RuntimeException { public NotFoundException(string m) : base(m) { } }

        internal static readonly Resources System = new Resources();

        public Android.Util.DisplayMetrics DisplayMetrics => new Android.Util.DisplayMetrics
        {
            WidthPixels = HostSettings.WidthPixels, HeightPixels = HostSettings.HeightPixels, Density = HostSettings.Density,
            ScaledDensity = HostSettings.Density, DensityDpi = HostSettings.DensityDpi, Xdpi = HostSettings.DensityDpi, Ydpi = HostSettings.DensityDpi
        };

        string ValueOf(string kind, string resKind, int id)
        {
            var name = Host.ResourceName(resKind, id) ?? throw new NotFoundException("Resource ID #0x" + id.ToString("x"));
            return Host.Value(kind, name) ?? throw new NotFoundException("Resource ID #0x" + id.ToString("x") + " (" + kind + " " + name + ")");
        }

        public Android.Graphics.Color GetColor(int id) => Android.Graphics.Color.ParseColor(ResolveColor(ValueOf("color", "Color", id)));
        internal static string ResolveColor(string v)
        {
            for (int i = 0; i < 5 && v != null && v.StartsWith("@color/"); i++) v = Host.Value("color", v.Substring(7));
            return v ?? throw new NotFoundException("color");
        }
        public Android.Graphics.Drawables.Drawable GetDrawable(int id) => Android.Graphics.Drawables.Drawable.FromResource(id);
        public Stream OpenRawResource(int id) => File.OpenRead(Host.ResourceFile("Raw", id));
    }
}
