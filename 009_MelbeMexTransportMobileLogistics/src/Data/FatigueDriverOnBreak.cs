/*
 * Stores one driver's break state for the current profile: whether the driver is on break and
 * since when, the required break's length, due time and continuity, and login, logout and
 * stationary times. Save updates a row that already has an Id. For a new object it stamps the
 * current profile, deletes the earlier rows for that profile and driver, and inserts this one, so
 * each save through this path leaves one row for the pair.
 */
using System;
using System.Threading;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class FatigueDriverOnBreak
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int ProfileId { get; set; }

        public int DriverID { get; set; }

        public bool OnBreak { get; set; }
        public DateTime? StartTime { get; set; }

        public int? RequiredBreakLength { get; set; }

        public DateTime? RequiredBreakDue { get; set; }

        public bool? RequiredBreakContinuous { get; set; }

        [Ignore]
        public BreakType? BreakType { get; set; }

        /// <summary>
        /// Column form of BreakType, which sqlite-net ignores; null maps to null both ways, and any
        /// other value is cast through byte.
        /// </summary>
        public byte? BreakTypeAsByte
        {
            get { return BreakType.HasValue ? (byte)BreakType.Value : (byte?)null; }
            set { BreakType = value.HasValue ? (BreakType)value : (BreakType?) null; }
        } 
        
        public DateTime? LoginTime { get; set; }

        public DateTime? LogoutTime { get; set; }

        public DateTime? VehicleStationaryTime { get; set; }

        public void Save()
        {
            try
            {
                // An Id above zero means the row is already stored, because sqlite-net fills the
                // auto-incremented key on insert.
                if (Id > 0)
                {
                    Database.GetConnection(CancellationToken.None).UpdateAsync(this).Wait();
                }
                else
                {
                    ProfileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
                    // The delete is waited on, so it finishes before the insert after
                    // it runs.
                    Database.GetConnection(CancellationToken.None).ExecuteAsync(
                        String.Format("DELETE FROM FatigueDriverOnBreak WHERE ProfileId = {0} AND DriverID = {1}", ProfileId, DriverID)).Wait();
                    // sqlite-net writes the new key back into Id, so a later Save on this object
                    // takes the update branch.
                    Database.GetConnection(CancellationToken.None).InsertAsync(this).Wait();
                }
            }
            catch (Exception)
            {
            }
        }

        public void Delete()
        {
            if (Id > 0)
            {
                Database.GetConnection(CancellationToken.None).DeleteAsync(this).Wait();
            }
            else
            {
                // Without an Id the rows are matched by profile and driver, which are the same
                // rows that Save replaces.
                Database.GetConnection(CancellationToken.None).ExecuteAsync(
                    String.Format("DELETE FROM FatigueDriverOnBreak WHERE ProfileId = {0} AND DriverID = {1}", ProfileId, DriverID));
            }
        }
    }
}
