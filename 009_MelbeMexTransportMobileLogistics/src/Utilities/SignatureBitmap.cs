using System.Drawing;
using Android.Graphics;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using Java.IO;
using Bitmap = Android.Graphics.Bitmap;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Utilities
{
    /// <summary>
    /// Holds a signature bitmap and the bounding box of its non-blank pixels. Nothing here computes
    /// the corners, so they stay (0,0) until set.
    /// </summary>
    public class SignatureBitmap
    {
        public readonly Bitmap Bitmap;
        /// <summary>
        ///  The top left, non blank pixel of the image. This and <see cref="ExtremeBottomRight"/> define a bounding box.
        /// </summary>
        public System.Drawing.Point ExtremeTopLeft;
        /// <summary>
        ///  The bottom right, non blank pixel of the image. This and <see cref="ExtremeTopLeft"/> define a bounding box.
        /// </summary>
        public System.Drawing.Point ExtremeBottomRight;

        public SignatureBitmap(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }
    }
}
