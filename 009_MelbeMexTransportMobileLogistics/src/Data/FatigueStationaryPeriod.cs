/*
 * Stores periods when a driver's vehicle stood still for the current profile; an open period has
 * no EndTime. Overlaps both tests and merges: if the other period overlaps, this one widens to
 * cover both. CompareTo orders periods by driver, then start, then end, and the six operators call
 * it once both sides are non-null. Save, Delete and DeleteAll start their database calls without
 * waiting on them.
 */
using System;
using System.Threading;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class FatigueStationaryPeriod
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int ProfileId { get; set; }

        public int DriverID { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }

        public Boolean Sent { get; set; }

        /// <summary>
        /// Returns true and widens this period when the two overlap, and only reads sp. Example:
        /// this 10:00 to 11:00 and sp 10:30 to 12:00 give true, and this becomes 10:00 to 12:00.
        /// Periods that only touch, such as 10:00 to 11:00 and 11:00 to 12:00, do not overlap
        /// because the tests are strict.
        /// </summary>
        public Boolean Overlaps(FatigueStationaryPeriod sp)
        {
            Boolean overlap = false;
            // Two open periods always overlap; the merged period keeps the earlier start and stays
            // open.
            if (EndTime == null && sp.EndTime == null)
            {
                if (sp.StartTime < StartTime)
                    StartTime = sp.StartTime;
                overlap = true;
            }
            else if (EndTime == null && sp.EndTime != null && StartTime < sp.EndTime)
            {
                if (sp.StartTime < StartTime)
                    StartTime = sp.StartTime;
                // An open period meeting a closed one that ends after it began takes sp's end and
                // becomes closed. Example: this open from 10:00 and sp 9:00 to 10:30 give 9:00 to
                // 10:30.
                EndTime = sp.EndTime;
                overlap = true;
            }
            else if (EndTime != null && sp.EndTime == null && sp.StartTime < EndTime)
            {
                // A closed period meeting an open one that starts before its end moves only its
                // start, so it stays closed.
                if (sp.StartTime < StartTime)
                    StartTime = sp.StartTime;
                overlap = true;
            }
            else if (EndTime != null &&
                sp.EndTime != null &&
                StartTime < sp.EndTime &&
                EndTime > sp.StartTime)
            {
                // Both are closed and strictly intersect, so the result runs from the earlier
                // start to the later end.
                if (sp.StartTime < StartTime)
                    StartTime = sp.StartTime;
                if (sp.EndTime > EndTime)
                    EndTime = sp.EndTime;
                overlap = true;
            }
            return overlap;
        }

        /// <summary>
        /// Orders by DriverID, then StartTime, then EndTime, and puts a closed period before an
        /// open one when the rest match; returns 0 only when all three are equal.
        /// </summary>
        public int CompareTo(FatigueStationaryPeriod other)
        {
            if (DriverID != other.DriverID)
                return DriverID.CompareTo(other.DriverID);

            if (StartTime != other.StartTime)
                return StartTime.CompareTo(other.StartTime);

            if (EndTime == null && other.EndTime == null)
                return 0;
            if (EndTime != null && other.EndTime == null)
                return -1;
            if (EndTime == null && other.EndTime != null)
                return 1;
            return EndTime.Value.CompareTo(other.EndTime.Value);
        }

        /// <summary>
        /// Compares by value through CompareTo, not by reference; two nulls are equal, and null
        /// never equals an instance. Equals and GetHashCode are not overridden here, so hash-based
        /// collections still compare references.
        /// </summary>
        public static bool operator ==(FatigueStationaryPeriod x, FatigueStationaryPeriod y)
        {
            if (ReferenceEquals(x, null) && ReferenceEquals(y, null))
                return true;
            if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
                return false;
            return x.CompareTo(y) == 0;
        }

        public static bool operator !=(FatigueStationaryPeriod x, FatigueStationaryPeriod y)
        {
            if (ReferenceEquals(x, null) && ReferenceEquals(y, null))
                return false;
            if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
                return true;
            return x.CompareTo(y) != 0;
        }

        /// <summary>
        /// With one side null, null &gt; x is false and x &gt; null is true.
        /// </summary>
        public static bool operator >(FatigueStationaryPeriod x, FatigueStationaryPeriod y)
        {
            if (ReferenceEquals(x, null) && ReferenceEquals(y, null))
                return false;
            if (ReferenceEquals(x, null) && !ReferenceEquals(y, null))
                return false;
            if (!ReferenceEquals(x, null) && ReferenceEquals(y, null))
                return true;
            return x.CompareTo(y) > 0;
        }

        /// <summary>
        /// With one side null, null &lt; x is true and x &lt; null is false.
        /// </summary>
        public static bool operator <(FatigueStationaryPeriod x, FatigueStationaryPeriod y)
        {
            if (ReferenceEquals(x, null) && ReferenceEquals(y, null))
                return false;
            if (ReferenceEquals(x, null) && !ReferenceEquals(y, null))
                return true;
            if (!ReferenceEquals(x, null) && ReferenceEquals(y, null))
                return false;
            return x.CompareTo(y) < 0;
        }

        /// <summary>
        /// With one side null, null &gt;= x is true and x &gt;= null is false.
        /// </summary>
        public static bool operator >=(FatigueStationaryPeriod x, FatigueStationaryPeriod y)
        {
            if (ReferenceEquals(x, null) && ReferenceEquals(y, null))
                return true;
            if (ReferenceEquals(x, null) && !ReferenceEquals(y, null))
                return true;
            if (!ReferenceEquals(x, null) && ReferenceEquals(y, null))
                return false;
            return x.CompareTo(y) >= 0;
        }

        /// <summary>
        /// With one side null, null &lt;= x is false and x &lt;= null is true.
        /// </summary>
        public static bool operator <=(FatigueStationaryPeriod x, FatigueStationaryPeriod y)
        {
            if (ReferenceEquals(x, null) && ReferenceEquals(y, null))
                return true;
            if (ReferenceEquals(x, null) && !ReferenceEquals(y, null))
                return false;
            if (!ReferenceEquals(x, null) && ReferenceEquals(y, null))
                return true;
            return x.CompareTo(y) <= 0;
        }

        public void Save()
        {
            try
            {
                // The update or insert is started but not waited on, so the write, and the Id that
                // an insert fills, may still be pending when Save returns. Only errors thrown
                // while getting the connection reach the catch.
                if (Id > 0)
                {
                    Database.GetConnection(CancellationToken.None).UpdateAsync(this);
                }
                else
                {
                    ProfileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
                    Database.GetConnection(CancellationToken.None).InsertAsync(this);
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
                Database.GetConnection(CancellationToken.None).DeleteAsync(this);
            }
            else
            {
                // Without an Id the row is matched by profile, driver and exact StartTime, all
                // passed as bound parameters.
                Database.GetConnection(CancellationToken.None).ExecuteAsync(
                    "DELETE FROM FatigueStationaryPeriod WHERE ProfileId = ? AND DriverID = ? AND StartTime = ?", ProfileId, DriverID, StartTime);
            }
        }

        /// <summary>
        /// A DriverID of 0 or less removes every stationary period of the current profile, and a
        /// positive one removes only that driver's periods.
        /// </summary>
        public static void DeleteAll(int DriverID = 0)
        {
            int ProfileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            if (DriverID > 0)
            {
                Database.GetConnection(CancellationToken.None).ExecuteAsync(
                    String.Format("DELETE FROM FatigueStationaryPeriod WHERE ProfileId = {0} AND DriverID = {1}",
                        ProfileId, DriverID));
            }
            else
            {
                Database.GetConnection(CancellationToken.None).ExecuteAsync(
                    String.Format("DELETE FROM FatigueStationaryPeriod WHERE ProfileId = {0}", ProfileId));
            }
        }
    }
}
