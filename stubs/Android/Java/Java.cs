// Stand-in for the Java namespaces of Mono.Android (Java.Lang, Java.IO, Java.Util, Java.Util.Zip, Java.Text):
// plain .NET objects with the members that 009/010 call.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Java.Lang
{
    /// <summary>Base of every "Java" object; View.Tag holds one, with the implicit conversions Xamarin gives.</summary>
    public class Object : Android.Runtime.IJavaObject
    {
        public Object() { }
        public virtual void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { }

        public static implicit operator Object(string v) => v == null ? null : new String(v);
        public static implicit operator Object(int v) => new Integer(v);
        public static implicit operator Object(long v) => new Long(v);
        public static implicit operator Object(bool v) => new Boolean(v);
        public static implicit operator Object(float v) => new Float(v);
        public static implicit operator Object(double v) => new Double(v);
        public static explicit operator string(Object o) => o?.ToString();
        public static explicit operator int(Object o) => o is Integer i ? i.Value : Convert.ToInt32(Unwrap(o));
        public static explicit operator long(Object o) => o is Long l ? l.Value : Convert.ToInt64(Unwrap(o));
        public static explicit operator bool(Object o) => o is Boolean b ? b.Value : Convert.ToBoolean(Unwrap(o));
        public static explicit operator float(Object o) => o is Float f ? f.Value : Convert.ToSingle(Unwrap(o));
        public static explicit operator double(Object o) => o is Double d ? d.Value : Convert.ToDouble(Unwrap(o));
        static object Unwrap(Object o)
        {
            if (o == null) throw new NullPointerException();
            if (o is IBoxed b) return b.Boxed;
            throw new ClassCastException(o.GetType().FullName);
        }
    }

    internal interface IBoxed { object Boxed { get; } }

    public class Boxed<T> : Object, IBoxed
    {
        public Boxed(T value) { Value = value; }
        public T Value { get; }
        object IBoxed.Boxed => Value;
        public override string ToString() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
        public override bool Equals(object obj) => obj is Boxed<T> o && EqualityComparer<T>.Default.Equals(Value, o.Value);
        public override int GetHashCode() => EqualityComparer<T>.Default.GetHashCode(Value);
    }

    public sealed class String : Boxed<string> { public String(string v) : base(v) { } public override string ToString() => Value; }
    public class Integer : Boxed<int> { public Integer(int v) : base(v) { } public int IntValue() => Value; }
    public class Long : Boxed<long> { public Long(long v) : base(v) { } }
    public class Float : Boxed<float> { public Float(float v) : base(v) { } }
    public class Double : Boxed<double> { public Double(double v) : base(v) { } }
    public class Boolean : Boxed<bool>
    {
        public Boolean(bool v) : base(v) { }
        public override string ToString() => Value ? "true" : "false";
        public static implicit operator bool(Boolean b) => b.Value;
    }

    public class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
    }
    public class Exception : Throwable { public Exception() { } public Exception(string m) : base(m) { } }
    public class RuntimeException : Exception { public RuntimeException() { } public RuntimeException(string m) : base(m) { } }
    public class NullPointerException : RuntimeException { public NullPointerException() { } public NullPointerException(string m) : base(m) { } }
    public class ClassCastException : RuntimeException { public ClassCastException(string m) : base(m) { } }
    public class IllegalStateException : RuntimeException { public IllegalStateException(string m) : base(m) { } }
    public class UnsupportedOperationException : RuntimeException { public UnsupportedOperationException() { } }
    public class IllegalArgumentException : RuntimeException { public IllegalArgumentException(string m) : base(m) { } }
}

namespace Java.IO
{
    /// <summary>java.io.File over a path.</summary>
    public class File : Java.Lang.Object
    {
        public File(string path) { Path = path; }
        public File(string parent, string child) { Path = System.IO.Path.Combine(parent ?? "", child); }
        public File(File parent, string child) : this(parent?.Path, child) { }
        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        public bool Exists() => System.IO.File.Exists(Path) || Directory.Exists(Path);
        public bool Mkdirs()
        {
            if (Directory.Exists(Path)) return false;
            Directory.CreateDirectory(Path);
            return true;
        }
        public override string ToString() => Path;
    }
    public class IOException : Java.Lang.Exception { public IOException(string m) : base(m) { } }
}

namespace Java.Util
{
    public enum TimeZoneStyle { Long = 1 }

    /// <summary>java.util.TimeZone over the system's time zones.</summary>
    public class TimeZone : Java.Lang.Object
    {
        readonly TimeZoneInfo _tz;
        TimeZone(TimeZoneInfo tz) { _tz = tz; }
        public static TimeZone Default => new TimeZone(TimeZoneInfo.Local);
        public int RawOffset => (int)_tz.BaseUtcOffset.TotalMilliseconds;
        public int DSTSavings => _tz.SupportsDaylightSavingTime ? 3600000 : 0;
        public static string[] GetAvailableIDs() => TimeZoneInfo.GetSystemTimeZones().Select(z => z.Id).ToArray();
        public static TimeZone GetTimeZone(string id)
        {
            try { return new TimeZone(TimeZoneInfo.FindSystemTimeZoneById(id)); }
            catch (System.Exception) { return new TimeZone(TimeZoneInfo.Utc); }
        }
        public string GetDisplayName(bool daylight, TimeZoneStyle style)
        {
            string name = daylight ? _tz.DaylightName : _tz.StandardName;
            // The style argument has no effect in this stub. Both branches give the zone's full
            // standard or daylight name, falling back to its ID when that name is empty. Java
            // would give a short abbreviation for the short style.
            return style == TimeZoneStyle.Long || string.IsNullOrEmpty(name) ? (string.IsNullOrEmpty(name) ? _tz.Id : name) : name;
        }
        public override string ToString() => _tz.Id;
    }

    public class Calendar : Java.Lang.Object
    {
        public static Calendar Instance => new Calendar();
        public TimeZone TimeZone { get; set; } = TimeZone.Default;
    }

    /// <summary>java.util.Date: milliseconds since 1970 UTC.</summary>
    public class Date : Java.Lang.Object
    {
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public Date(long millis) { Time = millis; }
        public Date(int year, int month, int day, int hrs, int min, int sec)
        {
            var local = new DateTime(year + 1900, 1, 1).AddMonths(month).AddDays(day - 1).AddHours(hrs).AddMinutes(min).AddSeconds(sec);
            Time = (long)(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeZoneInfo.Local) - Epoch).TotalMilliseconds;
        }
        public long Time { get; set; }
        internal DateTime ToLocal() => Epoch.AddMilliseconds(Time).ToLocalTime();
        /// <summary>
        /// Unlike Java's Date.toString, this format leaves out the time zone name between the time
        /// and the year.
        /// </summary>
        public override string ToString() => ToLocal().ToString("ddd MMM dd HH:mm:ss yyyy");
    }

    public class Locale : Java.Lang.Object
    {
        public Locale(string language, string country = "") { Language = language; Country = country; }
        public string Language { get; }
        public string Country { get; }
        public static Locale Default => new Locale(System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName,
            System.Globalization.CultureInfo.CurrentCulture.Name.Contains("-") ? System.Globalization.CultureInfo.CurrentCulture.Name.Split('-')[1] : "");
        public static Locale English => new Locale("en");
        public override string ToString() => string.IsNullOrEmpty(Country) ? Language : Language + "_" + Country;
    }
}

namespace Java.Util.Zip
{
    public class ZipEntry : Java.Lang.Object
    {
        internal ZipEntry(ZipArchiveEntry e) { Name = e.FullName; Time = e.LastWriteTime.ToUnixTimeMilliseconds(); Size = e.Length; IsDirectory = e.FullName.EndsWith("/"); }
        public string Name { get; }
        public long Time { get; }
        public long Size { get; }
        public bool IsDirectory { get; }
    }

    /// <summary>java.util.zip.ZipFile over System.IO.Compression.</summary>
    public class ZipFile : Java.Lang.Object
    {
        readonly ZipArchive _zip;
        public ZipFile(string name) { _zip = System.IO.Compression.ZipFile.OpenRead(name); }
        public ZipEntry GetEntry(string name) { var e = _zip.GetEntry(name); return e == null ? null : new ZipEntry(e); }
        public void Close() => _zip.Dispose();
    }

    /// <summary>java.util.zip.ZipInputStream: walk the entries of a zip stream and read each one.</summary>
    public class ZipInputStream : Stream
    {
        readonly ZipArchive _zip;
        readonly IEnumerator<ZipArchiveEntry> _entries;
        Stream _current;
        public ZipInputStream(Stream input) { _zip = new ZipArchive(input, ZipArchiveMode.Read); _entries = _zip.Entries.ToList().GetEnumerator(); }
        public ZipEntry NextEntry
        {
            get
            {
                _current?.Dispose(); _current = null;
                if (!_entries.MoveNext()) return null;
                _current = _entries.Current.Open();
                return new ZipEntry(_entries.Current);
            }
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_current == null) return -1;
            int n = _current.Read(buffer, offset, count);
            return n == 0 ? -1 : n;
        }
        protected override void Dispose(bool disposing) { if (disposing) { _current?.Dispose(); _zip.Dispose(); } base.Dispose(disposing); }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

namespace Java.Text
{
    /// <summary>java.text.SimpleDateFormat: the Java pattern letters the code uses map onto .NET's.</summary>
    public class SimpleDateFormat : Java.Lang.Object
    {
        readonly string _pattern;
        public SimpleDateFormat(string pattern) { _pattern = pattern; }
        public string Format(Java.Util.Date date) => date.ToLocal().ToString(ToNet(_pattern));
        static string ToNet(string p) => p.Replace("a", "tt").Replace("E", "ddd").Replace("u", "d");
    }
}
