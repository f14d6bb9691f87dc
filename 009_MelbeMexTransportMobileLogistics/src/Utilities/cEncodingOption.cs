/*
 * Plain holder for black and white bit counts, averages and an encoding size.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Utilities
{
    public class cEncodingOption
    {
        public int iBlackBits;
        public int iAverageBlack;
        public int iWhiteBits;
        public int iAverageWhite;
        public int iEncodingSize;
    }
}
