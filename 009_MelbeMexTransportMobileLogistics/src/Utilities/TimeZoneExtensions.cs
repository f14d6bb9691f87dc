using System;

namespace MelbeMex.Transport.Mobile.Logistics.Utilities
{
    public static class TimeZoneExtensions
    {
        /// <summary>
        /// "(GMT+10:00) long standard name", so zones of one offset and name read the same.
        /// </summary>
        public static string GetFriendlyName(this Java.Util.TimeZone timeZone)
        {
            var offset = TimeSpan.FromMilliseconds(timeZone.RawOffset);
            return string.Format("(GMT{0}{1:hh\\:mm}) {2}", offset < TimeSpan.Zero ? "-" : "+", offset.Duration(), timeZone.GetDisplayName(false, Java.Util.TimeZoneStyle.Long));
        }
    }
}
