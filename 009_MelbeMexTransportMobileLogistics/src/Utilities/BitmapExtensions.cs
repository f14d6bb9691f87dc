using System.IO;
using Android.Graphics;

namespace MelbeMex.Transport.Mobile.Logistics.Utilities
{
    public static class BitmapExtensions
    {
        /// <summary>
        /// The bitmap as PNG bytes (lossless, so a signature keeps its strokes), readable by BitmapFactory.DecodeByteArray.
        /// </summary>
        public static byte[] ToByteArray(this Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Compress(Bitmap.CompressFormat.Png, 100, stream);
                return stream.ToArray();
            }
        }
    }
}
