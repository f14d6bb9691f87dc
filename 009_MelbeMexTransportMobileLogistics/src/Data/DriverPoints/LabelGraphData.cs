/*
 * Groups a driver's scores for one label graph by week. UpdateDriverScore writes a score into
 * today's slot of the current week, and only for Day-type labels. Data must be set to a list
 * before any method here is called.
 */
using System;
using System.Collections.Generic;
using SQLite;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints{
    public class LabelGraphData
    {
        private static ILog _log = LogManager.GetLogger(typeof (LabelGraphData));
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public int DriverId { get; set; }
        public int LabelGraphId { get; set; }
        public MelbeMex.Transport.GenericProtocol.DriverPoints.LabelTypes LabelType { get; set; }

        [Ignore]
        public List<LabelDataForWeek> Data { get; set; }

        public void AddData(LabelDataForWeek data)
        {
            Data.Add(data);
        }

        /// <summary>
        /// Matches on exact DateTime equality. If nothing matches, it returns a new week with only
        /// StartDate set, and that week is not yet in Data.
        /// </summary>
        public LabelDataForWeek GetDataForWeek(DateTime startOfWeek)
        {
            foreach (var labelData in Data)
            {
                if (labelData.StartDate == startOfWeek)
                    return labelData;
            }
            return new LabelDataForWeek() { StartDate = startOfWeek };
        }

        public bool UpdateDriverScore(int score)
        {
            _log.InfoFormat("try to update graph id {0}, type {1}", LabelGraphId, LabelType);
            if (LabelType == MelbeMex.Transport.GenericProtocol.DriverPoints.LabelTypes.Day)
            {
                // Counts the steps back to Sunday, which equals today's DayOfWeek number; a
                // Tuesday gives 2.
                var dayIndex = 0;
                
                var startOfWeekDate = DateTime.Today;
                while (startOfWeekDate.DayOfWeek != DayOfWeek.Sunday)
                {
                    startOfWeekDate = startOfWeekDate.AddDays(-1);
                    dayIndex ++;
                }

                var thisWeek = new DateTime(startOfWeekDate.Year, startOfWeekDate.Month, startOfWeekDate.Day, 0, 0, 0);
                _log.InfoFormat("start of week {0}, day Index {1}", thisWeek, dayIndex);

                var weekData = GetDataForWeek(thisWeek);
                var updated = weekData.UpdateData(dayIndex, score);
                // Contains compares references here, so a week just built by GetDataForWeek gets
                // added, while one found in Data is not added again.
                if (updated && !Data.Contains(weekData))
                    AddData(weekData);
                return updated;
            }
            // Any other label type is left unchanged and reports false.
            return false;
        }
       
    }
}
