/*
 * Records device status at one moment: the log message, Wi-Fi and comms flags, screen, power-save,
 * charging, battery and ignition state. InsertLogData starts the insert and, about once an hour
 * per process, a purge of rows older than fourteen days.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class LogData
    {
        /// <summary>
        /// Starts at MinValue, so the first call after start-up runs the purge.
        /// </summary>
        private static DateTime _lastTimeLogsCleared = DateTime.MinValue;

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public DateTime Time { get; set; }
        public string Message { get; set; }
        public bool WiFiConnected { get; set; }
        public bool CommsDown { get; set; }
        public bool GpsCommsInterrupted { get; set; }
        public bool M16CommsInterrupted { get; set; }
        public bool NecCommsInterrupted { get; set; }
        public bool MccCommsInterrupted { get; set; }
        public bool IsInteractive { get; set; }
        public bool? IsPowerSaveMode { get; set; }
        public Charging IsCharging { get; set; }
        public int BatteryPercentage { get; set; }
        public TriStateStatus Ignition { get; set; }

        public static void InsertLogData(LogData data)
        {
            // Not waited on, like the purge below, so the insert may still be pending when this
            // method returns.
            Database.GetConnection(CancellationToken.None).InsertAsync(data);
			if(DateTime.Now > _lastTimeLogsCleared.AddHours(1)) {
                // Delete any log data over 2 weeks.
                Database.GetConnection(CancellationToken.None).ExecuteAsync("DELETE FROM LogData WHERE Time < ? ", DateTime.UtcNow.AddDays(-14));
                _lastTimeLogsCleared = DateTime.Now;
            }

        }
    }
}
