using System;
using MelbeMex.Sys;

namespace MelbeMex.Transport.Mobile.Logistics.Utilities
{
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// "hh:mm:ss", with "N days " in front from one day on.
        /// </summary>
        public static string ToShortString(this TimeSpan span)
        {
            return string.Format(new FriendlyFormatter(), "{0:seconds_duration_short}", span);
        }
    }
}
