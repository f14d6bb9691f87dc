// Stand-in for Android.Graphics and Android.Graphics.Drawables (Mono.Android): colours, bitmaps over
// System.Drawing, a canvas that draws into a bitmap, paints, typefaces from the app's Assets, drawables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Runtime;
using SD = System.Drawing;

namespace Android.Graphics
{
    public enum TypefaceStyle { Normal = 0, Bold = 1 }

    public struct Color : IEquatable<Color>
    {
        readonly int _argb;
        public Color(int argb) { _argb = argb; }
        public int ToArgb() => _argb;
        public static implicit operator int(Color c) => c._argb;
        public bool Equals(Color o) => _argb == o._argb;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => _argb;
        public static bool operator ==(Color a, Color b) => a._argb == b._argb;
        public static bool operator !=(Color a, Color b) => a._argb != b._argb;
        public override string ToString() => "#" + ((uint)_argb).ToString("X8");

        static readonly Dictionary<string, int> Names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "black", unchecked((int)0xFF000000) }, { "darkgray", unchecked((int)0xFF444444) }, { "gray", unchecked((int)0xFF888888) },
            { "lightgray", unchecked((int)0xFFCCCCCC) }, { "white", -1 }, { "red", unchecked((int)0xFFFF0000) }, { "green", unchecked((int)0xFF00FF00) },
            { "blue", unchecked((int)0xFF0000FF) }, { "yellow", unchecked((int)0xFFFFFF00) }, { "cyan", unchecked((int)0xFF00FFFF) },
            { "magenta", unchecked((int)0xFFFF00FF) }, { "transparent", 0 }, { "aqua", unchecked((int)0xFF00FFFF) }, { "fuchsia", unchecked((int)0xFFFF00FF) },
            { "lime", unchecked((int)0xFF00FF00) }, { "maroon", unchecked((int)0xFF800000) }, { "navy", unchecked((int)0xFF000080) },
            { "olive", unchecked((int)0xFF808000) }, { "purple", unchecked((int)0xFF800080) }, { "silver", unchecked((int)0xFFC0C0C0) }, { "teal", unchecked((int)0xFF008080) },
        };

        /// <summary>#RRGGBB, #AARRGGBB (and the #RGB/#ARGB of resource files) or a colour name; anything else throws, as on Android.</summary>
        public static Color ParseColor(string colorString)
        {
            if (string.IsNullOrEmpty(colorString)) throw new Java.Lang.IllegalArgumentException("Unknown color");
            if (colorString[0] == '#')
            {
                var h = colorString.Substring(1);
                // Android's parseColor throws on three- and four-digit forms; this stub doubles
                // each digit, so "#F80" becomes "FFFF8800".
                if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(c => new string(c, 2)));
                if (h.Length == 6) h = "FF" + h;
                if (h.Length != 8 || !uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var v)) throw new Java.Lang.IllegalArgumentException("Unknown color");
                return new Color(unchecked((int)v));
            }
            if (Names.TryGetValue(colorString, out var n)) return new Color(n);
            throw new Java.Lang.IllegalArgumentException("Unknown color");
        }

        public static Color Black => new Color(Names["black"]);
        public static Color Gray => new Color(Names["gray"]);
        public static Color LightGray => new Color(Names["lightgray"]);
        public static Color White => new Color(-1);
        public static Color Red => new Color(Names["red"]);
        public static Color Transparent => new Color(0);
        internal SD.Color ToSd() => SD.Color.FromArgb(_argb);
    }

    /// <summary>A bitmap over System.Drawing.</summary>
    public sealed class Bitmap : Java.Lang.Object
    {
        internal SD.Bitmap Image;
        internal Bitmap(SD.Bitmap image) { Image = image; }
        public int Width => Image?.Width ?? 0;
        public int Height => Image?.Height ?? 0;
        public void Recycle() { Image?.Dispose(); Image = null; }
        protected override void Dispose(bool disposing) { if (disposing) Recycle(); }
        SD.Bitmap Live => Image ?? throw new Java.Lang.IllegalStateException("Can't call on a recycled bitmap");

        public sealed class Config : Java.Lang.Object
        {
            Config() { }
            public static readonly Config Argb8888 = new Config(), Rgb565 = new Config(), Alpha8 = new Config(), Argb4444 = new Config();
        }
        public sealed class CompressFormat : Java.Lang.Object
        {
            internal readonly SD.Imaging.ImageFormat Format;
            CompressFormat(SD.Imaging.ImageFormat f) { Format = f; }
            /// <summary>
            /// Webp is saved as PNG here, so its bytes differ from the WebP that Android writes.
            /// </summary>
            public static readonly CompressFormat Png = new CompressFormat(SD.Imaging.ImageFormat.Png), Jpeg = new CompressFormat(SD.Imaging.ImageFormat.Jpeg), Webp = new CompressFormat(SD.Imaging.ImageFormat.Png);
        }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            if (width <= 0 || height <= 0) throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
            // The config is ignored and every bitmap is 32-bit ARGB, so Rgb565 keeps alpha here,
            // unlike on Android.
            return new Bitmap(new SD.Bitmap(width, height, SD.Imaging.PixelFormat.Format32bppArgb));
        }
        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            if (dstWidth <= 0 || dstHeight <= 0) throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
            var b = new SD.Bitmap(dstWidth, dstHeight, SD.Imaging.PixelFormat.Format32bppArgb);
            // The filter flag is ignored here, while Android uses it to choose bilinear filtering.
            using (var g = SD.Graphics.FromImage(b)) g.DrawImage(src.Live, 0, 0, dstWidth, dstHeight);
            return new Bitmap(b);
        }
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            // Quality is ignored here, while Android uses it for JPEG and WebP.
            Live.Save(stream, format.Format);
            return true;
        }
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds;
            public int InSampleSize = 1;
            public int OutWidth, OutHeight;
            public string OutMimeType;
        }

        static Bitmap Decode(Stream s, Options o)
        {
            SD.Bitmap img;
            try { img = new SD.Bitmap(s); _ = img.Size; } // libgdiplus takes bytes that are no image and fails at the first read of its size
            catch (ArgumentException) { if (o != null) { o.OutWidth = -1; o.OutHeight = -1; } return null; }
            // Any decoded format other than PNG is reported as "image/jpeg" here, while Android
            // reports the real type.
            if (o != null) { o.OutWidth = img.Width; o.OutHeight = img.Height; o.OutMimeType = "image/" + (img.RawFormat.Equals(SD.Imaging.ImageFormat.Png) ? "png" : "jpeg"); }
            if (o != null && o.InJustDecodeBounds) { img.Dispose(); return null; }
            int n = o == null || o.InSampleSize <= 1 ? 1 : o.InSampleSize;
            var copy = new SD.Bitmap(Math.Max(1, img.Width / n), Math.Max(1, img.Height / n), SD.Imaging.PixelFormat.Format32bppArgb);
            using (var g = SD.Graphics.FromImage(copy)) g.DrawImage(img, 0, 0, copy.Width, copy.Height);
            img.Dispose();
            return new Bitmap(copy);
        }
        public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id) => DecodeResource(res, id, null);
        public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id, Options opts)
        {
            using (var s = File.OpenRead(Host.ResourceFile("Drawable", id))) return Decode(s, opts);
        }
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => DecodeByteArray(data, offset, length, null);
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
        {
            if (data == null) throw new Java.Lang.NullPointerException();
            using (var s = new MemoryStream(data, offset, length)) return Decode(s, opts);
        }
        public static Bitmap DecodeFile(string pathName, Options opts)
        {
            if (!File.Exists(pathName)) return null;
            using (var s = File.OpenRead(pathName)) return Decode(s, opts);
        }
    }

    public class Path : Java.Lang.Object
    {
        internal readonly List<SD.PointF[]> Strokes = new List<SD.PointF[]>();
        List<SD.PointF> _cur;
        public void MoveTo(float x, float y) { _cur = new List<SD.PointF> { new SD.PointF(x, y) }; Strokes.Add(null); }
        public void LineTo(float x, float y) { if (_cur == null) MoveTo(0, 0); _cur.Add(new SD.PointF(x, y)); Strokes[Strokes.Count - 1] = _cur.ToArray(); }
    }

    public class Paint : Java.Lang.Object
    {
        public Paint() { }
        public sealed class Style : Java.Lang.Object
        {
            Style() { }
            public static readonly Style Fill = new Style(), Stroke = new Style(), FillAndStroke = new Style();
        }
        public bool AntiAlias { get; set; }
        public Color Color { get; set; } = Color.Black;
        public float StrokeWidth { get; set; }
        public Style CurrentStyle { get; private set; } = Style.Fill;
        public void SetStyle(Style style) => CurrentStyle = style;
    }

    /// <summary>A canvas; over a bitmap it draws for real, else (a view's OnDraw) it only counts the calls.</summary>
    public class Canvas : Java.Lang.Object
    {
        readonly Bitmap _bmp;
        readonly int _w, _h;
        public Canvas(Bitmap bitmap) { _bmp = bitmap; _w = bitmap.Width; _h = bitmap.Height; }
        public int Width => _w;
        public int Height => _h;
        public int DrawCalls { get; private set; }
        void Draw(Action<SD.Graphics> a)
        {
            DrawCalls++;
            if (_bmp?.Image == null) return;
            // Antialiasing is always on here, whatever Paint.AntiAlias says, while Android smooths
            // edges only when that flag is set.
            using (var g = SD.Graphics.FromImage(_bmp.Image)) { g.SmoothingMode = SD.Drawing2D.SmoothingMode.AntiAlias; a(g); }
        }
        /// <summary>
        /// Caps and joins are always round here, while an Android Paint defaults to butt caps and
        /// miter joins.
        /// </summary>
        static SD.Pen Pen(Paint p) => new SD.Pen(p.Color.ToSd(), Math.Max(1f, p.StrokeWidth)) { StartCap = SD.Drawing2D.LineCap.Round, EndCap = SD.Drawing2D.LineCap.Round, LineJoin = SD.Drawing2D.LineJoin.Round };
        public void DrawColor(Color c) => Draw(g => g.Clear(c.ToSd()));
        public void DrawLines(float[] pts, Paint p) => Draw(g => { using (var pen = Pen(p)) for (int i = 0; i + 3 < pts.Length; i += 4) g.DrawLine(pen, pts[i], pts[i + 1], pts[i + 2], pts[i + 3]); });
        public void DrawLines(float[] pts, int offset, int count, Paint p) => DrawLines(pts.Skip(offset).Take(count).ToArray(), p);
        public void DrawCircle(float cx, float cy, float r, Paint p) => Draw(g =>
        {
            if (p.CurrentStyle == Paint.Style.Stroke) { using (var pen = Pen(p)) g.DrawEllipse(pen, cx - r, cy - r, 2 * r, 2 * r); }
            else using (var b = new SD.SolidBrush(p.Color.ToSd())) g.FillEllipse(b, cx - r, cy - r, 2 * r, 2 * r);
        });
        public void DrawPath(Path path, Paint p) => Draw(g => { using (var pen = Pen(p)) foreach (var s in path.Strokes.Where(s => s != null && s.Length > 1)) g.DrawLines(pen, s); });
    }

    /// <summary>A typeface; CreateFromAsset needs the font file under the app's Assets/, as on Android.</summary>
    public class Typeface : Java.Lang.Object
    {
        Typeface(string name, TypefaceStyle style) { Name = name; Style = style; }
        public string Name { get; }
        public TypefaceStyle Style { get; }
        public static Typeface CreateFromAsset(Android.Content.Res.AssetManager mgr, string path)
        {
            if (!File.Exists(System.IO.Path.Combine(Host.AssetsFolder, path))) throw new Java.Lang.RuntimeException("Font asset not found " + path);
            return new Typeface(path, TypefaceStyle.Normal);
        }
        public override string ToString() => Name;
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public string Name { get; protected set; }
        public virtual int IntrinsicWidth => -1;
        public virtual int IntrinsicHeight => -1;
        public override string ToString() => Name ?? GetType().Name;

        /// <summary>Resources/drawable/NAME.png (or .xml); NotFoundException when missing, as on Android.</summary>
        internal static Drawable FromResource(int id) => new ResourceDrawable(Host.ResourceFile("Drawable", id), Host.ResourceName("Drawable", id));
    }

    sealed class ResourceDrawable : Drawable
    {
        readonly int _w = -1, _h = -1;
        public ResourceDrawable(string file, string name)
        {
            Name = name;
            if (!file.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return;
            var head = new byte[24];
            using (var s = File.OpenRead(file)) if (s.Read(head, 0, 24) < 24) return;
            _w = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
            _h = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
        }
        public override int IntrinsicWidth => _w;
        public override int IntrinsicHeight => _h;
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) { Color = color; Name = color.ToString(); }
        public Color Color { get; set; }
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Bitmap bitmap) { Bitmap = bitmap; Name = "bitmap"; }
        public Bitmap Bitmap { get; }
        public override int IntrinsicWidth => Bitmap?.Width ?? -1;
        public override int IntrinsicHeight => Bitmap?.Height ?? -1;
    }

    public class GradientDrawable : Drawable
    {
        public GradientDrawable() { Name = "gradient"; }
        public Color Color { get; private set; }
        public int StrokeWidth { get; private set; }
        public Color StrokeColor { get; private set; }
        public void SetColor(int argb) => Color = new Color(argb);
        public void SetStroke(int width, Color color) { StrokeWidth = width; StrokeColor = color; }
    }
}
