// Stand-in for the Android system around the app (not a Mono.Android type): the one UI thread, the device
// settings the host fills, the resource files, and the registry of the app's activities, services,
// receivers, notifications and alarms that the host (stubs/AndroidHost) drives and prints.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Runtime
{
    /// <summary>Device values; the host fills them. Nothing here is chosen for the app.</summary>
    public static class HostSettings
    {
        public static string DataFolder = Path.Combine(Path.GetTempPath(), "android-host-data");
        public static string ExternalStorageFolder;
        public static string AndroidId = "";
        public static string DeviceId;
        public static string Line1Number;
        public static string SimSerialNumber;
        public static int WidthPixels = 1280, HeightPixels = 800;
        public static float Density = 1f;
        public static int DensityDpi = 160;
        public static string PackageName;
        public static string VersionName;
        public static int VersionCode;
        public static string Product = "";
        public static BuildVersionCodes SdkInt = BuildVersionCodes.M;
        public static string Release = "6.0";
        public static bool GpsEnabled = true, NetworkLocationEnabled = true;
        public static bool PowerSaveMode;
        public static bool HasCamera = true;
        public static bool UsageStatsAllowed;
        public static string TimeZone;
        /// <summary>Other packages on the device: package name to version name.</summary>
        public static Dictionary<string, string> InstalledPackages = new Dictionary<string, string>();
        /// <summary>Settings.System/Secure values by name (a fresh device holds AOSP's defaults).</summary>
        public static Dictionary<string, int> SystemInts = new Dictionary<string, int>
        {
            { "screen_brightness", 102 }, { "screen_brightness_mode", 0 }, { "install_non_market_apps", 0 }, { "screen_off_timeout", 60000 },
        };

        internal static string Data(string sub)
        {
            var d = Path.Combine(DataFolder, sub);
            Directory.CreateDirectory(d);
            return d;
        }
        internal static string External => ExternalStorageFolder ?? Data("sdcard");
    }

    /// <summary>A request the app made that only the person at the device can answer (camera, barcode, call, other apps).</summary>
    public class HostRequest
    {
        public Intent Intent;
        public Activity Caller;
        public int RequestCode = -1;
        public Fragment Fragment;
        public string What;
        public System.Threading.Tasks.TaskCompletionSource<string> Answer;
        /// <summary>Where a camera request wants its picture (MediaStore.ExtraOutput), or null.</summary>
        public string OutputFile => (Intent?.Extras?.Get("output") as Android.Net.Uri)?.Path;
        public override string ToString() => What ?? Intent?.ToString();
    }

    /// <summary>The hub the host drives: UI thread, app components, resources.</summary>
    public static class Host
    {
        // ---------- UI thread ----------
        public static bool IsUiThread => Looper.MainLooper.IsCurrentThread;
        public static void Post(Action a) => Looper.MainLooper.Post(a);
        public static void RunOnUi(Action a) { if (IsUiThread) Run(a); else Post(a); }
        /// <summary>Runs on the UI thread and waits; an exception goes the way an uncaught one on Android goes.</summary>
        public static void Send(Action a) => Looper.MainLooper.Send(a);
        public static T Send<T>(Func<T> f) { T r = default(T); Send(() => { r = f(); }); return r; }
        public static bool WaitIdle(int timeoutMs = 5000) => Looper.MainLooper.WaitIdle(timeoutMs);

        internal static void Run(Action a)
        {
            try { a(); }
            catch (Exception e) { Crash(e); }
        }

        public static Exception CrashException { get; private set; }
        public static event Action<Exception> Crashed;
        internal static void Crash(Exception e)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            if (AndroidEnvironment.RaiseUnhandled(e)) return;
            CrashException = e;
            // Android ends the process after an uncaught exception on the main thread; here the
            // exception is only recorded and reported, and the host keeps running.
            Console.Error.WriteLine("FATAL EXCEPTION: main\n" + e);
            Crashed?.Invoke(e);
        }

        // ---------- messages for the operator ----------
        public static event Action<string> Message;
        internal static void Say(string text) { Message?.Invoke(text); }

        // ---------- the app ----------
        public static List<Assembly> AppAssemblies { get; } = new List<Assembly>();
        public static Application Application { get; internal set; }
        internal static readonly List<Activity> _activities = new List<Activity>();
        public static Activity CurrentActivity { get { lock (_activities) return _activities.LastOrDefault(a => !a.IsFinishing); } }
        internal static readonly Dictionary<Type, Service> _services = new Dictionary<Type, Service>();
        public static IReadOnlyList<Service> Services { get { lock (_services) return _services.Values.ToList(); } }
        internal static readonly SortedDictionary<int, Notification> _notifications = new SortedDictionary<int, Notification>();
        public static IDictionary<int, Notification> Notifications { get { lock (_notifications) return new SortedDictionary<int, Notification>(_notifications); } }
        internal static readonly List<AlarmManager.Alarm> _alarms = new List<AlarmManager.Alarm>();
        internal static readonly List<HostRequest> _requests = new List<HostRequest>();
        public static IReadOnlyList<HostRequest> Requests { get { lock (_requests) return _requests.ToList(); } }

        /// <summary>Android's start: the [Application] class, BOOT_COMPLETED to the receivers that ask for it, then the MainLauncher activity.</summary>
        public static void Start(Assembly app)
        {
            UseApp(app);
            ResourceIdManager.UpdateIdValues(); // before any thread touches a Resource class: their type initialisers wait on it
            Send(() =>
            {
                CreateApplication();
                // Android sends BOOT_COMPLETED only when the device boots, but this stub sends it
                // on every start, so boot receivers run at each launch.
                SendBroadcast(new Intent(Intent.ActionBootCompleted));
            });
            WaitIdle();
            Send(() =>
            {
                var main = TypesWith<ActivityAttribute>().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>().MainLauncher)
                    ?? throw new InvalidOperationException("no MainLauncher activity");
                var intent = new Intent(Application, main).SetAction(Intent.ActionMain).AddFlags(ActivityFlags.NewTask);
                Application.StartActivity(intent);
            });
            WaitIdle();
        }

        public static void UseApp(Assembly app)
        {
            if (!AppAssemblies.Contains(app)) AppAssemblies.Add(app);
            foreach (var r in app.GetReferencedAssemblies())
            {
                try
                {
                    var a = Assembly.Load(r);
                    if (!AppAssemblies.Contains(a) && a.GetReferencedAssemblies().Any(n => n.Name == "Mono.Android")) AppAssemblies.Add(a);
                }
                catch (Exception) { }
            }
        }

        public static IEnumerable<Type> AppTypes => AppAssemblies.SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } });
        internal static IEnumerable<Type> TypesWith<TA>() where TA : Attribute => AppTypes.Where(t => t.GetCustomAttribute<TA>() != null);

        public static void CreateApplication()
        {
            if (Application != null) return;
            var type = TypesWith<ApplicationAttribute>().FirstOrDefault(t => typeof(Application).IsAssignableFrom(t)) ?? typeof(Application);
            var ctor = type.GetConstructor(new[] { typeof(IntPtr), typeof(JniHandleOwnership) });
            Application = (Application)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero, JniHandleOwnership.DoNotTransfer }) : Activator.CreateInstance(type));
            Application.OnCreate();
        }

        /// <summary>Delivers a broadcast to the app's [BroadcastReceiver] classes whose [IntentFilter] names the action.</summary>
        public static void SendBroadcast(Intent intent)
        {
            var ctx = Application;
            foreach (var t in TypesWith<BroadcastReceiverAttribute>())
            {
                bool explicitTarget = intent.ComponentType == t;
                bool filtered = t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action));
                if (!explicitTarget && !filtered) continue;
                // A receiver marked disabled still gets an intent that names its class. On Android
                // a disabled component is never instantiated, even for an explicit intent.
                if (!t.GetCustomAttribute<BroadcastReceiverAttribute>().Enabled && !explicitTarget) continue;
                Post(() =>
                {
                    var r = (BroadcastReceiver)Activator.CreateInstance(t);
                    r.OnReceive(ctx, intent);
                });
            }
        }

        /// <summary>Back key: to the top dialog when one shows (it cancels if cancelable), else to the current activity.</summary>
        public static void Back() => Send(() =>
        {
            var a = CurrentActivity;
            var d = a?.Dialogs.LastOrDefault(x => x.IsShowing);
            if (d != null) d.OnBackPressed(); else a?.OnBackPressed();
        });

        /// <summary>Answers a request (camera, scanner, other app): result and data go back to the caller.</summary>
        public static void Answer(HostRequest req, Result result, Intent data, string text = null)
        {
            lock (_requests) _requests.Remove(req);
            // The security settings screen: its person turns "Unknown sources" on ("answer N on") or leaves it.
            if (req.Intent?.Action == Android.Provider.Settings.ActionSecuritySettings && result == Result.Ok && text == "on")
                lock (HostSettings.SystemInts) HostSettings.SystemInts[Android.Provider.Settings.Secure.InstallNonMarketApps] = 1;
            if (req.Answer != null) { req.Answer.TrySetResult(result == Result.Ok ? text : null); return; }
            if (req.Caller != null && req.RequestCode >= 0)
                Send(() => req.Caller.DeliverResult(req.RequestCode, result, data, req.Fragment));
        }

        internal static HostRequest Ask(HostRequest r)
        {
            lock (_requests) _requests.Add(r);
            Say("request: " + r);
            return r;
        }

        // ---------- resources ----------
        public static string ResourcesFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
        public static string AssetsFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");

        static readonly ConcurrentDictionary<string, Dictionary<int, string>> _names = new ConcurrentDictionary<string, Dictionary<int, string>>();
        static readonly ConcurrentDictionary<string, Dictionary<string, int>> _ids = new ConcurrentDictionary<string, Dictionary<string, int>>();
        static int _nextId = 0x7f200000;

        static IEnumerable<Type> ResourceClasses(string kind)
        {
            ResourceIdManager.UpdateIdValues();
            var app = ResourceIdManager.ApplicationResourceType;
            var all = new List<Type>();
            if (app != null) all.Add(app);
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic || asm == typeof(Host).Assembly) continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                all.AddRange(types.Where(t => t.Name == "Resource" && t.IsClass && !t.IsNested && t != app && !t.FullName.StartsWith("ZXing")));
            }
            return all.Select(t => t.GetNestedType(kind)).Where(t => t != null);
        }

        static Dictionary<int, string> Names(string kind) => ResourceIdManager.ApplicationResourceType == null ? BuildNames(kind) : _names.GetOrAdd(kind, BuildNames);
        static Dictionary<int, string> BuildNames(string k)
        {
            var d = new Dictionary<int, string>();
            foreach (var t in ResourceClasses(k))
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                {
                    int v = (int)f.GetValue(null);
                    if (!d.ContainsKey(v)) d[v] = f.Name;
                }
            return d;
        }

        static Dictionary<string, int> Ids(string kind) => ResourceIdManager.ApplicationResourceType == null ? BuildIds(kind) : _ids.GetOrAdd(kind, BuildIds);
        static Dictionary<string, int> BuildIds(string k)
        {
            var d = new Dictionary<string, int>();
            foreach (var t in ResourceClasses(k))
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                    if (!d.ContainsKey(f.Name)) d[f.Name] = (int)f.GetValue(null);
            return d;
        }

        static readonly Dictionary<int, string> AndroidIds = new Dictionary<int, string>
        {
            { Android.Resource.Id.Content, "content" }, { Android.Resource.Id.Home, "home" }, { Android.Resource.Id.Button1, "button1" },
            { Android.Resource.Id.Button2, "button2" }, { Android.Resource.Id.Text1, "text1" }, { Android.Resource.Id.Title, "title" },
        };

        /// <summary>The Resource field name of an id of a kind (Layout, Menu, Drawable, Color, Animation, Raw, Id, Style), or null.</summary>
        public static string ResourceName(string kind, int id)
        {
            if (kind == "Id" && AndroidIds.TryGetValue(id, out var an)) return an;
            lock (_ids)
                if (Names(kind).TryGetValue(id, out var n)) return n;
            return null;
        }

        /// <summary>The id of a name; an "@+id/" name the Resource classes lack gets a fresh id, as aapt would give it.</summary>
        public static int ResourceId(string kind, string name, bool create)
        {
            lock (_ids)
            {
                var ids = Ids(kind);
                if (ids.TryGetValue(name, out var v)) return v;
                if (kind == "Id") { var a = AndroidIds.FirstOrDefault(p => p.Value == name); if (a.Value != null) return a.Key; }
                if (!create) return 0;
                v = Interlocked.Increment(ref _nextId);
                ids[name] = v;
                Names(kind)[v] = name;
                return v;
            }
        }

        static readonly Dictionary<string, string[]> Folders = new Dictionary<string, string[]>
        {
            { "Layout", new[] { "layout", ".xml" } }, { "Menu", new[] { "menu", ".xml" } }, { "Drawable", new[] { "drawable", ".png" } },
            { "Animation", new[] { "anim", ".xml" } }, { "Raw", new[] { "raw", "" } },
        };

        /// <summary>The file of a resource under Resources/; Resources.NotFoundException when it is missing, as on Android.</summary>
        public static string ResourceFile(string kind, int id)
        {
            var name = ResourceName(kind, id);
            if (name == null) throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x") + " (" + kind + ")");
            var f = Folders[kind];
            var dir = Path.Combine(ResourcesFolder, f[0]);
            var path = Path.Combine(dir, name + f[1]);
            if (File.Exists(path)) return path;
            if (f[1] == "" && Directory.Exists(dir))
            {
                var any = Directory.GetFiles(dir, name + ".*").FirstOrDefault();
                if (any != null) return any;
            }
            if (kind == "Drawable" && Directory.Exists(dir))
            {
                var any = Directory.GetFiles(dir, name + ".*").FirstOrDefault();
                if (any != null) return any;
            }
            throw new Android.Content.Res.Resources.NotFoundException("File res/" + f[0] + "/" + name + f[1] + " from resource ID #0x" + id.ToString("x"));
        }

        static Dictionary<string, string> _values;
        /// <summary>A named value from Resources/values/*.xml (color, string, dimen...): kind is the element name.</summary>
        public static string Value(string kind, string name)
        {
            if (_values == null)
            {
                var d = new Dictionary<string, string>();
                // Only the unqualified values folder is read, so qualified folders (by language,
                // density and so on) are ignored, while Android picks one by device configuration.
                var dir = Path.Combine(ResourcesFolder, "values");
                if (Directory.Exists(dir))
                    foreach (var file in Directory.GetFiles(dir, "*.xml"))
                        foreach (var e in XDocument.Load(file).Root.Elements())
                        {
                            var n = (string)e.Attribute("name");
                            // A name defined twice takes the value from whichever file loads last,
                            // while the Android build rejects duplicate resources.
                            if (n != null) d[e.Name.LocalName + "/" + n] = e.Value.Trim();
                        }
                _values = d;
            }
            return _values.TryGetValue(kind + "/" + name, out var v) ? v : null;
        }
    }
}
