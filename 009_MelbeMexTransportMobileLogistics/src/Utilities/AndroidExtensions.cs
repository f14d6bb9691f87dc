using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Provider;
using MelbeMex.Transport.Mobile.Logistics;

namespace MelbeMex.Transport.Mobile.Logistics.Utilities
{
    /// <summary>
    /// Device identity, fonts, photos and navigation helpers on the Android types.
    /// </summary>
    public static class AndroidExtensions
    {
        static readonly Dictionary<string, Typeface> _typefaces = new Dictionary<string, Typeface>();

        public static string GetAndroidID(this Context context)
        {
            return Settings.Secure.GetString(context.ContentResolver, Settings.Secure.AndroidId);
        }

        /// <summary>
        /// The numeric code that unlocks kiosk mode on this device: six digits taken from a SHA-256
        /// hash of the Android ID, so support can work it out from the ID the driver quotes.
        /// </summary>
        public static string GetAndroidUnlockKey(this Context context)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(GetAndroidID(context) ?? string.Empty));
                return (BitConverter.ToUInt32(hash, 0) % 1000000).ToString("D6");
            }
        }

        /// <summary>
        /// Loads a font from the assets once and keeps it for later calls.
        /// </summary>
        public static Typeface GetTypeFace(AssetManager assets, string fontPath)
        {
            lock (_typefaces)
            {
                Typeface typeface;
                if (!_typefaces.TryGetValue(fontPath, out typeface))
                {
                    typeface = Typeface.CreateFromAsset(assets, fontPath);
                    _typefaces[fontPath] = typeface;
                }
                return typeface;
            }
        }

        /// <summary>
        /// Reads a photo file as JPEG bytes; when maxBytes is given, the picture is halved until it fits.
        /// Returns null when the file is missing or is not a picture.
        /// </summary>
        public static byte[] GetBytesFromImage(this string filePath, int maxBytes = 0)
        {
            if (!System.IO.File.Exists(filePath))
                return null;
            for (int sampleSize = 1; ; sampleSize *= 2)
            {
                using (var bitmap = BitmapFactory.DecodeFile(filePath, new BitmapFactory.Options { InSampleSize = sampleSize }))
                {
                    if (bitmap == null)
                        return null;
                    using (var stream = new MemoryStream())
                    {
                        bitmap.Compress(Bitmap.CompressFormat.Jpeg, 80, stream);
                        if (maxBytes <= 0 || stream.Length <= maxBytes || bitmap.Width <= 1 && bitmap.Height <= 1)
                            return stream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Decodes a picture scaled down by a power of two so that it is no smaller than needed for
        /// the requested size.
        /// </summary>
        public static Bitmap DecodeSampledBitmapFromBytes(this byte[] data, int reqWidth, int reqHeight)
        {
            var options = new BitmapFactory.Options { InJustDecodeBounds = true };
            BitmapFactory.DecodeByteArray(data, 0, data.Length, options);
            int sampleSize = 1;
            while (options.OutHeight / (sampleSize * 2) >= reqHeight && options.OutWidth / (sampleSize * 2) >= reqWidth)
                sampleSize *= 2;
            options.InSampleSize = sampleSize;
            options.InJustDecodeBounds = false;
            return BitmapFactory.DecodeByteArray(data, 0, data.Length, options);
        }

        public static bool IsThereAnAppToTakePictures(this Context context)
        {
            var intent = new Intent(MediaStore.ActionImageCapture);
            var activities = context.PackageManager.QueryIntentActivities(intent, Android.Content.PM.PackageInfoFlags.MatchDefaultOnly);
            return activities != null && activities.Count > 0;
        }

        /// <summary>
        /// Shows the fragment in the activity's content frame and adds it to the back stack under the name.
        /// </summary>
        public static void ReplaceContentFragment(this Activity activity, Fragment newFragment, string backFragmentName)
        {
            activity.RunOnUiThread(() => activity.FragmentManager.BeginTransaction()
                .Replace(Resource.Id.content_frame, newFragment)
                .AddToBackStack(backFragmentName)
                .Commit());
        }

        public static void ReplaceContentFragment(this Fragment fragment, Fragment newFragment, string backFragmentName)
        {
            fragment.Activity.ReplaceContentFragment(newFragment, backFragmentName);
        }
    }
}
