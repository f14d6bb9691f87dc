/*
 * Holds a driver's daily scores for one week that starts on StartDate. Each day stays null until
 * UpdateData fills it, using DayOfWeek numbering (Sunday 0 to Saturday 6). HasAllData reports
 * whether the week is complete and, for the current week, whether the data is still fresh.
 */
using System;
using SQLite;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints{
    public class LabelDataForWeek
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public int DriverId { get; set; }
        public int LabelGraphDataId { get; set; }

        public DateTime StartDate { get; set; }
        public int? Sunday { get; set; }
        public int? Monday { get; set; }
        public int? Tuesday { get; set; }
        public int? Wednesday { get; set; }
        public int? Thursday { get; set; }
        public int? Friday { get; set; }
        public int? Saturday { get; set; }

        

        [Ignore]
        public bool HasAllData
        {
            get
            {
                // Any day without a score makes the week incomplete.
                if (!Sunday.HasValue 
                    || !Monday.HasValue 
                    || !Tuesday.HasValue 
                    || !Wednesday.HasValue 
                    || !Thursday.HasValue 
                    || !Friday.HasValue 
                    || !Saturday.HasValue)
                    return false;

                // Steps back one day at a time to the most recent Sunday; on a Wednesday that is
                // three steps. The result keeps Today's midnight time.
                var startOfWeekDate = DateTime.Today;
                while (startOfWeekDate.DayOfWeek != DayOfWeek.Sunday)
                {
                    startOfWeekDate = startOfWeekDate.AddDays(-1);
                }
                var thisWeek = new DateTime(startOfWeekDate.Year, startOfWeekDate.Month, startOfWeekDate.Day, 0, 0, 0);
                var oneHourAgo = DateTime.Now.AddHours(-1);
                _log.InfoFormat("Data Week = {0}, this week = {1}, lastUpdate = {2}, now = {3}", StartDate, thisWeek, _lastUpdated, oneHourAgo );

                // For the current week, data last marked more than an hour ago counts as stale.
                // The getter then records Now, so for the next hour it reports true again.
                // _lastUpdated is a private field, so it is not stored; it starts at
                // DateTime.MinValue on each new instance, which makes the first check for the
                // current week return false.
                if (StartDate.Equals(thisWeek) && _lastUpdated < oneHourAgo)
                {
                    _log.Info("current week data is out of date, requesting");
                    _lastUpdated = DateTime.Now;
                    return false;
                }

                return true;
            }
        }

        private static ILog _log = LogManager.GetLogger(typeof (LabelDataForWeek));
        private DateTime _lastUpdated;

        /// <summary>
        /// Any index outside 0 to 6 changes nothing and returns false.
        /// </summary>
        internal bool UpdateData(int dayIndex, int score)
        {
            switch (dayIndex)
            {
                case (int)DayOfWeek.Sunday: Sunday = score; return true;
                case (int)DayOfWeek.Monday: Monday = score; return true;
                case (int)DayOfWeek.Tuesday: Tuesday = score; return true;
                case (int)DayOfWeek.Wednesday: Wednesday = score; return true;
                case (int)DayOfWeek.Thursday: Thursday = score; return true;
                case (int)DayOfWeek.Friday: Friday = score; return true;
                case (int)DayOfWeek.Saturday: Saturday = score; return true;
                default: return false;
            }
        }
    }
}
