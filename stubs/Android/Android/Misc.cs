// Stand-in for the smaller Mono.Android namespaces: Android.Text, Android.Util, Android.Provider, Android.Locations,
// Android.Net, Android.Telephony, Android.Speech.Tts, Android.Media, Android.Preferences, Android.Support.Percent,
// and the namespaces the app only imports. Device values come from HostSettings, filled by the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Runtime;

namespace Java.Lang
{
    public interface ICharSequence : IJavaObject, IEnumerable<char> { int Length(); char CharAt(int index); }
    /// <summary>A string as a CharSequence (what TextView.TextFormatted and TextChangedEventArgs.Text carry).</summary>
    public class CharSequence : Object, ICharSequence
    {
        readonly string _s;
        public CharSequence(string s) { _s = s ?? ""; }
        public int Length() => _s.Length;
        public char CharAt(int index) => _s[index];
        public IEnumerator<char> GetEnumerator() => _s.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _s.GetEnumerator();
        public override string ToString() => _s;
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        Null = 0, ClassText = 1, ClassNumber = 2, ClassPhone = 3, ClassDatetime = 4, NumberFlagSigned = 4096, NumberFlagDecimal = 8192,
        TextFlagCapCharacters = 4096, TextFlagCapWords = 8192, TextFlagCapSentences = 16384, TextFlagMultiLine = 131072, TextFlagNoSuggestions = 524288,
        TextVariationPassword = 128, TextVariationEmailAddress = 32, NumberVariationPassword = 16, TextVariationVisiblePassword = 144
    }
    [Flags] public enum SpanTypes { ExclusiveExclusive = 33, ExclusiveInclusive = 34, InclusiveExclusive = 17, InclusiveInclusive = 18 }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(IEnumerable<char> text, int start, int before, int after) { Text = text; Start = start; BeforeCount = before; AfterCount = after; }
        public IEnumerable<char> Text { get; }
        public int Start { get; }
        public int BeforeCount { get; }
        public int AfterCount { get; }
    }
    public class AfterTextChangedEventArgs : EventArgs
    {
        public AfterTextChangedEventArgs(Java.Lang.ICharSequence editable) { Editable = editable; }
        public Java.Lang.ICharSequence Editable { get; }
    }

    public interface IInputFilter : IJavaObject { }
    public class InputFilterLengthFilter : Java.Lang.Object, IInputFilter
    {
        public InputFilterLengthFilter(int max) { Max = max; }
        public int Max { get; }
    }

    public class SpannableString : Java.Lang.CharSequence
    {
        readonly List<Tuple<object, int, int>> _spans = new List<Tuple<object, int, int>>();
        public SpannableString(string text) : base(text) { }
        public SpannableString(Java.Lang.ICharSequence text) : base(text?.ToString()) { }
        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags) => _spans.Add(Tuple.Create((object)what, start, end));
        public int SpanCount => _spans.Count;
    }

    public static class Html
    {
        /// <summary>The text of an HTML fragment, tags dropped and entities decoded.</summary>
        public static Java.Lang.ICharSequence FromHtml(string source)
        {
            var s = System.Text.RegularExpressions.Regex.Replace(source ?? "", "<br\\s*/?>|</p>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            s = System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", "");
            return new Java.Lang.CharSequence(System.Net.WebUtility.HtmlDecode(s));
        }
        public static Java.Lang.ICharSequence FromHtml(string source, FromHtmlOptions flags) => FromHtml(source);
    }
    public enum FromHtmlOptions { ModeLegacy = 0, ModeCompact = 63 }

    public static class TextUtils
    {
        public enum TruncateAt { Start = 0, Middle = 1, End = 2, Marquee = 3 }
        public static bool IsEmpty(string s) => string.IsNullOrEmpty(s);
    }
}

namespace Android.Text.Style
{
    public class StyleSpan : Java.Lang.Object
    {
        public StyleSpan(Android.Graphics.TypefaceStyle style) { Style = style; }
        public Android.Graphics.TypefaceStyle Style { get; }
    }
    public class ForegroundColorSpan : Java.Lang.Object { public ForegroundColorSpan(Android.Graphics.Color c) { } }
}

namespace Android.Text.Method
{
    public class PasswordTransformationMethod : Java.Lang.Object { public static PasswordTransformationMethod Instance => new PasswordTransformationMethod(); }
    public class ScrollingMovementMethod : Java.Lang.Object { }
}

namespace Android.Text.Format
{
    public static class DateFormat
    {
        public static bool Is24HourFormat(Context context) => true;
    }
}

namespace Android.Util
{
    public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2, Pt = 3, In = 4, Mm = 5 }

    public interface IAttributeSet : IJavaObject
    {
        int AttributeCount { get; }
        string GetAttributeName(int index);
        string GetAttributeValue(int index);
        string GetAttributeValue(string ns, string name);
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public float Density { get; set; }
        public float ScaledDensity { get; set; }
        public int DensityDpi { get; set; }
        public float Xdpi { get; set; }
        public float Ydpi { get; set; }
    }

    public static class TypedValue
    {
        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics m) =>
            unit == ComplexUnitType.Px ? value : unit == ComplexUnitType.Dip ? value * m.Density : unit == ComplexUnitType.Sp ? value * m.ScaledDensity : value * m.Xdpi / (unit == ComplexUnitType.In ? 1f : unit == ComplexUnitType.Mm ? 25.4f : 72f);
    }

    public static class Log
    {
        public static int Debug(string tag, string msg) { Console.Error.WriteLine("D/" + tag + ": " + msg); return 0; }
        public static int Info(string tag, string msg) { Console.Error.WriteLine("I/" + tag + ": " + msg); return 0; }
        public static int Warn(string tag, string msg) { Console.Error.WriteLine("W/" + tag + ": " + msg); return 0; }
        public static int Error(string tag, string msg) { Console.Error.WriteLine("E/" + tag + ": " + msg); return 0; }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS", ActionSecuritySettings = "android.settings.SECURITY_SETTINGS",
            ActionUsageAccessSettings = "android.settings.USAGE_ACCESS_SETTINGS", ActionSettings = "android.settings.SETTINGS", ActionWifiSettings = "android.settings.WIFI_SETTINGS",
            ActionDateSettings = "android.settings.DATE_SETTINGS";

        public class SettingNotFoundException : Java.Lang.Exception { public SettingNotFoundException(string name) : base(name) { } }

        static int Get(string name)
        {
            lock (HostSettings.SystemInts) if (HostSettings.SystemInts.TryGetValue(name, out var v)) return v;
            throw new SettingNotFoundException(name);
        }
        static int Get(string name, int def) { lock (HostSettings.SystemInts) return HostSettings.SystemInts.TryGetValue(name, out var v) ? v : def; }
        static bool Put(string name, int value) { lock (HostSettings.SystemInts) HostSettings.SystemInts[name] = value; return true; }

        public static class System
        {
            public const string ScreenBrightness = "screen_brightness", ScreenBrightnessMode = "screen_brightness_mode", ScreenOffTimeout = "screen_off_timeout";
            public const int ScreenBrightnessModeManual = 0, ScreenBrightnessModeAutomatic = 1;
            public static int GetInt(ContentResolver cr, string name) => Get(name);
            public static int GetInt(ContentResolver cr, string name, int def) => Get(name, def);
            public static bool PutInt(ContentResolver cr, string name, int value) => Put(name, value);
            public static bool CanWrite(Context context) => false;
        }

        public static class Secure
        {
            public const string AndroidId = "android_id", InstallNonMarketApps = "install_non_market_apps", LocationProvidersAllowed = "location_providers_allowed";
            public static int GetInt(ContentResolver cr, string name) => Get(name);
            public static int GetInt(ContentResolver cr, string name, int def) => Get(name, def);
            public static string GetString(ContentResolver cr, string name) => name == AndroidId ? HostSettings.AndroidId : null;
        }
    }

    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE", ExtraOutput = "output", ActionVideoCapture = "android.media.action.VIDEO_CAPTURE";
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string _s;
        Uri(string s) { _s = s; }
        public static Uri Parse(string uriString) => new Uri(uriString ?? throw new Java.Lang.NullPointerException("uriString"));
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);
        public string Scheme => _s.Contains(":") ? _s.Substring(0, _s.IndexOf(':')) : null;
        public string Path => Scheme == "file" ? _s.Substring(7) : _s.Contains("://") ? _s.Substring(_s.IndexOf('/', _s.IndexOf("://") + 3) is int i && i >= 0 ? i : _s.Length) : _s.Substring(_s.IndexOf(':') + 1);
        public string SchemeSpecificPart => _s.Substring(_s.IndexOf(':') + 1);
        public override string ToString() => _s;
        public override bool Equals(object obj) => obj is Uri u && u._s == _s;
        public override int GetHashCode() => _s.GetHashCode();
    }
}

namespace Android.Net.Wifi
{
    public class WifiManager : Java.Lang.Object { public bool IsWifiEnabled => false; }
}

namespace Android.Telephony
{
    public class TelephonyManager : Java.Lang.Object
    {
        public string DeviceId => HostSettings.DeviceId;
        public string Line1Number => HostSettings.Line1Number;
        public string SimSerialNumber => HostSettings.SimSerialNumber;
        public string SubscriberId => null;
        public string NetworkOperatorName => "";
    }
}

namespace Android.Locations
{
    public enum Availability { OutOfService = 0, TemporarilyUnavailable = 1, Available = 2 }

    public interface ILocationListener : IJavaObject
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Android.OS.Bundle extras);
    }

    public class Location : Java.Lang.Object
    {
        public Location(string provider) { Provider = provider; }
        public string Provider { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public float Speed { get; set; }
        public float Bearing { get; set; }
        public float Accuracy { get; set; }
        public long Time { get; set; }
        public Android.OS.Bundle Extras { get; set; }
        public bool HasSpeed => true;
        public bool HasBearing => true;
        public bool HasAltitude => true;
        public bool HasAccuracy => true;
        public override string ToString() => "Location[" + Provider + " " + Latitude + "," + Longitude + "]";
    }

    /// <summary>Location updates come only from the host (GPS fixes it is given), to the listeners on the UI thread.</summary>
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps", NetworkProvider = "network", PassiveProvider = "passive";
        static readonly List<Tuple<string, ILocationListener>> _listeners = new List<Tuple<string, ILocationListener>>();
        static readonly Dictionary<string, Location> _last = new Dictionary<string, Location>();

        public bool IsProviderEnabled(string provider) => provider == GpsProvider ? HostSettings.GpsEnabled : provider == NetworkProvider ? HostSettings.NetworkLocationEnabled : provider == PassiveProvider;
        public IList<string> AllProviders => new List<string> { GpsProvider, NetworkProvider, PassiveProvider };
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
        {
            lock (_listeners) _listeners.Add(Tuple.Create(provider, listener));
        }
        public void RemoveUpdates(ILocationListener listener) { lock (_listeners) _listeners.RemoveAll(l => l.Item2 == listener); }
        public Location GetLastKnownLocation(string provider) { lock (_last) return _last.TryGetValue(provider, out var l) ? l : null; }

        /// <summary>The host's fix: stored and handed to the listeners of its provider.</summary>
        public static void Deliver(Location location)
        {
            if (location.Time == 0) location.Time = Java.Lang.JavaSystem.CurrentTimeMillis();
            lock (_last) _last[location.Provider] = location;
            List<ILocationListener> ls;
            lock (_listeners) ls = _listeners.Where(l => l.Item1 == location.Provider || l.Item1 == PassiveProvider).Select(l => l.Item2).ToList();
            foreach (var l in ls) Host.Post(() => l.OnLocationChanged(location));
        }
        public static int ListenerCount { get { lock (_listeners) return _listeners.Count; } }
    }

    public class Address : Java.Lang.Object
    {
        readonly SortedDictionary<int, string> _lines = new SortedDictionary<int, string>();
        public Address(Java.Util.Locale locale) { }
        public string GetAddressLine(int index) => _lines.TryGetValue(index, out var l) ? l : null;
        public void SetAddressLine(int index, string line) => _lines[index] = line;
        public int MaxAddressLineIndex => _lines.Count == 0 ? -1 : _lines.Keys.Max();
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Locality { get; set; }
        public string CountryName { get; set; }
        public string PostalCode { get; set; }
        public string Thoroughfare { get; set; }
    }

    /// <summary>Reverse geocoding by the host's service (HostSettings.Geocoder); with none, "Service not Available" as on a device without one.</summary>
    public class Geocoder : Java.Lang.Object
    {
        public static Func<double, double, int, IList<Address>> Service;
        public Geocoder(Context context) { }
        public Geocoder(Context context, Java.Util.Locale locale) { }
        public static bool IsPresent => Service != null;
        public IList<Address> GetFromLocation(double latitude, double longitude, int maxResults) =>
            (Service ?? throw new Java.IO.IOException("Service not Available"))(latitude, longitude, maxResults);
        public Task<IList<Address>> GetFromLocationAsync(double latitude, double longitude, int maxResults) => Task.Run(() => GetFromLocation(latitude, longitude, maxResults));
    }
}

namespace Android.Speech.Tts
{
    public enum QueueMode { Flush = 0, Add = 1 }
    public enum OperationResult { Success = 0, Error = -1, Stopped = -2 }
    public enum LanguageAvailableResult { Available = 0, CountryAvailable = 1, CountryVarAvailable = 2, MissingData = -1, NotSupported = -2 }

    /// <summary>Speech goes to the host's message stream (it has no speaker); init succeeds on the UI thread.</summary>
    public class TextToSpeech : Java.Lang.Object
    {
        public interface IOnInitListener : IJavaObject { void OnInit([GeneratedEnum] OperationResult status); }
        bool _shut;
        public TextToSpeech(Context context, IOnInitListener listener) { Host.Post(() => listener?.OnInit(OperationResult.Success)); }
        public static readonly List<string> Spoken = new List<string>();
        public Java.Util.Locale Language { get; private set; }
        public LanguageAvailableResult SetLanguage(Java.Util.Locale loc) { Language = loc; return LanguageAvailableResult.Available; }
        public bool IsSpeaking => false;
        OperationResult Say(string text)
        {
            if (_shut) return OperationResult.Error;
            lock (Spoken) Spoken.Add(text);
            Host.Say("speech: " + text);
            return OperationResult.Success;
        }
        public OperationResult Speak(string text, QueueMode queueMode, IDictionary<string, string> @params) => Say(text);
        public OperationResult Speak(string text, QueueMode queueMode, Android.OS.Bundle @params, string utteranceId) => Say(text);
        public OperationResult Speak(Java.Lang.ICharSequence text, QueueMode queueMode, Android.OS.Bundle @params, string utteranceId) => Say(text?.ToString());
        public OperationResult Stop() => OperationResult.Success;
        public void Shutdown() => _shut = true;
    }
}

namespace Android.Media
{
    [Flags] public enum RingtoneType { Ringtone = 1, Notification = 2, Alarm = 4, All = 7 }
    public static class RingtoneManager
    {
        public static Android.Net.Uri GetDefaultUri(RingtoneType type) => Android.Net.Uri.Parse("content://settings/system/" + (type == RingtoneType.Notification ? "notification_sound" : type == RingtoneType.Alarm ? "alarm_alert" : "ringtone"));
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context context) => context.GetSharedPreferences(context.PackageName + "_preferences", FileCreationMode.Private);
    }
}

namespace Android.Support.Percent
{
    public class PercentLayoutHelper : Java.Lang.Object
    {
        public class PercentLayoutInfo : Java.Lang.Object
        {
            public float WidthPercent { get; set; } = -1f;
            public float HeightPercent { get; set; } = -1f;
            public float LeftMarginPercent { get; set; } = -1f;
            public float TopMarginPercent { get; set; } = -1f;
            public float RightMarginPercent { get; set; } = -1f;
            public float BottomMarginPercent { get; set; } = -1f;
            public float AspectRatio { get; set; }
        }
        internal static PercentLayoutInfo Read(IAttributeSetLike a)
        {
            var info = new PercentLayoutInfo();
            float P(string n) { var v = a?.Get(n); return v != null && float.TryParse(v.TrimEnd('%'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f / 100f : -1f; }
            info.WidthPercent = P("layout_widthPercent"); info.HeightPercent = P("layout_heightPercent");
            info.LeftMarginPercent = P("layout_marginLeftPercent"); info.TopMarginPercent = P("layout_marginTopPercent");
            info.RightMarginPercent = P("layout_marginRightPercent"); info.BottomMarginPercent = P("layout_marginBottomPercent");
            return info;
        }
        internal interface IAttributeSetLike { string Get(string name); }
        internal sealed class Attrs : IAttributeSetLike
        {
            readonly Android.Views.XmlAttributeSet _x;
            public Attrs(Android.Util.IAttributeSet a) { _x = a as Android.Views.XmlAttributeSet; }
            public string Get(string name) => _x?.Get(name);
        }
    }

    /// <summary>RelativeLayout whose children size by percent; the stand-in keeps the percentages.</summary>
    public class PercentRelativeLayout : Android.Widget.RelativeLayout
    {
        public PercentRelativeLayout(Context context) : base(context) { }
        public PercentRelativeLayout(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
        public override Android.Views.ViewGroup.LayoutParams GenerateLayoutParams(Android.Util.IAttributeSet attrs) => new LayoutParams(Context, attrs);
        protected override Android.Views.ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
        public new class LayoutParams : Android.Widget.RelativeLayout.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { PercentLayoutInfo = new PercentLayoutHelper.PercentLayoutInfo(); }
            public LayoutParams(Context c, Android.Util.IAttributeSet attrs) : base(c, attrs) { PercentLayoutInfo = PercentLayoutHelper.Read(new PercentLayoutHelper.Attrs(attrs)); }
            public PercentLayoutHelper.PercentLayoutInfo PercentLayoutInfo { get; }
        }
    }

    public class PercentFrameLayout : Android.Widget.FrameLayout
    {
        public PercentFrameLayout(Context context) : base(context) { }
        public PercentFrameLayout(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
    }
}

namespace Android.Support.V4.App
{
    public static class ActivityCompat
    {
        public static void FinishAffinity(Android.App.Activity activity) => activity.FinishAffinity();
    }
}

namespace Android.Webkit
{
    public class WebView : Android.Views.View
    {
        public WebView(Context context) : base(context) { }
        public WebView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
        public string Url { get; private set; }
        public void LoadUrl(string url) => Url = url;
    }
}

namespace Android.Opengl
{
    public class GLSurfaceView : Android.Views.View
    {
        public GLSurfaceView(Context context) : base(context) { }
    }
}

namespace Android.Graphics.Pdf
{
    public class PdfDocument : Java.Lang.Object { }
}
