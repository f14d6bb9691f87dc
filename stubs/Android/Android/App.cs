// Stand-in for Android.App (Mono.Android): Application, Activity (lifecycle, results, options menu, window),
// Fragment/FragmentManager/FragmentTransaction with a back stack and child managers, DialogFragment and dialogs,
// Service, notifications, PendingIntent, AlarmManager and AppOpsManager. All of it runs on the one UI thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }
    [Flags] public enum PopBackStackFlags { None = 0, NoFlags = 0, Inclusive = 1 }
    public enum StartCommandResult { Sticky = 1 }
    [Flags] public enum StartCommandFlags { }
    [Flags] public enum PendingIntentFlags { UpdateCurrent = 0x08000000 }
    public enum AlarmType { ElapsedRealtimeWakeup = 2, ElapsedRealtime = 3 }
    [Flags] public enum NotificationFlags { AutoCancel = 16, NoClear = 32 }
    public enum AppOpsManagerMode { Allowed = 0, Default = 3 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Theme { get; set; }
        public bool NoHistory { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; } = ScreenOrientation.Unspecified;
        public SoftInput WindowSoftInputMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
    }

    public class Application : ContextWrapper
    {
        public Application() { }
        public Application(IntPtr javaReference, JniHandleOwnership transfer) { }
        public virtual void OnCreate() { }
        public override Context ApplicationContext => this;
    }

    // ------------------------------------------------------------------ Activity
    public class Activity : ContextThemeWrapper
    {
        internal enum State { Initial, Created, Started, Resumed, Paused, Stopped, Destroyed }
        internal State _state;
        internal Activity _resultTo;
        internal int _requestCode = -1;
        internal Fragment _resultFragment;
        Result _resultCode = Result.Canceled;
        Intent _resultData;
        ActionBar _actionBar;
        Menu _menu;
        internal readonly List<Dialog> _dialogs = new List<Dialog>();

        public Activity()
        {
            FragmentManager = new FragmentManager(this, null);
            Window = new Window(this);
        }

        public Intent Intent { get; set; }
        public Application Application => Host.Application;
        public override Context ApplicationContext => Host.Application;
        public FragmentManager FragmentManager { get; }
        public Window Window { get; }
        public ActionBar ActionBar => _actionBar ?? (_actionBar = new ActionBar(this));
        public LayoutInflater LayoutInflater => new LayoutInflater(this);
        public MenuInflater MenuInflater => new MenuInflater(this);
        public bool IsFinishing { get; private set; }
        public bool IsDestroyed => _state == State.Destroyed;
        public string Title { get => ActionBar.Title; set => ActionBar.Title = value; }
        public bool ProgressBarIndeterminateVisible { get; private set; }
        public IReadOnlyList<Dialog> Dialogs => _dialogs.ToList();
        public Menu OptionsMenu => _menu;

        // lifecycle callbacks
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnPostCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPostResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnSaveInstanceState(Bundle outState) { }
        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
        public virtual void OnBackPressed() { if (!FragmentManager.PopBackStackImmediate()) Finish(); }
        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual bool OnMenuItemSelected(int featureId, IMenuItem item) => OnOptionsItemSelected(item) || FragmentManager.DispatchOptionsItemSelected(item);
        public virtual void OnWindowFocusChanged(bool hasFocus) { }
        public virtual void OnAttachFragment(Fragment fragment) { }

        public override void SetTheme(int resid) => base.SetTheme(resid);
        public bool RequestWindowFeature(WindowFeatures featureId) => Window.RequestFeature(featureId);
        public void SetProgressBarIndeterminateVisibility(bool visible) => ProgressBarIndeterminateVisible = visible;
        public void SetContentView(int layoutResID) => Window.SetContentView(layoutResID);
        public View FindViewById(int id) => Window.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => Window.FindViewById<T>(id);

        /// <summary>Runs the action now when on the UI thread, else queues it there.</summary>
        public void RunOnUiThread(Action action) => Host.RunOnUi(action);
        public void SetResult(Result resultCode, Intent data) { _resultCode = resultCode; _resultData = data; }
        public void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            Host.Post(() => ActivityStarter.Remove(this, true));
        }
        public void Recreate() => Host.Post(() => ActivityStarter.Recreate(this));
        public void InvalidateOptionsMenu() => Host.Post(() => { if (!IsDestroyed) BuildMenu(); });

        public void StartActivityForResult(Intent intent, int requestCode) => ActivityStarter.Start(this, intent, requestCode, null);
        public override void StartActivity(Intent intent) => ActivityStarter.Start(this, intent, -1, null);
        internal void StartFromFragment(Fragment f, Intent intent, int requestCode) => ActivityStarter.Start(this, intent, requestCode, f);

        // ----- used by the stand-in and the host -----
        internal void DeliverResult(int requestCode, Result result, Intent data, Fragment f = null)
        {
            if (f != null) f.OnActivityResult(requestCode, result, data);
            else OnActivityResult(requestCode, result, data);
        }
        internal Result ResultCode => _resultCode;
        internal Intent ResultData => _resultData;

        internal void PerformCreate(Bundle b)
        {
            var attr = GetType().GetCustomAttribute<ActivityAttribute>();
            if (attr != null) { Window.SetSoftInputMode(attr.WindowSoftInputMode); if (ActionBar.Title == null) ActionBar.Title = attr.Label; }
            OnCreate(b);
            _state = State.Created;
            OnPostCreate(b);
        }
        internal void PerformStart() { if (_state == State.Stopped) OnRestart(); OnStart(); _state = State.Started; FragmentManager.DispatchState(FragmentManager.ActivityCreated); FragmentManager.DispatchState(FragmentManager.Started); }
        internal void PerformResume()
        {
            OnResume();
            _state = State.Resumed;
            FragmentManager.DispatchState(FragmentManager.Resumed);
            OnPostResume();
            if (_menu == null) BuildMenu();
            OnWindowFocusChanged(true);
        }
        internal void PerformPause() { FragmentManager.DispatchState(FragmentManager.Started); OnPause(); _state = State.Paused; OnWindowFocusChanged(false); }
        internal void PerformStop() { FragmentManager.DispatchState(FragmentManager.ActivityCreated); OnStop(); _state = State.Stopped; }
        internal void PerformDestroy()
        {
            foreach (var d in _dialogs.ToList()) d.DismissQuietly();
            FragmentManager.DispatchState(FragmentManager.Initializing);
            OnDestroy();
            _state = State.Destroyed;
        }
        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);

        void BuildMenu()
        {
            var m = new Menu();
            if (OnCreateOptionsMenu(m)) { FragmentManager.DispatchCreateOptionsMenu(m, MenuInflater); OnPrepareOptionsMenu(m); _menu = m; }
            else _menu = new Menu();
        }

        /// <summary>The host picks a menu item (or the action bar's home, android.R.id.home).</summary>
        public bool SelectMenuItem(IMenuItem item) => OnMenuItemSelected(0, item);
        public bool SelectHome() => SelectMenuItem(new MenuItem(Android.Resource.Id.Home, 0, 0, "home"));
    }

    /// <summary>Android's activity manager, one task: starts, brings forward, finishes and hands back results.</summary>
    internal static class ActivityStarter
    {
        internal static void Start(Context from, Intent intent, int requestCode, Fragment forFragment)
        {
            var caller = from as Activity;
            var t = intent.ComponentType;
            if (t == null || !typeof(Activity).IsAssignableFrom(t))
            {
                Host.Ask(new HostRequest { Intent = intent, Caller = caller, RequestCode = requestCode, Fragment = forFragment, What = "start " + intent });
                return;
            }
            Host.Post(() => Launch(caller, t, intent, requestCode, forFragment));
        }

        static List<Activity> Live() { lock (Host._activities) return Host._activities.Where(a => !a.IsDestroyed).ToList(); }

        static void Launch(Activity caller, Type t, Intent intent, int requestCode, Fragment f)
        {
            var attr = t.GetCustomAttribute<ActivityAttribute>();
            var mode = attr?.LaunchMode ?? LaunchMode.Multiple;
            var flags = intent.Flags;
            var live = Live();
            var top = live.LastOrDefault(a => !a.IsFinishing);

            if ((flags & ActivityFlags.NewTask) != 0 && (flags & ActivityFlags.ClearTask) != 0)
            {
                if (top != null && top._state == Activity.State.Resumed) top.PerformPause();
                foreach (var a in live.AsEnumerable().Reverse()) Destroy(a);
                live.Clear();
                top = null;
            }
            else
            {
                bool singleTop = mode == LaunchMode.SingleTop || (flags & ActivityFlags.SingleTop) != 0;
                if (singleTop && top != null && top.GetType() == t)
                {
                    bool resumed = top._state == Activity.State.Resumed;
                    if (resumed) top.PerformPause();
                    top.PerformNewIntent(intent);
                    if (resumed) top.PerformResume();
                    return;
                }
                var existing = live.LastOrDefault(a => a.GetType() == t && !a.IsFinishing);
                if (existing != null && (mode == LaunchMode.SingleTask || mode == LaunchMode.SingleInstance || (flags & ActivityFlags.ClearTop) != 0))
                {
                    if (top != null && top._state == Activity.State.Resumed) top.PerformPause();
                    foreach (var a in live.Skip(live.IndexOf(existing) + 1).Reverse()) Destroy(a);
                    if (mode != LaunchMode.Multiple || singleTop)
                    {
                        existing.PerformNewIntent(intent);
                        if (existing._state != Activity.State.Started && existing._state != Activity.State.Paused) existing.PerformStart();
                        existing.PerformResume();
                        return;
                    }
                    Destroy(existing);
                    top = Live().LastOrDefault(a => !a.IsFinishing);
                }
            }

            if (top != null && top._state == Activity.State.Resumed) top.PerformPause();
            var act = (Activity)Activator.CreateInstance(t);
            act.Intent = intent;
            if (requestCode >= 0 && caller != null) { act._resultTo = caller; act._requestCode = requestCode; act._resultFragment = f; }
            lock (Host._activities) Host._activities.Add(act);
            act.PerformCreate(null);
            act.PerformStart();
            act.PerformResume();
            if (top != null && !top.IsDestroyed)
            {
                top.PerformStop();
                if (top.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true || (top.Intent != null && (top.Intent.Flags & ActivityFlags.NoHistory) != 0)) top.Finish();
            }
            Host.Say("activity: " + t.Name);
        }

        static void Destroy(Activity a)
        {
            if (a._state == Activity.State.Resumed) a.PerformPause();
            if (a._state == Activity.State.Paused || a._state == Activity.State.Started) a.PerformStop();
            if (!a.IsDestroyed) a.PerformDestroy();
            lock (Host._activities) Host._activities.Remove(a);
        }

        /// <summary>A finished activity leaves; the one below comes back with the result first.</summary>
        internal static void Remove(Activity a, bool deliver)
        {
            if (a.IsDestroyed) return;
            var live = Live();
            bool wasTop = live.LastOrDefault() == a;
            if (a._state == Activity.State.Resumed) a.PerformPause();
            lock (Host._activities) Host._activities.Remove(a);
            var below = Live().LastOrDefault(x => !x.IsFinishing);
            bool bringBack = wasTop && below != null && below._state != Activity.State.Resumed;
            if (bringBack && below._state != Activity.State.Paused) below.PerformStart();
            if (deliver && a._resultTo != null && !a._resultTo.IsDestroyed)
                a._resultTo.DeliverResult(a._requestCode, a.ResultCode, a.ResultData, a._resultFragment);
            if (bringBack) below.PerformResume();
            if (a._state == Activity.State.Paused || a._state == Activity.State.Started) a.PerformStop();
            a.PerformDestroy();
            if (Live().Count == 0) Host.Say("task empty: the app has no activity");
        }

        internal static void Recreate(Activity a)
        {
            if (a.IsDestroyed) return;
            var t = a.GetType();
            var idx = Live().IndexOf(a);
            Destroy(a);
            var n = (Activity)Activator.CreateInstance(t);
            n.Intent = a.Intent; n._resultTo = a._resultTo; n._requestCode = a._requestCode;
            lock (Host._activities) Host._activities.Insert(Math.Min(idx < 0 ? 0 : idx, Host._activities.Count), n);
            // The new instance gets a null bundle, and OnSaveInstanceState is never called here.
            // Android saves the old instance's state and hands that bundle to the new one's
            // OnCreate.
            n.PerformCreate(null);
            n.PerformStart();
            if (Live().LastOrDefault() == n) n.PerformResume();
        }
    }

    public class ActionBar : Java.Lang.Object
    {
        readonly Activity _a;
        internal ActionBar(Activity a) { _a = a; }
        public string Title { get; set; }
        public View CustomView { get; private set; }
        public bool HomeButtonEnabled { get; private set; }
        public bool DisplayHomeAsUp { get; private set; }
        public bool DisplayShowCustom { get; private set; }
        public string LogoName { get; private set; }
        public Drawable Background { get; private set; }
        public void SetHomeButtonEnabled(bool enabled) => HomeButtonEnabled = enabled;
        public void SetDisplayHomeAsUpEnabled(bool b) => DisplayHomeAsUp = b;
        public void SetDisplayShowCustomEnabled(bool b) => DisplayShowCustom = b;
        public void SetLogo(int resId) => LogoName = Host.ResourceName("Drawable", resId);
        public void SetBackgroundDrawable(Drawable d) => Background = d;
        public void SetCustomView(int resId) => SetCustomView(new LayoutInflater(_a).Inflate(resId, _a.Window.ActionBarFrame, false));
        public void SetCustomView(View view) => SetCustomView(view, new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent));
        public void SetCustomView(View view, LayoutParams p)
        {
            _a.Window.ActionBarFrame.RemoveAllViews();
            CustomView = view;
            _a.Window.ActionBarFrame.AddView(view, p);
        }

        public class LayoutParams : ViewGroup.MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }

    // ------------------------------------------------------------------ Fragments
    public class Fragment : Java.Lang.Object
    {
        internal int _state;
        internal bool _added, _hidden, _removing;
        internal int _backStackNesting;
        internal int _containerId;
        internal FragmentManager _childManager;

        public Fragment() { }

        public Activity Activity { get; internal set; }
        public View View { get; internal set; }
        public FragmentManager FragmentManager { get; internal set; }
        public FragmentManager ChildFragmentManager => _childManager ?? (_childManager = new FragmentManager(Activity, this));
        public Fragment ParentFragment { get; internal set; }
        public Android.Content.Res.Resources Resources => Activity?.Resources ?? throw new Java.Lang.IllegalStateException("Fragment " + GetType().Name + " not attached to Activity");
        public Bundle Arguments { get; set; }
        public string Tag { get; internal set; }
        public bool HasOptionsMenu { get; private set; }
        public bool IsResumed => _state >= FragmentManager.Resumed;

        public virtual void OnAttach(Context context) { if (context is Activity a) OnAttach(a); }
        public virtual void OnAttach(Activity activity) { }
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
        public virtual void OnActivityCreated(Bundle savedInstanceState) { }
        public virtual void OnStart() { }
        public virtual void OnResume() { }
        public virtual void OnPause() { }
        public virtual void OnStop() { }
        public virtual void OnDestroyView() { }
        public virtual void OnDestroy() { }
        public virtual void OnDetach() { }
        public virtual void OnHiddenChanged(bool hidden) { }
        public virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) { }
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        /// <summary>
        /// Only the flag is stored. Android also invalidates the options menu when the fragment is
        /// added and not hidden; here that takes an explicit InvalidateOptionsMenu.
        /// </summary>
        public void SetHasOptionsMenu(bool hasMenu) { HasOptionsMenu = hasMenu; }

        public void StartActivity(Intent intent) => (Activity ?? throw new Java.Lang.IllegalStateException("Fragment " + GetType().Name + " not attached to Activity")).StartActivity(intent);
        public void StartActivityForResult(Intent intent, int requestCode) => (Activity ?? throw new Java.Lang.IllegalStateException("Fragment " + GetType().Name + " not attached to Activity")).StartFromFragment(this, intent, requestCode);

        internal virtual LayoutInflater PerformGetLayoutInflater(Bundle b) => new LayoutInflater(Activity);
        internal virtual void AfterActivityCreated() { }
        internal virtual void AfterStart() { }
        internal virtual void BeforeStop() { }
        internal virtual void BeforeDestroyView() { }
        public override string ToString() => GetType().Name + (Tag == null ? "" : "{" + Tag + "}");
    }

    public class FragmentManager : Java.Lang.Object
    {
        internal const int Initializing = 0, Created = 1, ActivityCreated = 2, Started = 3, Resumed = 4;

        public interface IBackStackEntry : IJavaObject { string Name { get; } }

        readonly Activity _activity;
        readonly Fragment _parent;
        readonly List<Fragment> _added = new List<Fragment>();
        readonly List<Fragment> _active = new List<Fragment>();
        readonly List<FragmentTransaction> _backStack = new List<FragmentTransaction>();
        readonly Queue<Func<bool>> _pending = new Queue<Func<bool>>();
        int _state;
        bool _executing, _deferMoves;
        int _nextIndex;

        internal FragmentManager(Activity activity, Fragment parent) { _activity = activity; _parent = parent; _state = parent == null ? Created : Math.Min(parent._state, Resumed); }

        Activity HostActivity => _activity ?? _parent?.Activity;
        public event EventHandler BackStackChanged;
        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);
        public int BackStackEntryCount => _backStack.Count;
        public IBackStackEntry GetBackStackEntryAt(int index) => _backStack[index];
        public Fragment FindFragmentByTag(string tag) => _added.LastOrDefault(f => f.Tag == tag) ?? _active.LastOrDefault(f => f.Tag == tag);
        public Fragment FindFragmentById(int id) => _added.LastOrDefault(f => f._containerId == id) ?? _active.LastOrDefault(f => f._containerId == id);

        internal void Enqueue(Func<bool> op)
        {
            lock (_pending) _pending.Enqueue(op);
            Android.Runtime.Host.Post(() => ExecutePendingTransactions());
        }

        internal int Commit(FragmentTransaction t)
        {
            if (t._committed) throw new Java.Lang.IllegalStateException("commit already called");
            t._committed = true;
            var host = HostActivity;
            if (host == null || host.IsDestroyed) throw new Java.Lang.IllegalStateException("Activity has been destroyed");
            t.Index = t._addToBackStack ? _nextIndex++ : -1;
            Enqueue(() => { Execute(t); return true; });
            return t.Index;
        }

        public bool ExecutePendingTransactions()
        {
            if (_executing) return false;
            bool did = false;
            _executing = true;
            try
            {
                while (true)
                {
                    Func<bool> op;
                    lock (_pending) { if (_pending.Count == 0) break; op = _pending.Dequeue(); }
                    did |= op();
                }
            }
            finally { _executing = false; }
            foreach (var f in _active.ToList()) f._childManager?.ExecutePendingTransactions();
            return did;
        }

        public void PopBackStack() => Enqueue(() => PopTo(null, -1, PopBackStackFlags.None));
        public void PopBackStack(string name, PopBackStackFlags flags) => Enqueue(() => PopTo(name, -1, flags));
        public bool PopBackStackImmediate() { ExecutePendingTransactions(); return PopTo(null, -1, PopBackStackFlags.None); }

        bool PopTo(string name, int id, PopBackStackFlags flags)
        {
            int keep;
            if (name == null && id < 0)
            {
                if (_backStack.Count == 0) return false;
                keep = (flags & PopBackStackFlags.Inclusive) != 0 ? 0 : _backStack.Count - 1;
            }
            else
            {
                int i = _backStack.Count - 1;
                while (i >= 0 && !(name != null ? _backStack[i].Name == name : _backStack[i].Index == id)) i--;
                if (i < 0) return false;
                if ((flags & PopBackStackFlags.Inclusive) != 0)
                {
                    i--;
                    while (i >= 0 && (name != null ? _backStack[i].Name == name : _backStack[i].Index == id)) i--;
                }
                keep = i + 1;
            }
            if (keep >= _backStack.Count) return false;
            // As Android: the popped transactions are reversed together and the fragments move to their states once, so
            // a screen between the first and the last is not made again on the way.
            _deferMoves = true;
            try
            {
                for (int i = _backStack.Count - 1; i >= keep; i--)
                {
                    var t = _backStack[i];
                    _backStack.RemoveAt(i);
                    Reverse(t);
                }
            }
            finally { _deferMoves = false; }
            foreach (var f in _active.OrderBy(f => Target(f) >= f._state).ToList()) MoveToState(f, Target(f));
            BackStackChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        void Execute(FragmentTransaction t)
        {
            foreach (var op in t._ops)
            {
                switch (op.Cmd)
                {
                    case FragmentTransaction.OpCmd.Add:
                        Prepare(op.Fragment, op.ContainerId, op.Tag);
                        if (t._addToBackStack) op.Fragment._backStackNesting++;
                        AddFragment(op.Fragment);
                        break;
                    case FragmentTransaction.OpCmd.Replace:
                        op.Removed = _added.Where(f => f._containerId == op.ContainerId && f != op.Fragment).ToList();
                        foreach (var r in op.Removed) { if (t._addToBackStack) r._backStackNesting++; RemoveFragment(r); }
                        Prepare(op.Fragment, op.ContainerId, op.Tag);
                        if (t._addToBackStack) op.Fragment._backStackNesting++;
                        AddFragment(op.Fragment);
                        break;
                    case FragmentTransaction.OpCmd.Remove:
                        if (t._addToBackStack) op.Fragment._backStackNesting++;
                        RemoveFragment(op.Fragment);
                        break;
                    case FragmentTransaction.OpCmd.Hide: SetHidden(op.Fragment, true); break;
                    case FragmentTransaction.OpCmd.Show: SetHidden(op.Fragment, false); break;
                }
            }
            if (t._addToBackStack) { _backStack.Add(t); BackStackChanged?.Invoke(this, EventArgs.Empty); }
        }

        void Reverse(FragmentTransaction t)
        {
            foreach (var op in Enumerable.Reverse(t._ops))
            {
                switch (op.Cmd)
                {
                    case FragmentTransaction.OpCmd.Add:
                        op.Fragment._backStackNesting--;
                        RemoveFragment(op.Fragment);
                        break;
                    case FragmentTransaction.OpCmd.Replace:
                        op.Fragment._backStackNesting--;
                        RemoveFragment(op.Fragment);
                        foreach (var r in op.Removed) { r._backStackNesting--; AddFragment(r); }
                        break;
                    case FragmentTransaction.OpCmd.Remove:
                        op.Fragment._backStackNesting--;
                        AddFragment(op.Fragment);
                        break;
                    case FragmentTransaction.OpCmd.Hide: SetHidden(op.Fragment, false); break;
                    case FragmentTransaction.OpCmd.Show: SetHidden(op.Fragment, true); break;
                }
            }
        }

        void Prepare(Fragment f, int containerId, string tag)
        {
            if (tag != null) f.Tag = tag;
            if (containerId != 0) f._containerId = containerId;
        }

        void SetHidden(Fragment f, bool hidden)
        {
            if (f._hidden == hidden) return;
            f._hidden = hidden;
            if (f.View != null) f.View.Visibility = hidden ? ViewStates.Gone : ViewStates.Visible;
            f.OnHiddenChanged(hidden);
        }

        void AddFragment(Fragment f)
        {
            if (_added.Contains(f)) throw new Java.Lang.IllegalStateException("Fragment already added: " + f);
            if (!_active.Contains(f)) _active.Add(f);
            _added.Add(f);
            f._added = true;
            f._removing = false;
            if (!_deferMoves) MoveToState(f, _state);
        }

        void RemoveFragment(Fragment f)
        {
            _added.Remove(f);
            f._added = false;
            f._removing = true;
            if (!_deferMoves) MoveToState(f, f._backStackNesting > 0 ? Math.Min(Created, _state) : Initializing);
        }

        int Target(Fragment f) => f._added ? _state : f._backStackNesting > 0 ? Math.Min(Created, _state) : Initializing;

        internal void DispatchState(int state)
        {
            _state = state;
            if (state >= ActivityCreated) ExecutePendingTransactions();
            foreach (var f in _active.ToList()) MoveToState(f, Target(f));
        }

        internal void DispatchCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            foreach (var f in _added.Where(f => f.HasOptionsMenu && !f._hidden)) { f.OnCreateOptionsMenu(menu, inflater); f._childManager?.DispatchCreateOptionsMenu(menu, inflater); }
        }
        internal bool DispatchOptionsItemSelected(IMenuItem item)
        {
            foreach (var f in _added.Where(f => f.HasOptionsMenu && !f._hidden).ToList())
                if (f.OnOptionsItemSelected(item) || (f._childManager?.DispatchOptionsItemSelected(item) ?? false)) return true;
            return false;
        }

        ViewGroup Container(Fragment f)
        {
            if (f._containerId == 0) return null;
            View v = _parent != null ? _parent.View?.FindViewById(f._containerId) : _activity.FindViewById(f._containerId);
            if (v is ViewGroup g) return g;
            var name = Android.Runtime.Host.ResourceName("Id", f._containerId) ?? "unknown";
            throw new Java.Lang.IllegalArgumentException("No view found for id 0x" + f._containerId.ToString("x") + " (" + name + ") for fragment " + f);
        }

        /// <summary>Moves a fragment through its lifecycle, as Android's FragmentManager does.</summary>
        void MoveToState(Fragment f, int target)
        {
            if (f._state < target)
            {
                if (f._state < Created)
                {
                    f.Activity = HostActivity;
                    f.FragmentManager = this;
                    f.ParentFragment = _parent;
                    f.OnAttach((Context)f.Activity);
                    f.Activity.OnAttachFragment(f);
                    f.OnCreate(null);
                    f._state = Created;
                    f._childManager?.DispatchState(Created);
                }
                if (target >= ActivityCreated && f._state < ActivityCreated)
                {
                    var container = Container(f);
                    var inflater = f.PerformGetLayoutInflater(null);
                    f.View = f.OnCreateView(inflater, container, null);
                    if (f.View != null)
                    {
                        if (container != null) container.AddView(f.View);
                        if (f._hidden) f.View.Visibility = ViewStates.Gone;
                        f.OnViewCreated(f.View, null);
                    }
                    f.OnActivityCreated(null);
                    f.AfterActivityCreated();
                    f._state = ActivityCreated;
                    f._childManager?.DispatchState(ActivityCreated);
                }
                if (target >= Started && f._state < Started)
                {
                    f.OnStart();
                    f.AfterStart();
                    f._state = Started;
                    f._childManager?.DispatchState(Started);
                }
                if (target >= Resumed && f._state < Resumed)
                {
                    f.OnResume();
                    f._state = Resumed;
                    f._childManager?.DispatchState(Resumed);
                }
            }
            else if (f._state > target)
            {
                if (f._state >= Resumed && target < Resumed) { f._childManager?.DispatchState(Started); f.OnPause(); f._state = Started; }
                if (f._state >= Started && target < Started) { f._childManager?.DispatchState(ActivityCreated); f.BeforeStop(); f.OnStop(); f._state = ActivityCreated; }
                if (f._state >= ActivityCreated && target < ActivityCreated)
                {
                    f._childManager?.DispatchState(Created);
                    f.BeforeDestroyView();
                    f.OnDestroyView();
                    if (f.View?.Parent is ViewGroup g) g.RemoveView(f.View);
                    f.View = null;
                    f._state = Created;
                }
                if (f._state >= Created && target < Created)
                {
                    f._childManager?.DispatchState(Initializing);
                    f.OnDestroy();
                    f.OnDetach();
                    f._state = Initializing;
                    _active.Remove(f);
                    f.Activity = null;
                    f.FragmentManager = null;
                    f._childManager = null;
                }
            }
        }
    }

    public class FragmentTransaction : Java.Lang.Object, FragmentManager.IBackStackEntry
    {
        internal enum OpCmd { Add, Replace, Remove, Hide, Show }
        internal class Op { public OpCmd Cmd; public Fragment Fragment; public int ContainerId; public string Tag; public List<Fragment> Removed; }
        internal readonly List<Op> _ops = new List<Op>();
        internal bool _addToBackStack, _committed;
        readonly FragmentManager _fm;
        internal FragmentTransaction(FragmentManager fm) { _fm = fm; }

        public string Name { get; private set; }
        internal int Index { get; set; } = -1;

        FragmentTransaction Do(OpCmd cmd, Fragment f, int container, string tag) { _ops.Add(new Op { Cmd = cmd, Fragment = f, ContainerId = container, Tag = tag }); return this; }
        public FragmentTransaction Add(Fragment fragment, string tag) => Do(OpCmd.Add, fragment, 0, tag);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Do(OpCmd.Replace, fragment, containerViewId, null);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag) => Do(OpCmd.Replace, fragment, containerViewId, tag);
        public FragmentTransaction Remove(Fragment fragment) => Do(OpCmd.Remove, fragment, 0, null);
        public FragmentTransaction AddToBackStack(string name) { _addToBackStack = true; Name = name; return this; }
        public int Commit() => _fm.Commit(this);
        /// <summary>
        /// This is the same as Commit here, since Commit never checks for saved state. In Android,
        /// Commit throws once the activity's state is saved, and only this variant allows it.
        /// </summary>
        public int CommitAllowingStateLoss() => _fm.Commit(this);
        public override string ToString() => "BackStackEntry{" + Name + "}";
    }

    // ------------------------------------------------------------------ Dialogs
    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        internal Action<IDialogInterface> _onDismiss, _onCancel;
        bool _cancelable = true;

        public Dialog(Context context) : this(context, 0) { }
        public Dialog(Context context, int themeResId) { Context = context; Window = new Window(context); OwnerActivity = context as Activity; }
        public Context Context { get; }
        public Window Window { get; }
        public Activity OwnerActivity { get; set; }
        public bool IsShowing { get; private set; }
        public bool CanceledOnTouchOutside { get; private set; } = true;
        public string Title { get; private set; }
        public void SetTitle(string title) { Title = title; }
        public void SetCancelable(bool flag) => _cancelable = flag;
        public void SetCanceledOnTouchOutside(bool cancel) => CanceledOnTouchOutside = cancel;
        public void SetContentView(View view) => Window.SetContentView(view);
        public T FindViewById<T>(int id) where T : View => Window.FindViewById<T>(id);
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        bool _created;

        public virtual void Show()
        {
            if (IsShowing) return;
            if (!_created) { _created = true; OnCreate(null); }
            IsShowing = true;
            var owner = OwnerActivity;
            if (owner != null) owner._dialogs.Add(this);
            Android.Runtime.Host.Say("dialog shown");
        }
        public void Hide() { IsShowing = false; OwnerActivity?._dialogs.Remove(this); }
        public virtual void Dismiss()
        {
            if (!IsShowing && OwnerActivity?._dialogs.Contains(this) != true) return;
            Hide();
            _onDismiss?.Invoke(this);
        }
        internal void DismissQuietly() { Hide(); }
        /// <summary>Back key or a tap outside: cancels when cancelable.</summary>
        public virtual void Cancel()
        {
            _onCancel?.Invoke(this);
            Dismiss();
        }
        public virtual void OnBackPressed() { if (_cancelable) Cancel(); }
    }

    public class AlertDialog : Dialog
    {
        internal AlertDialog(Context context) : base(context) { }

        public class Builder : Java.Lang.Object
        {
            readonly Context _ctx;
            string _title, _pos, _neg;
            View _view;
            EventHandler<DialogClickEventArgs> _onPos, _onNeg;
            public Builder(Context context) { _ctx = context; }
            public Builder SetTitle(string title) { _title = title; return this; }
            public Builder SetView(View view) { _view = view; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { _pos = text; _onPos = handler; return this; }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { _neg = text; _onNeg = handler; return this; }

            public AlertDialog Create()
            {
                var d = new AlertDialog(_ctx);
                d.SetTitle(_title);
                var root = new LinearLayout(_ctx) { Orientation = Orientation.Vertical };
                if (_title != null) root.AddView(new TextView(_ctx) { Id = Android.Resource.Id.Title, Text = _title });
                if (_view != null) root.AddView(_view);
                var buttons = new LinearLayout(_ctx);
                void Add(string text, int id, int which, EventHandler<DialogClickEventArgs> h)
                {
                    if (text == null) return;
                    var b = new Button(_ctx) { Id = id, Text = text };
                    b.Click += (s, e) => { h?.Invoke(d, new DialogClickEventArgs(which)); d.Dismiss(); };
                    buttons.AddView(b);
                }
                Add(_pos, Android.Resource.Id.Button1, -1, _onPos);
                Add(_neg, Android.Resource.Id.Button2, -2, _onNeg);
                root.AddView(buttons);
                d.SetContentView(root);
                return d;
            }
        }
    }

    public class DialogFragment : Fragment
    {
        bool _viewDestroyed, _dismissed, _shownByMe;
        public DialogFragment() { }
        public Dialog Dialog { get; private set; }
        public bool Cancelable { get; set; } = true;
        public bool ShowsDialog { get; set; } = true;
        public int Theme { get; private set; }

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Activity, Theme);
        public virtual void OnCancel(IDialogInterface dialog) { }
        public virtual void OnDismiss(IDialogInterface dialog) { if (!_viewDestroyed) DismissInternal(true); }

        public void Show(FragmentManager manager, string tag)
        {
            _dismissed = false; _shownByMe = true;
            manager.BeginTransaction().Add(this, tag).Commit();
        }
        public virtual void Dismiss() => DismissInternal(false);

        void DismissInternal(bool fromListener)
        {
            if (_dismissed) return;
            _dismissed = true;
            _shownByMe = false;
            if (Dialog != null && !fromListener) Dialog.Dismiss();
            _viewDestroyed = true;
            FragmentManager?.BeginTransaction().Remove(this).CommitAllowingStateLoss();
        }

        internal override LayoutInflater PerformGetLayoutInflater(Bundle b)
        {
            if (!ShowsDialog) return base.PerformGetLayoutInflater(b);
            Dialog = OnCreateDialog(b);
            return new LayoutInflater(Dialog?.Context ?? Activity);
        }
        internal override void AfterActivityCreated()
        {
            if (!ShowsDialog || Dialog == null) return;
            if (View != null)
            {
                if (View.Parent != null) throw new Java.Lang.IllegalStateException("DialogFragment can not be attached to a container view");
                Dialog.SetContentView(View);
            }
            Dialog.OwnerActivity = Activity;
            Dialog.SetCancelable(Cancelable);
            Dialog._onCancel = d => OnCancel(d);
            Dialog._onDismiss = d => OnDismiss(d);
        }
        internal override void AfterStart() { if (Dialog != null) { _viewDestroyed = false; Dialog.SetCancelable(Cancelable); Dialog.Show(); } }
        internal override void BeforeStop() { Dialog?.Hide(); }
        internal override void BeforeDestroyView()
        {
            if (Dialog == null) return;
            _viewDestroyed = true;
            Dialog.Dismiss();
            Dialog = null;
        }
    }

    // ------------------------------------------------------------------ Service
    public abstract class Service : ContextWrapper
    {
        protected Service() { }
        protected Service(IntPtr handle, JniHandleOwnership transfer) { }
        public override Context ApplicationContext => Host.Application;
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public abstract IBinder OnBind(Intent intent);
        public virtual void OnDestroy() { }
        public Notification ForegroundNotification { get; private set; }
        public void StartForeground(int id, Notification notification)
        {
            ForegroundNotification = notification;
            ((NotificationManager)GetSystemService(NotificationService)).Notify(id, notification);
            _foregroundId = id;
        }
        int _foregroundId = -1;
        public void StopForeground(bool removeNotification)
        {
            if (removeNotification && _foregroundId >= 0) ((NotificationManager)GetSystemService(NotificationService)).Cancel(_foregroundId);
            ForegroundNotification = null;
        }
    }

    // ------------------------------------------------------------------ Notifications, PendingIntent, alarms
    public class Notification : Java.Lang.Object
    {
        public string ContentTitle { get; internal set; }
        public string ContentText { get; internal set; }
        public string SmallIconName { get; internal set; }
        public int Number { get; internal set; }
        public bool AutoCancel { get; internal set; }
        public PendingIntent ContentIntent { get; set; }
        public Android.Net.Uri Sound { get; set; }
        public int ProgressMax { get; internal set; }
        public int Progress { get; internal set; }
        public bool ProgressIndeterminate { get; internal set; }
        public NotificationFlags Flags { get; set; }
        public override string ToString() => ContentTitle + (string.IsNullOrEmpty(ContentText) ? "" : ": " + ContentText)
            + (Number > 0 ? " (" + Number + ")" : "") + (ProgressMax > 0 || ProgressIndeterminate ? " [" + (ProgressIndeterminate ? "..." : Progress + "/" + ProgressMax) + "]" : "");

        public class Builder : Java.Lang.Object
        {
            readonly Notification _n = new Notification();
            public Builder(Context context) { }
            public Builder SetContentTitle(string title) { _n.ContentTitle = title; return this; }
            public Builder SetContentText(string text) { _n.ContentText = text; return this; }
            public Builder SetSmallIcon(int icon) { _n.SmallIconName = Android.Runtime.Host.ResourceName("Drawable", icon); return this; }
            public Builder SetNumber(int number) { _n.Number = number; return this; }
            /// <summary>
            /// Passing false leaves an already set AutoCancel flag in place, whereas Android clears
            /// it.
            /// </summary>
            public Builder SetAutoCancel(bool auto) { _n.AutoCancel = auto; if (auto) _n.Flags |= NotificationFlags.AutoCancel; return this; }
            public Builder SetContentIntent(PendingIntent intent) { _n.ContentIntent = intent; return this; }
            public Builder SetSound(Android.Net.Uri sound) { _n.Sound = sound; return this; }
            public Builder SetProgress(int max, int progress, bool indeterminate) { _n.ProgressMax = max; _n.Progress = progress; _n.ProgressIndeterminate = indeterminate; return this; }
            public Notification Build() => _n;
            public Notification Notification => _n;
        }
    }

    public class NotificationManager : Java.Lang.Object
    {
        public void Notify(int id, Notification notification)
        {
            lock (Android.Runtime.Host._notifications) Android.Runtime.Host._notifications[id] = notification;
            Android.Runtime.Host.Say("notification " + id + ": " + notification);
        }
        public void Cancel(int id) { lock (Android.Runtime.Host._notifications) Android.Runtime.Host._notifications.Remove(id); }
        public void CancelAll() { lock (Android.Runtime.Host._notifications) Android.Runtime.Host._notifications.Clear(); }

        /// <summary>The host taps a notification: its intent is sent, and it goes if it auto-cancels.</summary>
        public static void Tap(int id)
        {
            Notification n;
            lock (Android.Runtime.Host._notifications) if (!Android.Runtime.Host._notifications.TryGetValue(id, out n)) return;
            if ((n.Flags & NotificationFlags.AutoCancel) != 0) lock (Android.Runtime.Host._notifications) Android.Runtime.Host._notifications.Remove(id);
            n.ContentIntent?.Send();
        }
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        enum Kind { Activity, Broadcast, Service }
        readonly Kind _kind;
        readonly Context _ctx;
        public Intent Intent { get; }
        public int RequestCode { get; }
        PendingIntent(Kind k, Context c, int code, Intent i) { _kind = k; _ctx = c; RequestCode = code; Intent = new Intent(i); }
        /// <summary>
        /// The flags are ignored, and every call makes a new PendingIntent over a copy of the
        /// intent. In Android a matching PendingIntent is reused, and UpdateCurrent replaces its
        /// extras.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, [GeneratedEnum] PendingIntentFlags flags) => new PendingIntent(Kind.Activity, context, requestCode, intent);
        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, [GeneratedEnum] PendingIntentFlags flags) => new PendingIntent(Kind.Broadcast, context, requestCode, intent);
        public void Send()
        {
            var ctx = Android.Runtime.Host.Application ?? _ctx;
            switch (_kind)
            {
                case Kind.Activity: ctx.StartActivity(new Intent(Intent).AddFlags(ActivityFlags.NewTask)); break;
                case Kind.Broadcast: Android.Runtime.Host.SendBroadcast(Intent); break;
                case Kind.Service: ctx.StartService(Intent); break;
            }
        }
        public override string ToString() => _kind + " " + Intent;
    }

    public class AlarmManager : Java.Lang.Object
    {
        public const long IntervalFifteenMinutes = 900000L, IntervalHalfHour = 1800000L, IntervalHour = 3600000L, IntervalHalfDay = 43200000L, IntervalDay = 86400000L;

        /// <summary>A set alarm: it fires its PendingIntent when due (a timer), or when the host fires it.</summary>
        public class Alarm
        {
            public AlarmType Type;
            public long NextMillis;
            public long IntervalMillis;
            public PendingIntent Operation;
            internal System.Threading.Timer Timer;
            public override string ToString() => Type + " every " + IntervalMillis + " ms: " + Operation;
        }

        static long Now(AlarmType t) => t == AlarmType.ElapsedRealtime || t == AlarmType.ElapsedRealtimeWakeup ? SystemClock.ElapsedRealtime() : Java.Lang.JavaSystem.CurrentTimeMillis();

        void Add(AlarmType type, long trigger, long interval, PendingIntent op)
        {
            Cancel(op);
            long delay = Math.Max(0, trigger - Now(type));
            var a = new Alarm { Type = type, NextMillis = SystemClock.ElapsedRealtime() + delay, IntervalMillis = interval, Operation = op };
            a.Timer = new System.Threading.Timer(_ => op.Send(), null, delay, interval > 0 ? interval : System.Threading.Timeout.Infinite);
            lock (Android.Runtime.Host._alarms) Android.Runtime.Host._alarms.Add(a);
        }
        /// <summary>
        /// The alarm fires on a fixed timer at exactly the interval, while Android may defer and
        /// batch inexact alarms.
        /// </summary>
        public void SetInexactRepeating(AlarmType type, long triggerAtMillis, long intervalMillis, PendingIntent operation) => Add(type, triggerAtMillis, intervalMillis, operation);
        public void Cancel(PendingIntent operation)
        {
            lock (Android.Runtime.Host._alarms)
                foreach (var a in Android.Runtime.Host._alarms.Where(a => Same(a.Operation, operation)).ToList()) { a.Timer?.Dispose(); Android.Runtime.Host._alarms.Remove(a); }
        }
        /// <summary>
        /// Alarms match on request code, component and action only. Android's match also compares
        /// data, type, categories, package and the kind of PendingIntent.
        /// </summary>
        static bool Same(PendingIntent a, PendingIntent b) => a.RequestCode == b.RequestCode && a.Intent.ComponentType == b.Intent.ComponentType && a.Intent.Action == b.Intent.Action;

        /// <summary>Sets the device's time zone (the host's setting, kept in its data folder as a device keeps it; the process's zone follows through TZ).</summary>
        public void SetTimeZone(string timeZone)
        {
            HostSettings.TimeZone = timeZone;
            System.IO.File.WriteAllText(System.IO.Path.Combine(HostSettings.DataFolder, "timezone"), timeZone);
            System.Environment.SetEnvironmentVariable("TZ", timeZone);
            TimeZoneInfo.ClearCachedData();
            Android.Runtime.Host.Say("time zone set to " + timeZone);
        }
    }

    public class AppOpsManager : Java.Lang.Object
    {
        public const string OpstrGetUsageStats = "android:get_usage_stats";
        /// <summary>
        /// uid and packageName are ignored, and every other op gives Allowed; Android answers per
        /// app and op.
        /// </summary>
        public AppOpsManagerMode CheckOpNoThrow(string op, int uid, string packageName) =>
            op == OpstrGetUsageStats && HostSettings.UsageStatsAllowed ? AppOpsManagerMode.Allowed : op == OpstrGetUsageStats ? AppOpsManagerMode.Default : AppOpsManagerMode.Allowed;
    }
}

namespace Java.Lang
{
    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }
}
