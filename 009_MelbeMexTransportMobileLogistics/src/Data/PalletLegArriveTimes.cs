/*
 * Stores the UTC arrival time at one leg of a job per profile; the local time is worked out on
 * read.
 */
using System;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class PalletLegArriveTimes
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }
        public int JobId { get; set; }
        public int LegId { get; set; }
        public DateTime UtcArriveTime { get; set; }

        /// <summary>
        /// Left out of the SQLite mapping, so only the UTC value is saved.
        /// </summary>
        [Ignore]
        public DateTime LocalArriveTime
        {
            get { return UtcArriveTime.ToLocalTime(); }
        }
    }
}
