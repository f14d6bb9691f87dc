// Stand-in for SignaturePad.SignaturePadView (the Signature Pad component 1.x, served by no registry):
// strokes are drawn in (a tap of the host's finger draws one), GetImage renders them into a bitmap.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using AColor = Android.Graphics.Color;

namespace SignaturePad
{
    public class SignaturePadView : RelativeLayout
    {
        readonly List<PointF[]> _strokes = new List<PointF[]>();

        public SignaturePadView(Context context) : base(context) { Init(); }
        public SignaturePadView(Context context, IAttributeSet attrs) : base(context, attrs) { Init(); }
        public SignaturePadView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs) { Init(); }

        void Init()
        {
            SignaturePrompt = new TextView(Context) { Text = "X" };
            Caption = new TextView(Context) { Text = "Sign here" };
            ClearLabel = new TextView(Context) { Text = "Clear", Visibility = ViewStates.Invisible };
            ClearLabel.Click += (s, e) => Clear();
            // The host's finger: a tap on the pad draws a stroke across it.
            Click += (s, e) => AddStroke(new[] { new PointF(10, 10), new PointF(90, 40), new PointF(160, 15) });
            AddView(SignaturePrompt);
            AddView(Caption);
            AddView(ClearLabel);
        }

        public TextView SignaturePrompt { get; private set; }
        public TextView Caption { get; private set; }
        public TextView ClearLabel { get; private set; }
        public AColor BackgroundColor { get; set; } = AColor.Black;
        public AColor StrokeColor { get; set; } = AColor.White;
        public float StrokeWidth { get; set; } = 2f;
        public bool IsBlank => _strokes.Count == 0;

        /// <summary>All points, strokes separated by PointF.Empty, as the component gives them.</summary>
        public PointF[] Points => _strokes.SelectMany((s, i) => i == 0 ? s : new[] { PointF.Empty }.Concat(s)).ToArray();
        public IReadOnlyList<PointF[]> Strokes => _strokes.ToList();

        /// <summary>A stroke drawn on the pad (the host's finger).</summary>
        public void AddStroke(IEnumerable<PointF> points)
        {
            var s = points.ToArray();
            if (s.Length == 0) return;
            _strokes.Add(s);
            ClearLabel.Visibility = ViewStates.Visible;
        }

        public void Clear()
        {
            _strokes.Clear();
            ClearLabel.Visibility = ViewStates.Invisible;
        }

        public Android.Graphics.Bitmap GetImage(bool shouldCrop = true) => GetImage(StrokeColor, BackgroundColor, shouldCrop);
        public Android.Graphics.Bitmap GetImage(AColor strokeColor, AColor fillColor, bool shouldCrop = true) =>
            GetImage(strokeColor, fillColor, new SizeF(Math.Max(1, Width), Math.Max(1, Height)), shouldCrop);
        public Android.Graphics.Bitmap GetImage(AColor strokeColor, AColor fillColor, SizeF size, bool shouldCrop = true) =>
            GetImage(strokeColor, fillColor, size, shouldCrop, true);

        /// <summary>The strokes scaled into an image of the given size (cropped to them when asked).</summary>
        public Android.Graphics.Bitmap GetImage(AColor strokeColor, AColor fillColor, SizeF size, bool shouldCrop, bool keepAspectRatio)
        {
            if (IsBlank) return null;
            var all = _strokes.SelectMany(s => s).ToList();
            RectangleF src = shouldCrop
                ? RectangleF.FromLTRB(all.Min(p => p.X), all.Min(p => p.Y), all.Max(p => p.X), all.Max(p => p.Y))
                : new RectangleF(0, 0, Math.Max(Width, all.Max(p => p.X)), Math.Max(Height, all.Max(p => p.Y)));
            float sw = Math.Max(1f, src.Width), sh = Math.Max(1f, src.Height);
            float sx = (size.Width - StrokeWidth * 2) / sw, sy = (size.Height - StrokeWidth * 2) / sh;
            if (keepAspectRatio) sx = sy = Math.Min(sx, sy);
            var bmp = Android.Graphics.Bitmap.CreateBitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height), Android.Graphics.Bitmap.Config.Argb8888);
            var canvas = new Android.Graphics.Canvas(bmp);
            canvas.DrawColor(fillColor);
            var path = new Android.Graphics.Path();
            foreach (var s in _strokes)
            {
                path.MoveTo((s[0].X - src.Left) * sx + StrokeWidth, (s[0].Y - src.Top) * sy + StrokeWidth);
                foreach (var p in s.Skip(1).DefaultIfEmpty(s[0])) path.LineTo((p.X - src.Left) * sx + StrokeWidth, (p.Y - src.Top) * sy + StrokeWidth);
            }
            canvas.DrawPath(path, new Android.Graphics.Paint { Color = strokeColor, StrokeWidth = StrokeWidth, AntiAlias = true });
            return bmp;
        }

        public override string Describe() => IsBlank ? "signature pad (blank)" : "signature pad (" + _strokes.Count + " strokes)";
    }
}
