using System;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Utilities
{
    /// <summary>
    /// Date formatting by locality, screen sizing and distance helpers shared by the screens and models.
    /// </summary>
    public static class Utility
    {
        const double EarthRadiusMetres = 6371000.0;

        /// <summary>
        /// The .NET/Java date pattern for a format; long formats give the pattern without the ordinal suffix.
        /// </summary>
        public static string GetDateTimeFormatString(Locality locality, DateTimeFormatType format)
        {
            bool us = locality == Locality.UnitedStates;
            string dm = us ? "MM/dd" : "dd/MM", dmy = us ? "MM/dd/yyyy" : "dd/MM/yyyy";
            switch (format)
            {
                case DateTimeFormatType.ShortDayMonth: return dm;
                case DateTimeFormatType.ShortDayMonthHourMinute: return dm + " HH:mm";
                case DateTimeFormatType.ShortDayMonthHourMinuteSecond: return dm + " HH:mm:ss";
                case DateTimeFormatType.ShortDayMonthYear: return dmy;
                case DateTimeFormatType.ShortDayMonthYearHourMinute: return dmy + " HH:mm";
                case DateTimeFormatType.ShortDayMonthYearHourMinuteSecond: return dmy + " HH:mm:ss";
                case DateTimeFormatType.HourMinute: return "HH:mm";
                case DateTimeFormatType.HourMinuteSecond: return "HH:mm:ss";
                case DateTimeFormatType.LongDayMonth: return us ? "MMMM d" : "d MMMM";
                case DateTimeFormatType.LongDayMonthYear: return us ? "MMMM d yyyy" : "d MMMM yyyy";
                default: return us ? "dddd MMMM d" : "dddd d MMMM";
            }
        }

        /// <summary>
        /// Formats the time as given (no time zone change); long formats write the day as an ordinal.
        /// </summary>
        public static string ToLocalString(this DateTime date, Locality locality, DateTimeFormatType format)
        {
            string day = date.Day + GetOrdinalSuffix(date.Day);
            bool us = locality == Locality.UnitedStates;
            switch (format)
            {
                case DateTimeFormatType.LongDayMonth:
                    return us ? date.ToString("MMMM ") + day : day + " of " + date.ToString("MMMM");
                case DateTimeFormatType.LongDayMonthYear:
                    return us ? date.ToString("MMMM ") + day + date.ToString(" yyyy") : day + " of " + date.ToString("MMMM yyyy");
                case DateTimeFormatType.LongWeekDayMonth:
                    return us ? date.ToString("dddd MMMM ") + day : date.ToString("dddd ") + day + date.ToString(" MMMM");
                default:
                    return date.ToString(GetDateTimeFormatString(locality, format));
            }
        }

        static string GetOrdinalSuffix(int day)
        {
            if (day / 10 % 10 == 1) return "th";
            switch (day % 10)
            {
                case 1: return "st";
                case 2: return "nd";
                case 3: return "rd";
                default: return "th";
            }
        }

        /// <summary>
        /// "Today", "Yesterday" or "Tomorrow", otherwise the short day and month.
        /// </summary>
        public static string GetFriendlyDate(DateTime date, Locality locality)
        {
            int days = (date.Date - DateTime.Now.Date).Days;
            if (days == 0) return "Today";
            if (days == -1) return "Yesterday";
            if (days == 1) return "Tomorrow";
            return date.ToLocalString(locality, date.Year == DateTime.Now.Year ? DateTimeFormatType.ShortDayMonth : DateTimeFormatType.ShortDayMonthYear);
        }

        public static string GetFriendlyTime(DateTime date, Locality locality)
        {
            return date.ToLocalString(locality, DateTimeFormatType.HourMinute);
        }

        public static string GetFriendlyDateTime(DateTime date, Locality locality)
        {
            return GetFriendlyDate(date, locality) + " " + GetFriendlyTime(date, locality);
        }

        /// <summary>
        /// The count followed by the singular or plural word, e.g. GetPlural(2, " Job", " Jobs") = "2 Jobs".
        /// </summary>
        public static string GetPlural(int count, string singular, string plural)
        {
            return count + (count == 1 ? singular : plural);
        }

        /// <summary>
        /// The given percentage of a screen dimension, in whole pixels.
        /// </summary>
        public static int GetPercent(this int value, double percent)
        {
            return (int)Math.Round(value * percent / 100.0);
        }

        /// <summary>
        /// Great-circle distance in metres.
        /// </summary>
        public static double DistanceBetweenPoints(double latitude1, double longitude1, double latitude2, double longitude2)
        {
            double lat1 = latitude1 * Math.PI / 180, lat2 = latitude2 * Math.PI / 180;
            double dLat = lat2 - lat1, dLon = (longitude2 - longitude1) * Math.PI / 180;
            double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * EarthRadiusMetres * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        /// <summary>
        /// A circular area of the given radius in metres around a point.
        /// </summary>
        public static Location CreateCircleLocation(int radius, double latitude, double longitude)
        {
            return new Location(latitude, longitude, radius);
        }
    }
}
