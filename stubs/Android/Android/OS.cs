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
        public object Get(string key) => _map.TryGetValue(key, out var v) ? v : null;
        internal void Put(string key, object v) => _map[key] = v;
        public void PutString(string key, string v) => _map[key] = v;
        public void PutInt(string key, int v) => _map[key] = v;
        public void PutLong(string key, long v) => _map[key] = v;
        public void PutBooleanArray(string key, bool[] v) => _map[key] = v;
        public void PutStringArray(string key, string[] v) => _map[key] = v;
        public string GetString(string key) => Get<string>(key, null);
        public int GetInt(string key) => Get(key, 0);
        public int GetInt(string key, int def) => Get(key, def);
        /// <summary>
        /// An int value is widened here. Android's getLong returns 0 for a key holding an int.
        /// </summary>
        public long GetLong(string key) => _map.TryGetValue(key, out var v) && (v is long || v is int) ? Convert.ToInt64(v) : 0L;
        public bool GetBoolean(string key, bool def) => Get(key, def);
        public bool[] GetBooleanArray(string key) => Get<bool[]>(key, null);
        public string[] GetStringArray(string key) => Get<string[]>(key, null);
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
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => HostSettings.SdkInt;
            public static string Release => HostSettings.Release;
        }
    }

    public static class Environment
    {
        public static string DirectoryPictures = "Pictures", DirectoryDownloads = "Download", DirectoryDocuments = "Documents", DirectoryDcim = "DCIM";
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(HostSettings.External);
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(HostSettings.External, type);
    }

    public static class SystemClock
    {
        static readonly Stopwatch _boot = Stopwatch.StartNew();
        public static long ElapsedRealtime() => _boot.ElapsedMilliseconds;
    }

    public static class Process
    {
        /// <summary>
        /// This is a fixed uid, e.g. 10007 for a 7-character package name. Android assigns the uid
        /// at install.
        /// </summary>
        public static int MyUid() => 10000 + (HostSettings.PackageName ?? "").Length;
    }

    public interface IBinder : IJavaObject { }
    public class Binder : Java.Lang.Object, IBinder { }

    public class PowerManager : Java.Lang.Object
    {
        public bool IsPowerSaveMode => HostSettings.PowerSaveMode;
    }

    public enum BatteryPlugged { Ac = 1, Usb = 2, Wireless = 4 }

    public class Message : Java.Lang.Object
    {
        public int What;
        public Handler Target { get; internal set; }
    }

    /// <summary>A thread with a message queue; the main one is the app's only UI thread.</summary>
    public class Looper : Java.Lang.Object
    {
        static Looper _main;
        static readonly object _lock = new object();
        [ThreadStatic] static Looper _mine;
        readonly Queue<Action> _queue = new Queue<Action>();
        int _busy;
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

        void Loop()
        {
            while (true)
            {
                Action a;
                lock (_queue)
                {
                    while (_queue.Count == 0) Monitor.Wait(_queue);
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
        /// <summary>
        /// A thread without a looper falls back to the main one. Android's Handler() throws there
        /// instead.
        /// </summary>
        public Handler() { _looper = Looper.MyLooper() ?? Looper.MainLooper; }
        public virtual void HandleMessage(Message msg) { }
        public virtual void DispatchMessage(Message msg) => HandleMessage(msg);
        public bool SendMessage(Message msg) { msg.Target = this; _looper.Post(() => DispatchMessage(msg)); return true; }
        public bool SendEmptyMessage(int what) => SendMessage(new Message { What = what });
    }
}
