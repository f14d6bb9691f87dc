/*
 * Draws a seven-point fuel-usage line with a dot on the last point. The x positions are fixed
 * percentages of the canvas width, and the y positions are scaled against FuelViewModel's
 * nominated fuel usage. Setting FuelValues replaces the array and invalidates the view, so OnDraw
 * repaints with the new data. Every constructor runs Initialise, which builds the grey stroke
 * paint, the blue dot paint and a zeroed seven-value array.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using System.Collections.Generic;

namespace MelbeMex.Transport.Mobile.Logistics.Views
{
    public class FuelGraphView : View
    {
        private readonly FuelViewModel _fuelViewModel = ServiceContainer.Resolve<FuelViewModel>();

        private Paint _paint;
        private Paint _paintEndPoint;

        private float[] _fuelValues;
        /// <summary>
        /// OnDraw reads indices 0 to 6, so any array assigned here needs at least seven values.
        /// </summary>
        public float[] FuelValues
        {
            get { return _fuelValues; }
            set
            {
                _fuelValues = value;

                Invalidate();
            }
        }

        /// <summary>
        /// These are the x positions of the seven points as percent of the canvas width; on a 500
        /// px canvas the fourth point sits at 49 * 5 = 245 px.
        /// </summary>
        private int[] _xPercentage = new int[] { 1, 17, 33, 49, 65, 80, 97 };
        /// <summary>
        /// The y values are percent from the top: 91.2 is the baseline for zero usage, 6.59 the top
        /// of the scale, and 57.1 where the nominated usage lands.
        /// </summary>
        private float _y0Percentage = 91.2f;
        private float _yMaxPercentage = 6.59f;
        private float _nomPercentage = 57.1f;

        public FuelGraphView(Context context) : base(context)
        {
            Initialise();
        }

        public FuelGraphView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialise();
        }

        public FuelGraphView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            Initialise();
        }

        public FuelGraphView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
            Initialise();
        }

        void Initialise()
        {
            _paint = new Paint()
            {
                AntiAlias = true,
                Color = Color.ParseColor("#ACACAC"),
                StrokeWidth = 3
            };
            _paint.SetStyle(Android.Graphics.Paint.Style.Stroke);

            _paintEndPoint = new Paint()
            {
                AntiAlias = true,
                Color = Color.ParseColor("#247CC5"),
            };

            _fuelValues = new float[7];
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);

            // These are the pixels in one percent of the canvas width and height, used to turn the
            // percentages into coordinates.
            var oneX = canvas.Width / 100f;
            var oneY = canvas.Height / 100f;

            // DrawLines draws each group of four floats as its own segment, so every inner point
            // is added twice, as the end of one segment and the start of the next; seven points
            // give six segments and 24 floats.
            var lines = new List<float>();

            lines.Add(_xPercentage[0] * oneX);
            lines.Add(CalculateFuelPercentage(_fuelValues[0]) * oneY);

            lines.Add(_xPercentage[1] * oneX);
            var fuelPercentage = CalculateFuelPercentage(_fuelValues[1]);
            lines.Add(fuelPercentage * oneY);
            lines.Add(_xPercentage[1] * oneX);
            lines.Add(fuelPercentage * oneY);

            lines.Add(_xPercentage[2] * oneX);
            fuelPercentage = CalculateFuelPercentage(_fuelValues[2]);
            lines.Add(fuelPercentage * oneY);
            lines.Add(_xPercentage[2] * oneX);
            lines.Add(fuelPercentage * oneY);

            lines.Add(_xPercentage[3] * oneX);
            fuelPercentage = CalculateFuelPercentage(_fuelValues[3]);
            lines.Add(fuelPercentage * oneY);
            lines.Add(_xPercentage[3] * oneX);
            lines.Add(fuelPercentage * oneY);

            lines.Add(_xPercentage[4] * oneX);
            fuelPercentage = CalculateFuelPercentage(_fuelValues[4]);
            lines.Add(fuelPercentage * oneY);
            lines.Add(_xPercentage[4] * oneX);
            lines.Add(fuelPercentage * oneY);

            lines.Add(_xPercentage[5] * oneX);
            fuelPercentage = CalculateFuelPercentage(_fuelValues[5]);
            lines.Add(fuelPercentage * oneY);
            lines.Add(_xPercentage[5] * oneX);
            lines.Add(fuelPercentage * oneY);

            lines.Add(_xPercentage[6] * oneX);
            fuelPercentage = CalculateFuelPercentage(_fuelValues[6]);
            lines.Add(fuelPercentage * oneY);

            canvas.DrawLines(lines.ToArray(), 0, lines.Count, _paint);

            // fuelPercentage still holds the seventh value here, so the 5 px dot marks the end of
            // the line.
            canvas.DrawCircle(_xPercentage[6] * oneX, fuelPercentage * oneY, 5, _paintEndPoint);
        }

        private float CalculateFuelPercentage(float value)
        {
            // A zero value goes straight to the baseline.
            if (value == 0)
                return _y0Percentage;

            try
            {
                // With nominated usage 10 and value 5, this step gives 34.1 / 84.61 * 0.5, about
                // 0.2015. The next line turns that into 91.2 - 0.2015 * 84.61, about 74.15,
                // halfway between the baseline and the nominated line. No clamping is applied, so
                // values above about 2.48 times the nominated usage go past the top percentage.
                var fuelUsagePercentage = ((_y0Percentage - _nomPercentage) / (_y0Percentage - _yMaxPercentage) * value / _fuelViewModel.NominatedFuelUsage);
                fuelUsagePercentage = _y0Percentage - fuelUsagePercentage * (_y0Percentage - _yMaxPercentage);

                return fuelUsagePercentage;
            }
            catch
            {
                // If the calculation throws, the point is drawn at the baseline, the same as a
                // zero value.
                return _y0Percentage;
            }
        }
    }
}
