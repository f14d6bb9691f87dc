namespace MelbeMex.Transport.Mobile.Logistics.Utilities
{
    /// <summary>
    /// Short formats use day-before-month order; Long formats write the day as an ordinal, as in
    /// '24th of March'.
    /// </summary>
    public enum DateTimeFormatType
    {
        /// <summary>
        /// Day / Month
        /// </summary>
        ShortDayMonth,

        /// <summary>
        /// Day / Month HH:mm
        /// </summary>
        ShortDayMonthHourMinute,

        /// <summary>
        /// Day / Month HH:mm:ss
        /// </summary>
        ShortDayMonthHourMinuteSecond,

        /// <summary>
        /// Day / Month/ Year
        /// </summary>
        ShortDayMonthYear,

        /// <summary>
        /// Day / Month/ Year HH:mm
        /// </summary>
        ShortDayMonthYearHourMinute,

        /// <summary>
        /// Day / Month / Year HH:mm:ss
        /// </summary>
        ShortDayMonthYearHourMinuteSecond,

        /// <summary>
        /// HH:mm
        /// </summary>
        HourMinute,

        /// <summary>
        /// HH:mm:ss
        /// </summary>
        HourMinuteSecond,

        /// <summary>
        /// LongDayMonth (e.g. '24th of March')
        /// </summary>
        LongDayMonth,

        /// <summary>
        /// LongDayMonthYear (e.g. "12th of September 2015")
        /// </summary>
        LongDayMonthYear,

        /// <summary>
        /// LongWeekDayMonth (e.g. "Thursday 10th October")
        /// </summary>
        LongWeekDayMonth,
    }
}
