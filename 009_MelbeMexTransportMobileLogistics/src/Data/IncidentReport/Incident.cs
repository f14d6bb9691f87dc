/*
 * SQLite row for an incident report, plus a comparer that matches incidents by IncidentId rather
 * than by the local Id key. SQLite ignores Status and the Logs and Answers lists. The status is
 * stored in StatusByte, and logs and answers are kept in their own tables, so they must be filled
 * in separately.
 */
using System;
using System.Collections.Generic;
using SQLite;
using MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport;
using MelbeMex.Transport.GenericProtocol.Logistics;

namespace MelbeMex.Transport.Mobile.Logistics.Data.IncidentReport
{
    public class Incident
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public int IncidentId { get; set; }

        public byte StatusByte { get; set; }
        /// <summary>
        /// Casts to and from the stored StatusByte, so only IncidentStatus values that fit in a
        /// byte survive a round trip.
        /// </summary>
        [Ignore]
        public IncidentStatus Status 
        { 
            get=>(IncidentStatus)StatusByte; 
            set=>StatusByte=(byte)value; 
        }
        public string Driver { get; set; }
        public string IncidentType { get; set; }
        public DateTime ReportTime { get; set; }
        public DateTime LastUpdated { get; set; }
        public string Description { get; set; }
        public DateTime IncidentTime { get; set; }

        [Ignore]
        public List<IncidentLog> Logs { get; set; }
        [Ignore]
        public List<IncidentQuestionAnswer> Answers { get; set; }

        public int DriverID { get; set; }
        public int? FleetID { get; set; }
        public int? VehicleID { get; set; }
        public int? AssetUniqueKey { get; set; }
 
 

        public Incident()
        {
        }
    }

    /// <summary>
    /// Two incidents are equal when both are non-null and share IncidentId. Distinct therefore
    /// drops rows that have different Id values but the same IncidentId, and two nulls compare
    /// unequal.
    /// </summary>
    public class IncidentIDComparer : IEqualityComparer<Incident>
    {
        #region IEqualityComparer implementation

        public bool Equals(Incident x, Incident y)
        {
            return x != null && y != null && x.IncidentId == y.IncidentId;
        }

        public int GetHashCode(Incident obj)
        {
            return obj.IncidentId.GetHashCode();
        }

        #endregion

    }
}
