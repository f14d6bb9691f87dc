/*
 * App-wide constants: image size limits, notification ids, a kiosk-mode preference key and
 * activity request codes.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Utilities
{
    public static class Constants
    {
        // max image dimensions
        public const int MaxWidth = 400;
        public const int MaxHeight = 400;

        public const int TrackingNotification = 100;
        public const int DownloadNotification = 101;

        public const string PREF_KIOSK_MODE = "pref_kiosk_mode";

        // Request codes
        public const int SignatureActivityResultCode = 2;
        public const int StartInstallActivityResultCode = 3;
        public const int TakePictureActivityResultCode = 25;
        public const int TakeQuestionPictureActivityResultCode = 26;
    }
}
