// Stand-in for Android.OS (Mono.Android): Bundle, Build, Environment, the UI thread's Looper/Handler/Message,
// binders, PowerManager and Process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Android.Runtime;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> _map = new Dictionary<string, object>();
        public Bundle() { }
        public Bundle(Bundle b) { if (b != null) foreach (var p in b._map) _map[p.Key] = p.Value; }
        T Get<T>(string key, T def) => _map.TryGetValue(key, out var v) && v is T t ? t : def;
        public bool ContainsKey(string key) => _map.ContainsKey(key);
        public ICollection<string> KeySet() => _map.Keys.ToList();
        public bool IsEmpty => _map.Count == 0;
        public int Size() => _map.Count;
        public void Remove(string key) => _map.Remove(key);
        public void Clear() => _map.Clear();
        public object Get(string key) => _map.TryGetValue(key, out var v) ? v : null;
        internal void Put(string key, object v) => _map[key] = v;
        public void PutAll(Bundle b) { foreach (var p in b._map) _map[p.Key] = p.Value; }
        public void PutString(string key, string v) => _map[key] = v;
        public void PutInt(string key, int v) => _map[key] = v;
        public void PutLong(string key, long v) => _map[key] = v;
        public void PutBoolean(string key, bool v) => _map[key] = v;
        public void PutFloat(string key, float v) => _map[key] = v;
        public void PutDouble(string key, double v) => _map[key] = v;
        public void PutBooleanArray(string key, bool[] v) => _map[key] = v;
        public void PutStringArray(string key, string[] v) => _map[key] = v;
        public void PutIntArray(string key, int[] v) => _map[key] = v;
        public void PutByteArray(string key, byte[] v) => _map[key] = v;
        public void PutBundle(string key, Bundle v) => _map[key] = v;
        public string GetString(string key) => Get<string>(key, null);
        public string GetString(string key, string def) => Get(key, def);
        public int GetInt(string key) => Get(key, 0);
        public int GetInt(string key, int def) => Get(key, def);
        public long GetLong(string key) => _map.TryGetValue(key, out var v) && (v is long || v is int) ? Convert.ToInt64(v) : 0L;
        public long GetLong(string key, long def) => _map.TryGetValue(key, out var v) && (v is long || v is int) ? Convert.ToInt64(v) : def;
        public bool GetBoolean(string key) => Get(key, false);
        public bool GetBoolean(string key, bool def) => Get(key, def);
        public float GetFloat(string key) => Get(key, 0f);
        public float GetFloat(string key, float def) => Get(key, def);
        public double GetDouble(string key) => Get(key, 0d);
        public double GetDouble(string key, double def) => Get(key, def);
        public bool[] GetBooleanArray(string key) => Get<bool[]>(key, null);
        public string[] GetStringArray(string key) => Get<string[]>(key, null);
        public int[] GetIntArray(string key) => Get<int[]>(key, null);
        public byte[] GetByteArray(string key) => Get<byte[]>(key, null);
        public Bundle GetBundle(string key) => Get<Bundle>(key, null);
        public override string ToString() => "Bundle[" + string.Join(", ", _map.Select(p => p.Key + "=" + p.Value)) + "]";
    }

    public enum BuildVersionCodes
    {
        Base = 1, IceCreamSandwich = 14, IceCreamSandwichMr1 = 15, JellyBean = 16, JellyBeanMr1 = 17, JellyBeanMr2 = 18,
        Kitkat = 19, KitkatWatch = 20, Lollipop = 21, LollipopMr1 = 22, M = 23, N = 24, NMr1 = 25, O = 26, OMr1 = 27, P = 28
    }

    public static class Build
    {
        public static string Product => HostSettings.Product;
        public static string Model => HostSettings.Product;
        public static string Manufacturer => "";
        public static string Serial => HostSettings.SimSerialNumber;
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => HostSettings.SdkInt;
            public static string Release => HostSettings.Release;
            public static string Sdk => ((int)HostSettings.SdkInt).ToString();
        }
    }

    public static class Environment
    {
        public static string DirectoryPictures = "Pictures", DirectoryDownloads = "Download", DirectoryDocuments = "Documents", DirectoryDcim = "DCIM";
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(HostSettings.External);
        public static Java.IO.File DataDirectory => new Java.IO.File(HostSettings.DataFolder);
        public static string ExternalStorageState => "mounted";
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(HostSettings.External, type);
    }

    public static class SystemClock
    {
        static readonly Stopwatch _boot = Stopwatch.StartNew();
        public static long ElapsedRealtime() => _boot.ElapsedMilliseconds;
        public static long UptimeMillis() => _boot.ElapsedMilliseconds;
    }

    public static class Process
    {
        public static int MyUid() => 10000 + (HostSettings.PackageName ?? "").Length;
        public static int MyPid() => System.Diagnostics.Process.GetCurrentProcess().Id;
    }

    public interface IBinder : IJavaObject { }
    public class Binder : Java.Lang.Object, IBinder { }

    public class PowerManager : Java.Lang.Object
    {
        public bool IsPowerSaveMode => HostSettings.PowerSaveMode;
        public bool IsInteractive => true;
        public bool IsScreenOn => true;
    }

    public enum BatteryPlugged { Ac = 1, Usb = 2, Wireless = 4 }
    public enum BatteryStatus { Unknown = 1, Charging = 2, Discharging = 3, NotCharging = 4, Full = 5 }

    public class Message : Java.Lang.Object
    {
        public int What;
        public int Arg1, Arg2;
        public Java.Lang.Object Obj;
        public Handler Target { get; internal set; }
        internal Action Callback;
        public static Message Obtain() => new Message();
    }

    /// <summary>A thread with a message queue; the main one is the app's only UI thread.</summary>
    public class Looper : Java.Lang.Object
    {
        static Looper _main;
        static readonly object _lock = new object();
        [ThreadStatic] static Looper _mine;
        readonly Queue<Action> _queue = new Queue<Action>();
        int _busy;
        bool _quit;
        public Thread Thread { get; private set; }
        public SynchronizationContext SynchronizationContext { get; private set; }

        public static Looper MainLooper
        {
            get
            {
                lock (_lock)
                {
                    if (_main == null)
                    {
                        var l = new Looper();
                        var ready = new ManualResetEventSlim();
                        var t = new Thread(() => { Prepare(l); ready.Set(); l.Loop(); }) { Name = "main", IsBackground = true };
                        t.Start();
                        ready.Wait();
                        _main = l;
                    }
                    return _main;
                }
            }
        }

        static void Prepare(Looper l)
        {
            l.Thread = Thread.CurrentThread;
            _mine = l;
            l.SynchronizationContext = new UiSynchronizationContext(l);
            SynchronizationContext.SetSynchronizationContext(l.SynchronizationContext);
        }

        public static Looper MyLooper() => _mine;
        public bool IsCurrentThread => Thread.CurrentThread == Thread;

        public void Post(Action a)
        {
            lock (_queue) { _queue.Enqueue(a); Monitor.PulseAll(_queue); }
        }

        public void PostDelayed(Action a, long ms)
        {
            if (ms <= 0) { Post(a); return; }
            Timer t = null;
            t = new Timer(_ => { Post(a); t.Dispose(); }, null, ms, Timeout.Infinite);
        }

        /// <summary>Runs a on this thread and waits for it (inline when already on it).</summary>
        public void Send(Action a)
        {
            if (IsCurrentThread) { Host.Run(a); return; }
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { Host.Run(a); } finally { done.Set(); } });
                done.Wait();
            }
        }

        /// <summary>Waits until the queue is empty and nothing runs.</summary>
        public bool WaitIdle(int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_queue)
            {
                while (_queue.Count > 0 || _busy > 0)
                {
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return false;
                    Monitor.Wait(_queue, left);
                }
            }
            return true;
        }

        public void Quit() { lock (_queue) { _quit = true; Monitor.PulseAll(_queue); } }

        void Loop()
        {
            while (true)
            {
                Action a;
                lock (_queue)
                {
                    while (_queue.Count == 0 && !_quit) Monitor.Wait(_queue);
                    if (_quit) return;
                    a = _queue.Dequeue();
                    _busy++;
                }
                Host.Run(a);
                lock (_queue) { _busy--; Monitor.PulseAll(_queue); }
            }
        }

        sealed class UiSynchronizationContext : SynchronizationContext
        {
            readonly Looper _l;
            public UiSynchronizationContext(Looper l) { _l = l; }
            public override void Post(SendOrPostCallback d, object state) => _l.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => _l.Send(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper _looper;
        readonly Action<Message> _callback;
        public Handler() { _looper = Looper.MyLooper() ?? Looper.MainLooper; }
        public Handler(Looper looper) { _looper = looper; }
        public Handler(Action<Message> handler) : this() { _callback = handler; }
        public Looper Looper => _looper;
        public virtual void HandleMessage(Message msg) { _callback?.Invoke(msg); }
        public virtual void DispatchMessage(Message msg) { if (msg.Callback != null) msg.Callback(); else HandleMessage(msg); }
        public bool SendMessage(Message msg) { msg.Target = this; _looper.Post(() => DispatchMessage(msg)); return true; }
        public bool SendEmptyMessage(int what) => SendMessage(new Message { What = what });
        public bool SendMessageDelayed(Message msg, long ms) { msg.Target = this; _looper.PostDelayed(() => DispatchMessage(msg), ms); return true; }
        public bool SendEmptyMessageDelayed(int what, long ms) => SendMessageDelayed(new Message { What = what }, ms);
        public bool Post(Action a) { _looper.Post(a); return true; }
        public bool PostDelayed(Action a, long ms) { _looper.PostDelayed(a, ms); return true; }
        public Message ObtainMessage(int what) => new Message { What = what, Target = this };
    }
}
