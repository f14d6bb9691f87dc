/*
 * Computes layout and text sizes from the screen dimensions once, in the constructor, and holds
 * fixed font, colour and weight constants. DeviceHeight is the longer side and DeviceWidth the
 * shorter, whatever the orientation, so the sizes stay the same after rotation. Only the
 * constructor assigns the size properties.
 */
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        public int ListItemHeight { get; private set; }

        public int ListSpacerHeight { get; private set; }

        public float TextSizeLarge { get; private set; }

        public float TextSizeNormal { get; private set; }

        public float TextSizeSmall { get; private set; }

        public float TextSizeMedium { get; private set; }

        public float TextSizeNumericKeys { get; private set; }

        public enum FontType
        {
            Regular,
            Heavy
        }

        public const string FontEffraRegular = "fonts/effra_regular.ttf";
        public const string FontEffraHeavy = "fonts/effra_heavy.ttf";
        
        public const string HighlightColor = "#4c7bc1";
        public const string ListItemColor = "#272B34";

        public const int ListWeightActivityTablet = 78;
        public const int ListWeightFragmentTablet = 85;
        public const int ContentWeightSmall = 83;
        public const int ContentWeightLarge = 90;
        public const double SmallTextSizePerc = 2d;
        public const double MediumTextSizePerc = 2.5d;
        public const double LargeTextSizePerc = 3d;
        public const double XLargeTextSizePerc = 3.5d;

        private int _widthPixels;
        private int _heightPixels;

        /// <summary>
        /// A square screen counts as landscape, but height and width are then equal anyway.
        /// </summary>
        public bool IsPortrait
        {
            get { return _widthPixels < _heightPixels; }
        }

        public int DeviceHeight
        {
            get
            {
                // For 1920x1080 landscape or 1080x1920 portrait, DeviceHeight is 1920 and
                // DeviceWidth is 1080.
                return IsPortrait ? _heightPixels : _widthPixels;
            }
        }

        public int DeviceWidth
        {
            get
            {
                return IsPortrait ? _widthPixels : _heightPixels;
            }
        }

        public MainViewModel(int widthPixels, int heightPixels)
        {
            _widthPixels = widthPixels;
            _heightPixels = heightPixels;

            // Every size is a percentage of the longer side, so TextSizeMedium (2%) comes out
            // smaller than TextSizeNormal (2.5%).
            ListItemHeight = Utility.GetPercent(DeviceHeight, 7d);
            ListSpacerHeight = Utility.GetPercent(DeviceHeight, 0.5);
            TextSizeLarge = Utility.GetPercent(DeviceHeight, 3d);
            TextSizeNormal = Utility.GetPercent(DeviceHeight, 2.5);
            TextSizeMedium = Utility.GetPercent(DeviceHeight, 2d);
            TextSizeSmall = Utility.GetPercent(DeviceHeight, 1.5);
            TextSizeNumericKeys = Utility.GetPercent(DeviceHeight, 5d);
        }
    }
}
