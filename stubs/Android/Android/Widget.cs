// Stand-in for Android.Widget (Mono.Android): text, buttons, images, layouts with their LayoutParams, scroll
// views, pickers, lists and adapters, as plain objects whose state the host reads and whose events it raises.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Database;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Views.InputMethods;
using ICharSequence = Java.Lang.ICharSequence;
using CharSequence = Java.Lang.CharSequence;

namespace Android.Widget
{
    public enum Orientation { Vertical = 1 }
    public enum LayoutRules { LeftOf = 0, AlignParentRight = 11 }

    public class TextView : View
    {
        string _text = "";
        public TextView(Context context) : base(context) { }
        public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            if (!(attrs is XmlAttributeSet x)) return;
            var t = x.Get("text"); if (t != null) _text = x.ResolveText(t);
            var h = x.Get("hint"); if (h != null) Hint = x.ResolveText(h);
            var c = x.Get("textColor"); if (c != null) { try { CurrentTextColor = x.ResolveColor(c); } catch (Exception) { } }
            if (x.Get("inputType") != null) InputType = x.Get("inputType").Contains("number") ? InputTypes.ClassNumber : InputTypes.ClassText;
        }
        protected TextView(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        public enum BufferType { Spannable = 1 }
        public interface IOnEditorActionListener : IJavaObject { bool OnEditorAction(TextView v, [GeneratedEnum] ImeAction actionId, KeyEvent e); }

        /// <summary>The text; setting it raises TextChanged as Android's TextWatcher does.</summary>
        public virtual string Text
        {
            get => _text;
            set
            {
                var old = _text;
                var v = value ?? "";
                if (_filters != null) foreach (var f in _filters.OfType<InputFilterLengthFilter>()) if (v.Length > f.Max) v = v.Substring(0, f.Max);
                _text = v;
                TextChanged?.Invoke(this, new TextChangedEventArgs(new CharSequence(v), 0, old.Length, v.Length));
            }
        }
        public void SetText(ICharSequence text, BufferType type) => Text = text?.ToString();
        public string Hint { get; set; }
        public Color CurrentTextColor { get; private set; } = Color.Black;
        public Color? HintTextColor { get; private set; }
        public void SetTextColor(Color color) => CurrentTextColor = color;
        public void SetHintTextColor(Color color) => HintTextColor = color;
        public float TextSize { get; set; } = 14f;
        /// <summary>
        /// Every unit but Px is multiplied by the density here; Android's TypedValue.applyDimension
        /// scales Sp by the font scale and Pt, In and Mm by the screen's dots per inch.
        /// </summary>
        public void SetTextSize(ComplexUnitType unit, float size) => TextSize = unit == ComplexUnitType.Px ? size : size * HostSettings.Density;
        public Typeface Typeface { get; private set; }
        public TypefaceStyle TypefaceStyle { get; private set; }
        public void SetTypeface(Typeface tf, TypefaceStyle style) { Typeface = tf; TypefaceStyle = style; }
        public GravityFlags Gravity { get; set; }
        public ImeAction ImeOptions { get; set; }
        public InputTypes InputType { get; set; } = InputTypes.ClassText;
        public int MaxWidth { get; private set; }
        public void SetMaxWidth(int w) => MaxWidth = w;
        IInputFilter[] _filters;
        public void SetFilters(IInputFilter[] filters) => _filters = filters;
        IOnEditorActionListener _editorListener;
        public void SetOnEditorActionListener(IOnEditorActionListener l) => _editorListener = l;
        public event EventHandler<TextChangedEventArgs> TextChanged;

        /// <summary>The keyboard's action key (Done, Next...) pressed in this view.</summary>
        public bool OnEditorAction(ImeAction action) => _editorListener != null && _editorListener.OnEditorAction(this, action, null);
        public override string Describe() => "\"" + _text + "\"" + (string.IsNullOrEmpty(_text) && !string.IsNullOrEmpty(Hint) ? " hint \"" + Hint + "\"" : "");
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { Focusable = true; }
        public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { Focusable = true; }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { Clickable = true; }
        public Button(Context context, IAttributeSet attrs) : base(context, attrs) { Clickable = true; }
    }

    public abstract class CompoundButton : Button
    {
        bool _checked;
        protected CompoundButton(Context context) : base(context) { }
        protected CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { if (attrs is XmlAttributeSet x && x.Get("checked") == "true") _checked = true; }
        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;
        public virtual bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value) return;
                _checked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                (Parent as RadioGroup)?.ChildChecked(this as RadioButton, value);
            }
        }
        public virtual void Toggle() => Checked = !Checked;
        internal override void OnClicked() => Toggle();
        public override string Describe() => (Checked ? "[x] " : "[ ] ") + base.Describe();
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class RadioButton : CompoundButton
    {
        public RadioButton(Context context) : base(context) { }
        public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public override void Toggle() { if (!Checked) Checked = true; }
    }

    public class ToggleButton : CompoundButton
    {
        public ToggleButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            if (attrs is XmlAttributeSet x) { TextOn = x.ResolveText(x.Get("textOn")); TextOff = x.ResolveText(x.Get("textOff")); }
        }
        public string TextOn { get; set; }
        public string TextOff { get; set; }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            if (attrs is XmlAttributeSet x && x.Get("src") != null) { var id = x.ResolveDrawable(x.Get("src")); if (id != 0) SetImageResource(id); }
        }
        public ImageView(Context context, IAttributeSet attrs, int defStyle) : this(context, attrs) { }
        protected ImageView(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        public sealed class ScaleType : Java.Lang.Object
        {
            readonly string _n;
            ScaleType(string n) { _n = n; }
            public static readonly ScaleType Center = new ScaleType("CENTER"), CenterCrop = new ScaleType("CENTER_CROP"), CenterInside = new ScaleType("CENTER_INSIDE"),
                FitCenter = new ScaleType("FIT_CENTER"), FitEnd = new ScaleType("FIT_END"), FitStart = new ScaleType("FIT_START"), FitXy = new ScaleType("FIT_XY"), Matrix = new ScaleType("MATRIX");
            public override string ToString() => _n;
        }

        public Drawable Drawable { get; private set; }
        public string ImageName { get; private set; }
        ScaleType _scale = ScaleType.FitCenter;
        public void SetScaleType(ScaleType t) => _scale = t;
        public bool AdjustViewBounds { get; private set; }
        public void SetAdjustViewBounds(bool b) => AdjustViewBounds = b;
        public void SetImageResource(int resId)
        {
            if (resId == 0) { Drawable = null; ImageName = null; return; }
            // An id that names no drawable leaves the view empty (Android logs "Unable to find resource").
            try { Drawable = Drawable.FromResource(resId); }
            catch (Android.Content.Res.Resources.NotFoundException) { Drawable = null; ImageName = null; return; }
            ImageName = Host.ResourceName("Drawable", resId);
        }
        public void SetImageBitmap(Bitmap bm) { Drawable = bm == null ? null : new BitmapDrawable(bm); ImageName = bm == null ? null : "bitmap " + bm.Width + "x" + bm.Height; }
        public void SetImageDrawable(Drawable d) { Drawable = d; ImageName = d?.ToString(); }
        public override string Describe() => ImageName == null ? "" : "image " + ImageName;
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            if (attrs is XmlAttributeSet x) { if (int.TryParse(x.Get("max"), out var m)) _max = m; if (int.TryParse(x.Get("progress"), out var p)) _progress = p; Indeterminate = x.Get("indeterminate") == "true"; }
        }
        int _max = 100, _progress;
        /// <summary>
        /// Lowering Max leaves a larger Progress as it is here; Android's setMax clamps the
        /// progress to the new maximum.
        /// </summary>
        public virtual int Max { get => _max; set => _max = value; }
        public virtual int Progress { get => _progress; set => SetProgress(value, false); }
        /// <summary>
        /// Here the listener hears every call, even when the value is unchanged; Android's
        /// setProgress returns early when the progress stays the same.
        /// </summary>
        internal void SetProgress(int value, bool fromUser) { _progress = Math.Max(0, Math.Min(value, _max)); OnProgress(fromUser); }
        public bool Indeterminate { get; set; }
        internal virtual void OnProgress(bool fromUser) { }
        public override string Describe() => Indeterminate ? "(busy)" : Progress + "/" + Max;
    }

    public abstract class AbsSeekBar : ProgressBar
    {
        protected AbsSeekBar(Context context) : base(context) { }
        protected AbsSeekBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class SeekBar : AbsSeekBar
    {
        public SeekBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public interface IOnSeekBarChangeListener : IJavaObject
        {
            void OnProgressChanged(SeekBar seekBar, int progress, bool fromUser);
            void OnStartTrackingTouch(SeekBar seekBar);
            void OnStopTrackingTouch(SeekBar seekBar);
        }
        IOnSeekBarChangeListener _l;
        public void SetOnSeekBarChangeListener(IOnSeekBarChangeListener l) => _l = l;
        internal override void OnProgress(bool fromUser) => _l?.OnProgressChanged(this, Progress, fromUser);
        /// <summary>A finger's drag to a progress: the touch starts tracking, moves the progress (from the user) and ends.</summary>
        public void Drag(int progress)
        {
            _l?.OnStartTrackingTouch(this);
            SetProgress(progress, true);
            _l?.OnStopTrackingTouch(this);
        }
        public override int Progress { get => base.Progress; set => base.Progress = value; }
    }

    public class Space : View
    {
        public Space(Context context) : base(context) { }
        public Space(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    // ---------------- layouts ----------------
    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            if (attrs is XmlAttributeSet x && x.Get("orientation") == "vertical") Orientation = Orientation.Vertical;
        }
        protected LinearLayout(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
        public Orientation Orientation { get; set; }
        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(Orientation == Orientation.Vertical ? LayoutParams.MatchParent : LayoutParams.WrapContent, LayoutParams.WrapContent);
        public override ViewGroup.LayoutParams GenerateLayoutParams(IAttributeSet attrs) => new LayoutParams(Context, attrs);

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, float weight) : base(width, height) { Weight = weight; }
            public LayoutParams(Context c, IAttributeSet attrs) : base(c, attrs)
            {
                var x = attrs as XmlAttributeSet;
                if (float.TryParse(x?.Get("layout_weight"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var w)) Weight = w;
            }
            public float Weight { get; set; }
            public GravityFlags Gravity { get; set; } = (GravityFlags)(-1);
        }
    }

    public class TableLayout : LinearLayout
    {
        public TableLayout(Context context, IAttributeSet attrs) : base(context, attrs) { Orientation = Orientation.Vertical; }
        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
        public override ViewGroup.LayoutParams GenerateLayoutParams(IAttributeSet attrs) => new LayoutParams(Context, attrs);
        public new class LayoutParams : LinearLayout.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, float weight) : base(width, height, weight) { }
            public LayoutParams(Context c, IAttributeSet attrs) : base(c, attrs) { }
        }
    }

    public class TableRow : LinearLayout
    {
        public TableRow(Context context) : base(context) { }
        public TableRow(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams();
        public override ViewGroup.LayoutParams GenerateLayoutParams(IAttributeSet attrs) => new LayoutParams(Context, attrs);
        public new class LayoutParams : LinearLayout.LayoutParams
        {
            public LayoutParams() : base(MatchParent, WrapContent) { }
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(Context c, IAttributeSet attrs) : base(c, attrs)
            {
                var x = attrs as XmlAttributeSet;
                if (int.TryParse(x?.Get("layout_column"), out var col)) Column = col;
                if (int.TryParse(x?.Get("layout_span"), out var span)) Span = span;
            }
            public int Column { get; set; } = -1;
            public int Span { get; set; } = 1;
        }
    }

    public class RadioGroup : LinearLayout
    {
        int _checkedId = -1;
        bool _protectFromCheckedChange;
        public RadioGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(RadioGroup group, int checkedId) { Group = group; CheckedId = checkedId; }
            public RadioGroup Group { get; }
            public int CheckedId { get; }
        }
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;
        public int CheckedRadioButtonId => _checkedId;
        internal override void OnChildAdded(View child)
        {
            if (child is RadioButton rb)
            {
                if (rb.Id == -1) rb.Id = GenerateViewId();
                if (rb.Checked) { if (_checkedId != -1) SetChecked(_checkedId, false); SetCheckedId(rb.Id); }
            }
        }
        public void Check(int id)
        {
            if (id != -1 && id == _checkedId) return;
            if (_checkedId != -1) SetChecked(_checkedId, false);
            if (id != -1) SetChecked(id, true);
            SetCheckedId(id);
        }
        void SetChecked(int id, bool value)
        {
            if (FindViewById(id) is RadioButton rb) { _protectFromCheckedChange = true; try { rb.Checked = value; } finally { _protectFromCheckedChange = false; } }
        }
        void SetCheckedId(int id)
        {
            _checkedId = id;
            CheckedChange?.Invoke(this, new CheckedChangeEventArgs(this, id));
        }
        internal void ChildChecked(RadioButton rb, bool isChecked)
        {
            if (_protectFromCheckedChange || rb == null || !isChecked) return;
            if (_checkedId != -1 && _checkedId != rb.Id) SetChecked(_checkedId, false);
            SetCheckedId(rb.Id);
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected RelativeLayout(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
        public override ViewGroup.LayoutParams GenerateLayoutParams(IAttributeSet attrs) => new LayoutParams(Context, attrs);
        public new class LayoutParams : MarginLayoutParams
        {
            readonly int[] _rules = new int[22];
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(Context c, IAttributeSet attrs) : base(c, attrs) { }
            public void AddRule(LayoutRules verb) => _rules[(int)verb] = -1;
            public void AddRule(LayoutRules verb, int anchor) => _rules[(int)verb] = anchor;
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected FrameLayout(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
        public override ViewGroup.LayoutParams GenerateLayoutParams(IAttributeSet attrs) => new LayoutParams(Context, attrs);
        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(Context c, IAttributeSet attrs) : base(c, attrs) { }
        }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public int ScrollX { get; private set; }
        public int ScrollY { get; private set; }
        public bool SmoothScrollingEnabled { get; set; } = true;
        /// <summary>
        /// Only negative offsets are clamped here; Android also clamps to the range the child's
        /// size allows.
        /// </summary>
        public void ScrollTo(int x, int y) { ScrollX = Math.Max(0, x); ScrollY = Math.Max(0, y); }
        /// <summary>
        /// Scrolling down sets a fixed large offset here; Android scrolls to the bottom of the
        /// measured child.
        /// </summary>
        public bool FullScroll(FocusSearchDirection direction) { ScrollY = direction == FocusSearchDirection.Up ? 0 : int.MaxValue / 2; return true; }
    }

    public class HorizontalScrollView : FrameLayout
    {
        public HorizontalScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public int ScrollX { get; private set; }
        public bool HorizontalScrollBarEnabled { get; set; } = true;
        public bool VerticalFadingEdgeEnabled { get; set; }
        public void ScrollTo(int x, int y) => ScrollX = Math.Max(0, x);
        public void SmoothScrollTo(int x, int y) => ScrollTo(x, y);
        public void SmoothScrollBy(int dx, int dy) => ScrollTo(ScrollX + dx, 0);
    }

    public class ViewAnimator : FrameLayout
    {
        int _displayed;
        public ViewAnimator(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public Animation InAnimation { get; set; }
        public Animation OutAnimation { get; set; }
        public void SetInAnimation(Context context, int resourceId) => InAnimation = AnimationUtils.LoadAnimation(context, resourceId);
        public void SetOutAnimation(Context context, int resourceId) => OutAnimation = AnimationUtils.LoadAnimation(context, resourceId);
        public int DisplayedChild
        {
            get => _displayed;
            set
            {
                int n = _children.Count;
                _displayed = n == 0 ? 0 : value >= n ? 0 : value < 0 ? n - 1 : value;
                for (int i = 0; i < n; i++) _children[i].Visibility = i == _displayed ? ViewStates.Visible : ViewStates.Gone;
            }
        }
        public void ShowNext() => DisplayedChild = _displayed + 1;
        public void ShowPrevious() => DisplayedChild = _displayed - 1;
        internal override void OnChildAdded(View child) { child.Visibility = _children.Count == 1 ? ViewStates.Visible : ViewStates.Gone; }
    }

    public class ViewSwitcher : ViewAnimator
    {
        public ViewSwitcher(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class TimePicker : FrameLayout
    {
        int _hour = DateTime.Now.Hour, _minute = DateTime.Now.Minute;
        public TimePicker(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public interface IOnTimeChangedListener : IJavaObject { void OnTimeChanged(TimePicker view, int hourOfDay, int minute); }
        IOnTimeChangedListener _l;
        public void SetOnTimeChangedListener(IOnTimeChangedListener l) => _l = l;
        public bool Is24HourView { get; private set; }
        public void SetIs24HourView(Java.Lang.Boolean is24) => Is24HourView = is24?.Value == true;
        public Java.Lang.Integer CurrentHour { get => new Java.Lang.Integer(_hour); set => Set(value.Value, _minute); }
        public Java.Lang.Integer CurrentMinute { get => new Java.Lang.Integer(_minute); set => Set(_hour, value.Value); }
        /// <summary>Sets the time and tells the listeners, as the spinners do.</summary>
        public void Set(int hour, int minute)
        {
            if (hour == _hour && minute == _minute) return;
            _hour = hour; _minute = minute;
            _l?.OnTimeChanged(this, hour, minute);
        }
        public override string Describe() => _hour.ToString("00") + ":" + _minute.ToString("00");
    }

    public class DatePicker : FrameLayout
    {
        DateTime _date = DateTime.Today;
        public DatePicker(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public interface IOnDateChangedListener : IJavaObject { void OnDateChanged(DatePicker view, int year, int monthOfYear, int dayOfMonth); }
        IOnDateChangedListener _l;
        public int Year => _date.Year;
        /// <summary>Zero-based, as on Android.</summary>
        public int Month => _date.Month - 1;
        public int DayOfMonth => _date.Day;
        public bool CalendarViewShown { get; set; } = true;
        /// <summary>
        /// No bounds by default here; Android's DatePicker starts with a range from 1900 to 2100.
        /// </summary>
        public long MinDate { get; set; } = long.MinValue;
        public long MaxDate { get; set; } = long.MaxValue;
        public void Init(int year, int monthOfYear, int dayOfMonth, IOnDateChangedListener l) { _date = new DateTime(year, monthOfYear + 1, dayOfMonth); _l = l; }
        public void UpdateDate(int year, int month, int dayOfMonth)
        {
            var d = new DateTime(year, month + 1, dayOfMonth);
            var millis = (long)(d.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            if (millis < MinDate) d = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(MinDate).ToLocalTime().Date;
            if (millis > MaxDate) d = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(MaxDate).ToLocalTime().Date;
            if (d == _date) return;
            _date = d;
            _l?.OnDateChanged(this, d.Year, d.Month - 1, d.Day);
        }
        public override string Describe() => _date.ToString("yyyy-MM-dd");
    }


    // ---------------- adapters and lists ----------------
    public interface IAdapter : IJavaObject
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
        int ViewTypeCount { get; }
        void RegisterDataSetObserver(DataSetObserver observer);
        void UnregisterDataSetObserver(DataSetObserver observer);
    }
    public interface IListAdapter : IAdapter
    {
        bool IsEnabled(int position);
    }
    public interface ISpinnerAdapter : IAdapter { }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        readonly List<DataSetObserver> _observers = new List<DataSetObserver>();
        protected BaseAdapter() { }
        protected BaseAdapter(IntPtr handle, JniHandleOwnership transfer) { }
        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public virtual int ViewTypeCount => 1;
        public virtual bool AreAllItemsEnabled() => true;
        public virtual bool IsEnabled(int position) => true;
        public void RegisterDataSetObserver(DataSetObserver observer) { lock (_observers) _observers.Add(observer); }
        public void UnregisterDataSetObserver(DataSetObserver observer) { lock (_observers) _observers.Remove(observer); }
        public virtual void NotifyDataSetChanged() { List<DataSetObserver> o; lock (_observers) o = _observers.ToList(); foreach (var x in o) x.OnChanged(); }
        public virtual void NotifyDataSetInvalidated() { List<DataSetObserver> o; lock (_observers) o = _observers.ToList(); foreach (var x in o) x.OnInvalidated(); }
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        protected BaseAdapter() { }
        public abstract T this[int position] { get; }
        public override Java.Lang.Object GetItem(int position) => Wrap(this[position]);
        internal static Java.Lang.Object Wrap(object o) => o as Java.Lang.Object ?? (o == null ? null : new Java.Lang.Boxed<object>(o));
    }

    /// <summary>ArrayAdapter over the caller's own list (changes to it show after NotifyDataSetChanged, as on Android);
    /// the default row is the layout's TextView showing item.ToString().</summary>
    public class ArrayAdapter : BaseAdapter
    {
        readonly Context _context;
        protected readonly int _resource, _textViewResourceId;
        internal readonly IList _objects;
        internal ArrayAdapter(Context context, int resource, int textViewResourceId, IList objects) { _context = context; _resource = resource; _textViewResourceId = textViewResourceId; _objects = objects; }
        protected ArrayAdapter(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { _objects = new List<object>(); }
        public Context Context => _context;
        public bool NotifyOnChange { get; set; } = true;
        public override int Count => _objects.Count;
        public override Java.Lang.Object GetItem(int position) => BaseAdapter<object>.Wrap(_objects[position]);
        public override long GetItemId(int position) => position;
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? new LayoutInflater(_context).Inflate(_resource, parent, false);
            var text = _textViewResourceId == 0 ? view as TextView : view.FindViewById<TextView>(_textViewResourceId);
            if (text == null) throw new Java.Lang.IllegalStateException("ArrayAdapter requires the resource ID to be a TextView");
            // A null item shows as empty text here; Android's ArrayAdapter calls toString on the
            // item and throws.
            text.Text = _objects[position]?.ToString();
            return view;
        }
        public override void NotifyDataSetChanged() { base.NotifyDataSetChanged(); NotifyOnChange = true; }
        internal void Changed() { if (NotifyOnChange) NotifyDataSetChanged(); }
        internal static IList Live<T>(IList<T> items) => items as IList ?? new List<T>(items ?? new List<T>());
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        public ArrayAdapter(Context context, int textViewResourceId) : base(context, textViewResourceId, 0, new List<T>()) { }
        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) : base(context, textViewResourceId, 0, Live(objects)) { }
        public ArrayAdapter(Context context, int textViewResourceId, T[] objects) : base(context, textViewResourceId, 0, objects ?? new T[0]) { }
        public ArrayAdapter(Context context, int resource, int textViewResourceId) : base(context, resource, textViewResourceId, new List<T>()) { }
        public ArrayAdapter(Context context, int resource, int textViewResourceId, IList<T> objects) : base(context, resource, textViewResourceId, Live(objects)) { }
        public ArrayAdapter(Context context, int resource, int textViewResourceId, T[] objects) : base(context, resource, textViewResourceId, objects ?? new T[0]) { }
        public ArrayAdapter(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
        IList<T> Items => (IList<T>)_objects;
        static Java.Lang.UnsupportedOperationException Fixed() => new Java.Lang.UnsupportedOperationException();
        void Edit(Action<IList<T>> a) { if (_objects.IsFixedSize) throw Fixed(); a(Items); Changed(); }
        public new T GetItem(int position) => (T)_objects[position];
        public void Add(T item) => Edit(l => l.Add(item));
        public void AddAll(ICollection<T> items) => Edit(l => { foreach (var i in items) l.Add(i); });
        public void Remove(T item) => Edit(l => l.Remove(item));
        public void Clear() => Edit(l => l.Clear());
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context) { }
        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public const int InvalidPosition = -1;

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }
        public event EventHandler<ItemClickEventArgs> ItemClick;

        /// <summary>A tap on a row: raises ItemClick as Android's performItemClick does.</summary>
        public virtual bool PerformItemClick(View view, int position, long id)
        {
            var h = ItemClick;
            if (h == null) return false;
            h(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }
    }

    public abstract class AdapterView<T> : AdapterView where T : class, IAdapter
    {
        protected AdapterView(Context context) : base(context) { }
        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public abstract T Adapter { get; set; }
    }

    public abstract class AbsListView : AdapterView<IListAdapter>
    {
        protected AbsListView(Context context) : base(context) { }
        protected AbsListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int w, int h) : base(w, h) { }
            public LayoutParams(Context c, IAttributeSet attrs) : base(c, attrs) { }
        }
        public override ViewGroup.LayoutParams GenerateLayoutParams(IAttributeSet attrs) => new LayoutParams(Context, attrs);
        public int FirstVisiblePosition { get; protected set; }
        public void SmoothScrollByOffset(int offset) => FirstVisiblePosition = Math.Max(0, FirstVisiblePosition + offset);
    }

    /// <summary>A list: its rows are the adapter's views, rebuilt on the UI thread when the adapter changes.</summary>
    public class ListView : AbsListView
    {
        IListAdapter _adapter;
        readonly List<View> _headers = new List<View>(), _footers = new List<View>();
        List<View> _rows = new List<View>();
        bool _dirty;
        readonly Observer _observer;
        public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { _observer = new Observer(this); }

        sealed class Observer : DataSetObserver
        {
            readonly ListView _l;
            public Observer(ListView l) { _l = l; }
            public override void OnChanged() => _l.ScheduleRefresh();
            public override void OnInvalidated() => _l.ScheduleRefresh();
        }

        public override IListAdapter Adapter
        {
            // Returns the adapter as set, even when headers or footers exist; Android's getAdapter
            // then returns a HeaderViewListAdapter wrapping it.
            get => _adapter;
            set
            {
                _adapter?.UnregisterDataSetObserver(_observer);
                _adapter = value;
                _adapter?.RegisterDataSetObserver(_observer);
                FirstVisiblePosition = 0;
                ScheduleRefresh();
            }
        }
        void ScheduleRefresh()
        {
            _dirty = true;
            Host.Post(Refresh);
        }
        /// <summary>Builds the rows: headers, one view per adapter position, footers.</summary>
        public void Refresh()
        {
            if (!_dirty) return;
            _dirty = false;
            var old = _rows;
            var rows = new List<View>();
            int n = _adapter?.Count ?? 0;
            for (int i = 0; i < n; i++)
            {
                // Every position gets a view here, always with a null convertView; Android's
                // ListView builds only the rows on screen and passes recycled views back to the
                // adapter.
                var v = _adapter.GetView(i, null, this);
                if (v == null) throw new Java.Lang.NullPointerException("Adapter.getView returned null at " + i);
                if (v.Parent is ViewGroup g && g != this) g.RemoveView(v);
                v.Parent = this;
                rows.Add(v);
            }
            foreach (var v in old.Except(rows)) if (v.Parent == this) v.Parent = null;
            _rows = rows;
        }
        public override IReadOnlyList<View> Children { get { if (_dirty && Host.IsUiThread) Refresh(); return _headers.Concat(_rows).Concat(_footers).ToList(); } }
        public void AddHeaderView(View v, Java.Lang.Object data, bool isSelectable) { _headers.Add(v); v.Parent = this; }
        public void AddFooterView(View v) => AddFooterView(v, null, true);
        public void AddFooterView(View v, Java.Lang.Object data, bool isSelectable) { _footers.Add(v); v.Parent = this; }
        public int Count => _headers.Count + (_adapter?.Count ?? 0) + _footers.Count;
        public int SelectedItemPosition { get; private set; } = InvalidPosition;
        public void SetSelection(int position) { SelectedItemPosition = position; FirstVisiblePosition = Math.Max(0, position); }
        public void SetSelectionFromTop(int position, int y) => SetSelection(position);
        public int GetPositionForView(View view)
        {
            var all = Children.ToList();
            for (View v = view; v != null; v = v.Parent as View)
            {
                int i = all.IndexOf(v);
                if (i >= 0) return i;
                if (v.Parent == this) break;
            }
            return InvalidPosition;
        }
        /// <summary>The host picks row n (headers count first): the adapter id and ItemClick, as a tap does.</summary>
        public bool TapRow(int position)
        {
            var rows = Children;
            if (position < 0 || position >= rows.Count) return false;
            int adapterPos = position - _headers.Count;
            long id = _adapter != null && adapterPos >= 0 && adapterPos < _adapter.Count ? _adapter.GetItemId(adapterPos) : -1;
            return PerformItemClick(rows[position], position, id);
        }
        public override void AddView(View child, int index, ViewGroup.LayoutParams p) => throw new Java.Lang.RuntimeException("addView(View, LayoutParams) is not supported in AdapterView");
        public override void RemoveAllViews() => throw new Java.Lang.RuntimeException("removeAllViews() is not supported in AdapterView");
        public override string Describe() => Count + " rows";
    }
}

namespace Android.Database
{
    public abstract class DataSetObserver : Java.Lang.Object
    {
        public virtual void OnChanged() { }
        public virtual void OnInvalidated() { }
    }
}
