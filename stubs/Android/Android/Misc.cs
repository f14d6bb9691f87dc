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
    public interface ICharSequence : IJavaObject, IEnumerable<char> { }
    /// <summary>A string as a CharSequence (what TextChangedEventArgs.Text carries).</summary>
    public class CharSequence : Object, ICharSequence
    {
        readonly string _s;
        public CharSequence(string s) { _s = s ?? ""; }
        public int Length() => _s.Length;
        public IEnumerator<char> GetEnumerator() => _s.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _s.GetEnumerator();
        public override string ToString() => _s;
    }
}

namespace Android.Text
{
    [Flags] public enum InputTypes { ClassText = 1, ClassNumber = 2, NumberFlagDecimal = 8192 }
    [Flags] public enum SpanTypes { ExclusiveExclusive = 33 }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(IEnumerable<char> text, int start, int before, int after) { Text = text; Start = start; BeforeCount = before; AfterCount = after; }
        public IEnumerable<char> Text { get; }
        public int Start { get; }
        public int BeforeCount { get; }
        public int AfterCount { get; }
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
        /// <summary>
        /// The flags are not kept and the text is not styled. Android uses the flags to decide
        /// whether the span grows when text is typed at its ends.
        /// </summary>
        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags) => _spans.Add(Tuple.Create((object)what, start, end));
    }

    public static class Html
    {
        /// <summary>The text of an HTML fragment, tags dropped and entities decoded.</summary>
        public static Java.Lang.ICharSequence FromHtml(string source)
        {
            // Only line breaks survive here. Android's FromHtml returns a Spanned that keeps bold,
            // italics and links as spans.
            var s = System.Text.RegularExpressions.Regex.Replace(source ?? "", "<br\\s*/?>|</p>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            s = System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", "");
            return new Java.Lang.CharSequence(System.Net.WebUtility.HtmlDecode(s));
        }
    }
}

namespace Android.Text.Style
{
    public class StyleSpan : Java.Lang.Object
    {
        public StyleSpan(Android.Graphics.TypefaceStyle style) { Style = style; }
        public Android.Graphics.TypefaceStyle Style { get; }
    }
}

namespace Android.Text.Method
{
    public class ScrollingMovementMethod : Java.Lang.Object { }
}

namespace Android.Text.Format
{
    public static class DateFormat { }
}

namespace Android.Util
{
    public enum ComplexUnitType { Px = 0, Sp = 2 }

    public interface IAttributeSet : IJavaObject { }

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
            public static int GetInt(ContentResolver cr, string name) => Get(name);
            /// <summary>
            /// This always stores the value and returns true. On Android, an app without the
            /// WRITE_SETTINGS permission gets a SecurityException instead.
            /// </summary>
            public static bool PutInt(ContentResolver cr, string name, int value) => Put(name, value);
        }

        public static class Secure
        {
            public const string AndroidId = "android_id", InstallNonMarketApps = "install_non_market_apps", LocationProvidersAllowed = "location_providers_allowed";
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
        public override string ToString() => _s;
        public override bool Equals(object obj) => obj is Uri u && u._s == _s;
        public override int GetHashCode() => _s.GetHashCode();
    }
}

namespace Android.Net.Wifi
{
    public class WifiManager : Java.Lang.Object { }
}

namespace Android.Telephony
{
    public class TelephonyManager : Java.Lang.Object
    {
        public string DeviceId => HostSettings.DeviceId;
        public string Line1Number => HostSettings.Line1Number;
        public string SimSerialNumber => HostSettings.SimSerialNumber;
    }
}

namespace Android.Locations
{
    public enum Availability { }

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
        public override string ToString() => "Location[" + Provider + " " + Latitude + "," + Longitude + "]";
    }

    /// <summary>Location updates come only from the host (GPS fixes it is given), to the listeners on the UI thread.</summary>
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps", NetworkProvider = "network", PassiveProvider = "passive";
        static readonly List<Tuple<string, ILocationListener>> _listeners = new List<Tuple<string, ILocationListener>>();
        static readonly Dictionary<string, Location> _last = new Dictionary<string, Location>();

        public bool IsProviderEnabled(string provider) => provider == GpsProvider ? HostSettings.GpsEnabled : provider == NetworkProvider ? HostSettings.NetworkLocationEnabled : provider == PassiveProvider;
        /// <summary>
        /// minTime and minDistance are ignored, so every fix the host delivers reaches the
        /// listener. Android also throws a SecurityException without location permission.
        /// </summary>
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
        {
            lock (_listeners) _listeners.Add(Tuple.Create(provider, listener));
        }
        public void RemoveUpdates(ILocationListener listener) { lock (_listeners) _listeners.RemoveAll(l => l.Item2 == listener); }

        /// <summary>The host's fix: stored and handed to the listeners of its provider.</summary>
        public static void Deliver(Location location)
        {
            if (location.Time == 0) location.Time = Java.Lang.JavaSystem.CurrentTimeMillis();
            lock (_last) _last[location.Provider] = location;
            List<ILocationListener> ls;
            lock (_listeners) ls = _listeners.Where(l => l.Item1 == location.Provider || l.Item1 == PassiveProvider).Select(l => l.Item2).ToList();
            foreach (var l in ls) Host.Post(() => l.OnLocationChanged(location));
        }
    }

    public class Address : Java.Lang.Object
    {
        readonly SortedDictionary<int, string> _lines = new SortedDictionary<int, string>();
        public string GetAddressLine(int index) => _lines.TryGetValue(index, out var l) ? l : null;
        public int MaxAddressLineIndex => _lines.Count == 0 ? -1 : _lines.Keys.Max();
    }

    /// <summary>Reverse geocoding by the host's service (Geocoder.Service); with none, "Service not Available" as on a device without one.</summary>
    public class Geocoder : Java.Lang.Object
    {
        public static Func<double, double, int, IList<Address>> Service;
        public Geocoder(Context context, Java.Util.Locale locale) { }
        public IList<Address> GetFromLocation(double latitude, double longitude, int maxResults) =>
            (Service ?? throw new Java.IO.IOException("Service not Available"))(latitude, longitude, maxResults);
        public Task<IList<Address>> GetFromLocationAsync(double latitude, double longitude, int maxResults) => Task.Run(() => GetFromLocation(latitude, longitude, maxResults));
    }
}

namespace Android.Speech.Tts
{
    public enum QueueMode { Flush = 0, Add = 1 }
    public enum OperationResult { Success = 0, Error = -1 }
    public enum LanguageAvailableResult { Available = 0 }

    /// <summary>Speech goes to the host's message stream (it has no speaker); init succeeds on the UI thread.</summary>
    public class TextToSpeech : Java.Lang.Object
    {
        public interface IOnInitListener : IJavaObject { void OnInit([GeneratedEnum] OperationResult status); }
        bool _shut;
        public TextToSpeech(Context context, IOnInitListener listener) { Host.Post(() => listener?.OnInit(OperationResult.Success)); }
        public static readonly List<string> Spoken = new List<string>();
        public Java.Util.Locale Language { get; private set; }
        /// <summary>
        /// Every locale is reported available. Android can answer that the language is missing or
        /// not supported.
        /// </summary>
        public LanguageAvailableResult SetLanguage(Java.Util.Locale loc) { Language = loc; return LanguageAvailableResult.Available; }
        /// <summary>
        /// This is always false here, even right after Speak, since nothing is played.
        /// </summary>
        public bool IsSpeaking => false;
        OperationResult Say(string text)
        {
            if (_shut) return OperationResult.Error;
            lock (Spoken) Spoken.Add(text);
            Host.Say("speech: " + text);
            return OperationResult.Success;
        }
        /// <summary>
        /// The queue mode is ignored. With Flush, Android drops what is still waiting to be spoken.
        /// </summary>
        public OperationResult Speak(string text, QueueMode queueMode, IDictionary<string, string> @params) => Say(text);
        public OperationResult Speak(string text, QueueMode queueMode, Android.OS.Bundle @params, string utteranceId) => Say(text);
        public OperationResult Stop() => OperationResult.Success;
        public void Shutdown() => _shut = true;
    }
}

namespace Android.Media
{
    [Flags] public enum RingtoneType { Notification = 2, Alarm = 4 }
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
}

namespace Android.Support.V4.App
{
    public static class ActivityCompat { }
}

namespace Android.Webkit
{
    public class WebView : Android.Views.View
    {
        public WebView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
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
