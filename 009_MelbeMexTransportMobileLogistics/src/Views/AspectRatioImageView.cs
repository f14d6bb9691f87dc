/*
 * An ImageView that keeps the height it is offered and sets its width from the drawable's aspect
 * ratio. Without a drawable of positive intrinsic height, it takes the offered width, raised to at
 * least 400 px. Any error while measuring is only logged.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Views
{
    public class AspectRatioImageView : ImageView
    {
        public AspectRatioImageView(Context context) : base(context)
        {
        }

        public AspectRatioImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public AspectRatioImageView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            try
            {
                // Get the height that this View will be measured with
                int heightSize = MeasureSpec.GetSize(heightMeasureSpec);

                // Calculate its width from the drawable's aspect ratio
                int neededWidth = 0;

                // The height check prevents dividing by zero and skips drawables that report no
                // intrinsic size.
                if (Drawable != null && Drawable.IntrinsicHeight > 0)
                {
                    // This is integer math, with the multiply done before the divide; height 300
                    // with a 200 by 100 drawable gives 300 * 200 / 100 = 600.
                    neededWidth = heightSize * Drawable.IntrinsicWidth / Drawable.IntrinsicHeight;
                }
                else
                {
                    // Fallback to default dimensions
                    neededWidth = MeasureSpec.GetSize(widthMeasureSpec);
                    if (neededWidth < 400)
                        neededWidth = 400;
                }

                SetMeasuredDimension(neededWidth, heightSize);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        static ILog _log = LogManager.GetLogger(typeof(AspectRatioImageView));
    }
}
