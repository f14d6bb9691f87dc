// Stand-in for ZXing.Net.Mobile's MobileBarcodeScanner (2.x API, served by no registry for this platform):
// a camera the host plays; the scanned code is the text the host's operator gives, none when cancelled.
using System.Threading.Tasks;
using Android.Runtime;

namespace ZXing
{
    public enum BarcodeFormat { CODE_128 = 16 }

    public class Result
    {
        public Result(string text, BarcodeFormat format) { Text = text; BarcodeFormat = format; Timestamp = Java.Lang.JavaSystem.CurrentTimeMillis(); }
        public string Text { get; }
        public BarcodeFormat BarcodeFormat { get; }
        public long Timestamp { get; }
        public override string ToString() => Text;
    }
}

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public static MobileBarcodeScanningOptions Default => new MobileBarcodeScanningOptions();
    }

    public class MobileBarcodeScanner
    {
        static Android.App.Application _app;
        public static void Initialize(Android.App.Application app) { _app = app; }

        public bool UseCustomOverlay { get; set; }
        public string TopText { get; set; }
        public string BottomText { get; set; }

        public Task<Result> Scan() => Scan(MobileBarcodeScanningOptions.Default);

        /// <summary>Opens the "camera": waits for the operator's code (null when cancelled, as the scanner returns).</summary>
        public async Task<Result> Scan(MobileBarcodeScanningOptions options)
        {
            var answer = new TaskCompletionSource<string>();
            Host.Ask(new HostRequest { What = "scan barcode" + (string.IsNullOrEmpty(TopText) ? "" : ": " + TopText.Replace('\n', ' ')), Answer = answer });
            var text = await answer.Task.ConfigureAwait(false);
            return text == null ? null : new Result(text, BarcodeFormat.CODE_128);
        }
    }

    /// <summary>ZXing's resource ids, which the app's Resource.UpdateIdValues sets.</summary>
    public partial class Resource
    {
        public partial class Id { public static int contentFrame = 0; }
        public partial class Layout { public static int zxingscanneractivitylayout = 0; public static int zxingscannerfragmentlayout = 0; }
    }
}
