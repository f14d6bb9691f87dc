// Stand-in for Android.Views (Mono.Android): plain view objects (id, text, visibility, tag, children, events),
// the LayoutInflater that builds them from the app's layout XML, menus, the window, and input/animation types.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views.Animations;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    [Flags] public enum GravityFlags { Top = 48, CenterVertical = 16, Center = 17 }
    public enum FocusSearchDirection { Up = 33, Down = 130 }
    public enum DescendantFocusability { BeforeDescendants = 131072, BlockDescendants = 393216 }
    public enum WindowFeatures { NoTitle = 1, IndeterminateProgress = 5 }
    [Flags] public enum WindowManagerFlags { KeepScreenOn = 128, Fullscreen = 1024, DismissKeyguard = 4194304 }
    [Flags] public enum SoftInput { Unspecified = 0, StateHidden = 2, AdjustUnspecified = 0, AdjustPan = 32 }
    [Flags] public enum SystemUiFlags { LowProfile = 1 }
    [Flags] public enum StatusBarVisibility { }
    [Flags] public enum MotionEventActions { Down = 0, Up = 1, Move = 2 }
    public enum Keycode { Home = 3, VolumeUp = 24, VolumeDown = 25 }

    public interface IViewParent : IJavaObject { IViewParent Parent { get; } }
    public interface IViewManager : IJavaObject { }

    public class MotionEvent : Java.Lang.Object
    {
        public MotionEvent(MotionEventActions action, float x, float y) { Action = action; ActionMasked = action; RawX = X = x; RawY = Y = y; }
        public MotionEventActions Action { get; }
        public MotionEventActions ActionMasked { get; }
        public float X { get; }
        public float Y { get; }
        public float RawX { get; }
        public float RawY { get; }
    }

    public class KeyEvent : Java.Lang.Object
    {
    }

    public static class MeasureSpec
    {
        public static int GetSize(int spec) => spec & 0x3fffffff;
    }

    /// <summary>A view: a plain object with what the app sets and reads, and the events the host raises by tapping.</summary>
    public class View : Java.Lang.Object
    {
        static int _nextGenerated = 1;
        public View(Context context) { Context = context; }
        public View(Context context, IAttributeSet attrs) : this(context) { Apply(attrs); }
        public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs) { }
        public View(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : this(context, attrs) { }
        protected View(IntPtr handle, JniHandleOwnership transfer) { }

        void Apply(IAttributeSet a)
        {
            if (!(a is XmlAttributeSet x)) return;
            var id = x.Get("id"); if (id != null) Id = XmlAttributeSet.ResolveId(id);
            switch (x.Get("visibility")) { case "gone": Visibility = ViewStates.Gone; break; case "invisible": Visibility = ViewStates.Invisible; break; }
            if (x.Get("enabled") == "false") Enabled = false;
            if (x.Get("clickable") == "true") Clickable = true;
            if (x.Get("focusable") == "true") Focusable = true;
            var tag = x.Get("tag"); if (tag != null) Tag = x.ResolveText(tag);
            var bg = x.Get("background");
            if (bg != null && !bg.StartsWith("@drawable")) { try { SetBackgroundColor(x.ResolveColor(bg)); } catch (Exception) { } }
            else if (bg != null) BackgroundResourceName = bg.Substring(10);
        }

        public Context Context { get; }
        public virtual int Id { get; set; } = -1;
        public virtual Java.Lang.Object Tag { get; set; }
        public virtual ViewStates Visibility { get; set; }
        public virtual bool Enabled { get; set; } = true;
        public bool Clickable { get; set; }
        public bool Focusable { get; set; }
        public bool FocusableInTouchMode { get; set; }
        public virtual StatusBarVisibility SystemUiVisibility { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public IViewParent Parent { get; internal set; }
        public View RootView { get { View v = this; while (v.Parent is View p) v = p; return v; } }
        /// <summary>Set while the view hangs in an activity's or dialog's window.</summary>
        public IBinder WindowToken => RootView is Window.DecorFrame d ? d.Token : null;

        public Drawable Background { get; set; }
        public Color? BackgroundColor { get; private set; }
        public string BackgroundResourceName { get; private set; }
        public void SetBackgroundColor(Color color) { BackgroundColor = color; Background = new ColorDrawable(color); }
        public void SetBackgroundResource(int resid) { BackgroundResourceName = Host.ResourceName("Drawable", resid); Background = resid == 0 ? null : Drawable.FromResource(resid); }
        public void SetBackgroundDrawable(Drawable d) { Background = d; }

        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }
        public void SetPadding(int l, int t, int r, int b) { PaddingLeft = l; PaddingTop = t; PaddingRight = r; PaddingBottom = b; }
        public int MinimumHeight { get; private set; }
        public void SetMinimumHeight(int h) => MinimumHeight = h;

        int _measuredW, _measuredH;
        /// <summary>
        /// Android reports 0 until the view has been laid out. Here a size comes from the layout
        /// params and the host's screen, e.g. match_parent gives WidthPixels.
        /// </summary>
        public int Width => _measuredW > 0 ? _measuredW : Size(LayoutParameters?.Width ?? ViewGroup.LayoutParams.MatchParent, HostSettings.WidthPixels);
        public int Height => _measuredH > 0 ? _measuredH : Size(LayoutParameters?.Height ?? ViewGroup.LayoutParams.WrapContent, HostSettings.HeightPixels);
        static int Size(int p, int full) => p >= 0 ? p : p == ViewGroup.LayoutParams.MatchParent ? full : 0;
        protected void SetMeasuredDimension(int w, int h) { _measuredW = w; _measuredH = h; }
        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) => SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));
        protected virtual void OnDraw(Canvas canvas) { }
        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }
        /// <summary>
        /// Both do nothing here, while Android schedules a redraw or a new layout pass.
        /// </summary>
        public void Invalidate() { }
        public void RequestLayout() { }
        public Animation Animation { get; private set; }
        public void StartAnimation(Animation a) { Animation = a; }
        public void ClearAnimation() { Animation = null; }
        internal static View Focused;
        public bool RequestFocus() { if (!Focusable && !(this is Android.Widget.EditText)) return false; Focused = this; return true; }

        /// <summary>
        /// The first id here is 2. Android starts at 1 and wraps before 0x00FFFFFF, which this does
        /// not.
        /// </summary>
        public static int GenerateViewId() => Interlocked.Increment(ref _nextGenerated);

        public bool Post(Action action) { Looper.MainLooper.Post(action); return true; }

        // ----- events -----
        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<TouchEventArgs> Touch;
        IOnClickListener _onClick;
        public void SetOnClickListener(IOnClickListener l) { _onClick = l; Clickable = true; }

        /// <summary>A tap: touch down/up to Touch handlers (unless one handles it), then the click.</summary>
        public virtual bool PerformClick()
        {
            OnClicked();
            if (_onClick != null) { _onClick.OnClick(this); return true; }
            if (Click != null) { Click(this, EventArgs.Empty); return true; }
            return false;
        }
        internal virtual void OnClicked() { }
        /// <summary>The host's finger: touch down and up go to Touch handlers; unless one consumes them, a click follows.</summary>
        public bool Tap()
        {
            if (!Enabled) return false;
            bool down = DispatchTouch(new MotionEvent(MotionEventActions.Down, 0, 0));
            bool up = DispatchTouch(new MotionEvent(MotionEventActions.Up, 0, 0));
            if (down || up) return true;
            return PerformClick();
        }
        public bool PerformLongClick()
        {
            var h = LongClick;
            if (h == null) return false;
            var e = new LongClickEventArgs(true);
            h(this, e);
            return e.Handled;
        }
        public bool DispatchTouch(MotionEvent ev)
        {
            var h = Touch;
            if (h == null) return false;
            var e = new TouchEventArgs(true, ev);
            h(this, e);
            return e.Handled;
        }

        // ----- lookup -----
        public View FindViewById(int id) => id == -1 ? null : FindViewTraversal(id);
        public T FindViewById<T>(int id) where T : View
        {
            var v = FindViewById(id);
            if (v == null) return null;
            return v as T ?? throw new InvalidCastException("Unable to convert instance of type '" + v.GetType().FullName + "' to type '" + typeof(T).FullName + "'.");
        }
        internal virtual View FindViewTraversal(int id) => Id == id ? this : null;
        internal virtual View FindTag(Java.Lang.Object tag) => Equals(Tag, tag) ? this : null;

        /// <summary>What the host prints for this view: its state in one line.</summary>
        public virtual string Describe() => "";

        public interface IOnClickListener : IJavaObject { void OnClick(View v); }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }
        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled) { Handled = handled; }
            public bool Handled { get; set; }
        }
    }

    public abstract class ViewGroup : View, IViewParent, IViewManager
    {
        internal readonly List<View> _children = new List<View>();
        protected ViewGroup(Context context) : base(context) { }
        protected ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected ViewGroup(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs) { }
        protected ViewGroup(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        IViewParent IViewParent.Parent => Parent;
        public virtual int ChildCount => Children.Count;
        /// <summary>The children the host walks (a list's rows included).</summary>
        public virtual IReadOnlyList<View> Children => _children.ToList();
        public View GetChildAt(int index) { var c = Children; return index >= 0 && index < c.Count ? c[index] : null; }
        public int IndexOfChild(View child) => Children.ToList().IndexOf(child);
        public DescendantFocusability DescendantFocusability { get; set; } = DescendantFocusability.BeforeDescendants;

        public virtual void AddView(View child) => AddView(child, -1);
        public virtual void AddView(View child, int index) => AddView(child, index, child.LayoutParameters ?? GenerateDefaultLayoutParams());
        public virtual void AddView(View child, LayoutParams p) => AddView(child, -1, p);
        public virtual void AddView(View child, int width, int height) { var p = GenerateDefaultLayoutParams(); p.Width = width; p.Height = height; AddView(child, -1, p); }
        public virtual void AddView(View child, int index, LayoutParams p)
        {
            if (child == null) throw new Java.Lang.IllegalArgumentException("Cannot add a null child view to a ViewGroup");
            if (child.Parent != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            child.LayoutParameters = p;
            child.Parent = this;
            if (index < 0 || index > _children.Count) _children.Add(child); else _children.Insert(index, child);
            OnChildAdded(child);
        }
        internal virtual void OnChildAdded(View child) { }
        public void RemoveView(View view) { if (_children.Remove(view)) view.Parent = null; }
        public void RemoveViews(int start, int count) { foreach (var v in _children.Skip(start).Take(count).ToList()) RemoveView(v); }
        public virtual void RemoveAllViews() { foreach (var v in _children.ToList()) RemoveView(v); }

        protected virtual LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
        public virtual LayoutParams GenerateLayoutParams(IAttributeSet attrs) => new MarginLayoutParams(Context, attrs);
        protected virtual void OnLayout(bool changed, int l, int t, int r, int b) { }
        public virtual bool OnInterceptTouchEvent(MotionEvent ev) => false;

        internal override View FindViewTraversal(int id)
        {
            if (Id == id) return this;
            foreach (var c in Children) { var v = c.FindViewTraversal(id); if (v != null) return v; }
            return null;
        }
        internal override View FindTag(Java.Lang.Object tag)
        {
            if (Equals(Tag, tag)) return this;
            foreach (var c in Children) { var v = c.FindTag(tag); if (v != null) return v; }
            return null;
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1, FillParent = -1, WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public LayoutParams(Context c, IAttributeSet attrs)
            {
                var x = attrs as XmlAttributeSet;
                // A missing layout_width or layout_height becomes wrap_content here. Android
                // throws while inflating.
                Width = XmlAttributeSet.Dimension(x?.Get("layout_width"), WrapContent);
                Height = XmlAttributeSet.Dimension(x?.Get("layout_height"), WrapContent);
            }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public MarginLayoutParams(Context c, IAttributeSet attrs) : base(c, attrs)
            {
                var x = attrs as XmlAttributeSet;
                int all = XmlAttributeSet.Dimension(x?.Get("layout_margin"), 0);
                SetMargins(XmlAttributeSet.Dimension(x?.Get("layout_marginLeft"), all), XmlAttributeSet.Dimension(x?.Get("layout_marginTop"), all),
                    XmlAttributeSet.Dimension(x?.Get("layout_marginRight"), all), XmlAttributeSet.Dimension(x?.Get("layout_marginBottom"), all));
            }
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
            public void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
        }
    }

    /// <summary>ViewGroup.LayoutParams under its short name, as code inside adapters writes it.</summary>
    public class LayoutParams : ViewGroup.LayoutParams
    {
        public LayoutParams(int width, int height) : base(width, height) { }
    }

    public class ContextThemeWrapper : ContextWrapper
    {
        public ContextThemeWrapper() { }
        public int ThemeResId { get; private set; }
        public virtual void SetTheme(int resid) { ThemeResId = resid; }
    }

    /// <summary>Attributes of one layout XML element.</summary>
    public sealed class XmlAttributeSet : Java.Lang.Object, IAttributeSet
    {
        readonly List<XAttribute> _attrs;
        internal XmlAttributeSet(XElement e) { Element = e; _attrs = e.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList(); }
        internal XElement Element { get; }
        public string GetAttributeValue(string ns, string name) => _attrs.FirstOrDefault(a => a.Name.LocalName == name && (ns == null || a.Name.NamespaceName == ns))?.Value;
        public string Get(string name) => GetAttributeValue(null, name);

        internal static int ResolveId(string v)
        {
            if (v.StartsWith("@android:id/")) return Host.ResourceId("Id", v.Substring(12), false);
            return Host.ResourceId("Id", v.Substring(v.IndexOf('/') + 1), true);
        }
        internal string ResolveText(string v)
        {
            if (v != null && v.StartsWith("@string/"))
                return Host.Value("string", v.Substring(8)) ?? throw new Android.Content.Res.Resources.NotFoundException("String resource " + v);
            return v;
        }
        internal Color ResolveColor(string v) => Color.ParseColor(v.StartsWith("@color/") ? Android.Content.Res.Resources.ResolveColor(v) : v);
        internal int ResolveDrawable(string v) => v != null && v.StartsWith("@drawable/") ? Host.ResourceId("Drawable", v.Substring(10), false) : 0;

        internal static int Dimension(string v, int def)
        {
            if (string.IsNullOrEmpty(v)) return def;
            if (v == "match_parent" || v == "fill_parent") return ViewGroup.LayoutParams.MatchParent;
            if (v == "wrap_content") return ViewGroup.LayoutParams.WrapContent;
            var num = new string(v.TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
            // sp is scaled by Density, not by ScaledDensity as on Android, and any unit other than
            // px counts as dp. For example, "16sp" at density 2 gives 32.
            return float.TryParse(num, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? (int)Math.Round(f * (v.EndsWith("px") ? 1 : HostSettings.Density)) : def;
        }
    }

    public class InflateException : Java.Lang.RuntimeException
    {
        public InflateException(string m, Exception inner = null) : base(m) { Inner = inner; }
        public Exception Inner { get; }
        public override string ToString() => base.ToString() + (Inner == null ? "" : "\n ---> " + Inner);
    }

    /// <summary>Builds views from Resources/layout/NAME.xml, NAME being the Resource.Layout field of the id.</summary>
    public class LayoutInflater : Java.Lang.Object
    {
        public LayoutInflater(Context context) { Context = context; }
        public Context Context { get; }
        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var file = Host.ResourceFile("Layout", resource);
            var e = XDocument.Load(file, LoadOptions.SetLineInfo).Root;
            if (e.Name.LocalName == "merge")
            {
                if (root == null || !attachToRoot) throw new InflateException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                InflateChildren(e, root, file);
                return root;
            }
            var view = Create(e, file);
            var attrs = new XmlAttributeSet(e);
            ViewGroup.LayoutParams p = root?.GenerateLayoutParams(attrs);
            if (p != null && !attachToRoot) view.LayoutParameters = p;
            if (view is ViewGroup g) InflateChildren(e, g, file);
            if (root != null && attachToRoot) { root.AddView(view, p); return root; }
            return view;
        }

        void InflateChildren(XElement parentEl, ViewGroup parent, string file)
        {
            foreach (var c in parentEl.Elements())
            {
                var n = c.Name.LocalName;
                // These elements are dropped here. On Android, requestFocus gives its parent focus
                // and tag sets a keyed tag on the parent.
                if (n == "requestFocus" || n == "tag") continue;
                if (n == "include")
                {
                    var layout = (string)c.Attribute("layout");
                    var id = Host.ResourceId("Layout", layout.Substring(layout.IndexOf('/') + 1), false);
                    var v = Inflate(id, parent, false);
                    var incId = new XmlAttributeSet(c).Get("id");
                    if (incId != null) v.Id = XmlAttributeSet.ResolveId(incId);
                    parent.AddView(v);
                    continue;
                }
                var view = Create(c, file);
                var p = parent.GenerateLayoutParams(new XmlAttributeSet(c));
                if (view is ViewGroup g) InflateChildren(c, g, file);
                parent.AddView(view, p);
            }
        }

        static Dictionary<string, Type> _types;
        static Type FindType(string name)
        {
            if (_types == null)
            {
                var d = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.IsDynamic) continue;
                    Type[] ts;
                    try { ts = a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException ex) { ts = ex.Types.Where(t => t != null).ToArray(); }
                    foreach (var t in ts.Where(t => typeof(View).IsAssignableFrom(t) && t.FullName != null)) d[t.FullName.Replace('+', '.')] = t;
                }
                _types = d;
            }
            Type r;
            if (name.Contains('.')) return _types.TryGetValue(name, out r) ? r : null;
            foreach (var ns in new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." })
                if (_types.TryGetValue(ns + name, out r)) return r;
            return null;
        }

        View Create(XElement e, string file)
        {
            var name = e.Name.LocalName == "view" ? (string)e.Attribute("class") : e.Name.LocalName;
            var line = ((System.Xml.IXmlLineInfo)e).LineNumber;
            var type = FindType(name);
            if (type == null) { _types = null; type = FindType(name); }
            if (type == null) throw new InflateException("Binary XML file " + System.IO.Path.GetFileName(file) + " line #" + line + ": Error inflating class " + name);
            var ctor = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) })
                ?? throw new InflateException("Binary XML file line #" + line + ": " + name + " has no (Context, IAttributeSet) constructor");
            try { return (View)ctor.Invoke(new object[] { Context, new XmlAttributeSet(e) }); }
            catch (System.Reflection.TargetInvocationException ex) { throw new InflateException("Binary XML file " + System.IO.Path.GetFileName(file) + " line #" + line + ": Error inflating class " + name, ex.InnerException); }
        }
    }

    // ---------------- menus ----------------
    public interface IMenuItem : IJavaObject
    {
        int ItemId { get; }
        string TitleFormatted { get; }
        bool IsVisible { get; }
        bool IsEnabled { get; }
        bool IsChecked { get; }
        IMenuItem SetVisible(bool visible);
        IMenuItem SetEnabled(bool enabled);
        IMenuItem SetTitle(string title);
        IMenuItem SetIcon(int iconRes);
    }

    public interface IMenu : IJavaObject
    {
        IMenuItem Add(int groupId, int itemId, int order, string title);
        IMenuItem FindItem(int id);
    }

    /// <summary>The options menu the host lists and picks from.</summary>
    public class Menu : Java.Lang.Object, IMenu
    {
        readonly List<MenuItem> _items = new List<MenuItem>();
        /// <summary>
        /// Items stay in the order they were added. Android sorts menu items by their order value.
        /// </summary>
        public IReadOnlyList<IMenuItem> Items => _items.Cast<IMenuItem>().ToList();
        public IMenuItem Add(int groupId, int itemId, int order, string title) { var i = new MenuItem(itemId, groupId, order, title); _items.Add(i); return i; }
        public IMenuItem FindItem(int id) => _items.FirstOrDefault(i => i.ItemId == id);
    }

    public class MenuItem : Java.Lang.Object, IMenuItem
    {
        public MenuItem(int id, int group, int order, string title) { ItemId = id; GroupId = group; Order = order; TitleFormatted = title; }
        public int ItemId { get; }
        public int GroupId { get; }
        public int Order { get; }
        public string TitleFormatted { get; private set; }
        public bool IsVisible { get; private set; } = true;
        public bool IsEnabled { get; private set; } = true;
        public bool IsChecked { get; private set; }
        public Drawable Icon { get; private set; }
        public string IconName { get; private set; }
        public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
        public IMenuItem SetEnabled(bool enabled) { IsEnabled = enabled; return this; }
        public IMenuItem SetTitle(string title) { TitleFormatted = title; return this; }
        public IMenuItem SetIcon(int iconRes) { IconName = Host.ResourceName("Drawable", iconRes); Icon = iconRes == 0 ? null : Drawable.FromResource(iconRes); return this; }
        public override string ToString() => TitleFormatted;
    }

    /// <summary>Fills a menu from Resources/menu/NAME.xml.</summary>
    public class MenuInflater : Java.Lang.Object
    {
        public MenuInflater(Context context) { Context = context; }
        public Context Context { get; }
        public void Inflate(int menuRes, IMenu menu)
        {
            Fill(XDocument.Load(Host.ResourceFile("Menu", menuRes)).Root, menu, 0);
        }
        static void Fill(XElement e, IMenu menu, int group)
        {
            foreach (var c in e.Elements())
            {
                var a = new XmlAttributeSet(c);
                if (c.Name.LocalName == "group") { var gid = a.Get("id"); Fill(c, menu, gid == null ? 0 : XmlAttributeSet.ResolveId(gid)); continue; }
                if (c.Name.LocalName != "item") continue;
                var id = a.Get("id");
                var item = menu.Add(group, id == null ? 0 : XmlAttributeSet.ResolveId(id), int.TryParse(a.Get("orderInCategory"), out var o) ? o : 0, a.ResolveText(a.Get("title")));
                if (a.Get("visible") == "false") item.SetVisible(false);
                if (a.Get("enabled") == "false") item.SetEnabled(false);
                var icon = a.ResolveDrawable(a.Get("icon"));
                if (icon != 0) item.SetIcon(icon);
                var sub = c.Element(c.Name.Namespace + "menu") ?? c.Elements().FirstOrDefault(x => x.Name.LocalName == "menu");
                // A submenu's items go into this same menu, in the outer group. Android builds a
                // separate SubMenu for them.
                if (sub != null) Fill(sub, menu, group);
            }
        }
    }

    // ---------------- window ----------------
    /// <summary>An activity's or dialog's window: a decor frame holding the action bar and the content frame (android.R.id.content).</summary>
    public class Window : Java.Lang.Object
    {
        internal sealed class DecorFrame : Android.Widget.LinearLayout
        {
            internal readonly Binder Token = new Binder();
            internal readonly Window Window;
            public DecorFrame(Context c, Window w) : base(c) { Window = w; Orientation = Android.Widget.Orientation.Vertical; }
        }

        internal Window(Context context)
        {
            Context = context;
            Decor = new DecorFrame(context, this);
            ActionBarFrame = new Android.Widget.FrameLayout(context);
            Content = new Android.Widget.FrameLayout(context) { Id = Android.Resource.Id.Content };
            Decor.AddView(ActionBarFrame, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
            Decor.AddView(Content, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
        }
        public Context Context { get; }
        internal readonly DecorFrame Decor;
        internal readonly Android.Widget.FrameLayout ActionBarFrame;
        internal readonly Android.Widget.FrameLayout Content;
        public View DecorView => Decor;
        public WindowFeatures Features { get; private set; }
        public WindowManagerFlags Flags { get; private set; }
        public SoftInput SoftInputMode { get; private set; }
        public int LayoutWidth { get; private set; } = ViewGroup.LayoutParams.MatchParent;
        public int LayoutHeight { get; private set; } = ViewGroup.LayoutParams.MatchParent;
        /// <summary>
        /// Unlike Android, this throws no exception when called after content has been set.
        /// </summary>
        public bool RequestFeature(WindowFeatures f) { Features |= (WindowFeatures)(1 << (int)f); return true; }
        public void SetLayout(int width, int height) { LayoutWidth = width; LayoutHeight = height; }
        public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;
        public void AddFlags(WindowManagerFlags f) => Flags |= f;
        public void ClearFlags(WindowManagerFlags f) => Flags &= ~f;
        public View FindViewById(int id) => Decor.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => Decor.FindViewById<T>(id);
        public void SetContentView(View view) { Content.RemoveAllViews(); Content.AddView(view, view.LayoutParameters ?? new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent)); }
        public void SetContentView(int layoutResId) { Content.RemoveAllViews(); new LayoutInflater(Context).Inflate(layoutResId, Content, true); }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction { Unspecified = 0, None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6, Previous = 7, ImeNull = 0, ImeMaskAction = 255, ImeFlagNoExtractUi = 268435456 }
    [Flags] public enum ShowFlags { Implicit = 1 }
    [Flags] public enum HideSoftInputFlags { None = 0 }

    /// <summary>The soft keyboard: shown or hidden; the host types into views directly.</summary>
    public class InputMethodManager : Java.Lang.Object
    {
        public bool IsKeyboardShown { get; private set; }
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) { IsKeyboardShown = false; return windowToken != null; }
        public bool ShowSoftInput(View view, ShowFlags flags) { IsKeyboardShown = true; return true; }
    }
}

namespace Android.Views.Animations
{
    public enum Dimension { RelativeToSelf = 1 }
    public enum RepeatMode { Restart = 1, Reverse = 2 }

    /// <summary>An animation: its settings; the stand-in draws nothing, so it only records them.</summary>
    public class Animation : Java.Lang.Object
    {
        public const int Infinite = -1;
        public long Duration { get; set; }
        public bool FillAfter { get; set; }
        public int RepeatCount { get; set; }
        public RepeatMode RepeatMode { get; set; } = RepeatMode.Restart;
        public string Name { get; internal set; }
    }

    public class RotateAnimation : Animation
    {
        public RotateAnimation(float fromDegrees, float toDegrees, Dimension pivotXType, float pivotXValue, Dimension pivotYType, float pivotYValue) { }
    }
    public class ScaleAnimation : Animation
    {
        public ScaleAnimation(float fromX, float toX, float fromY, float toY, Dimension pivotXType, float pivotXValue, Dimension pivotYType, float pivotYValue) { }
    }

    public static class AnimationUtils
    {
        /// <summary>Reads Resources/anim/NAME.xml (it must exist, as on Android).</summary>
        public static Animation LoadAnimation(Context context, int id)
        {
            var doc = XDocument.Load(Host.ResourceFile("Animation", id));
            var a = new Animation { Name = Host.ResourceName("Animation", id) };
            // Only the root's duration is read. The rotate, scale or other transforms in the file
            // are not parsed, unlike Android.
            var dur = doc.Root.Attributes().FirstOrDefault(x => x.Name.LocalName == "duration")?.Value;
            if (long.TryParse(dur, out var d)) a.Duration = d;
            return a;
        }
    }
}
