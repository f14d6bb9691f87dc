/*
 * Holds a defect report as a local SQLite row mapped by sqlite-net attributes, plus a comparer
 * that matches reports by DefectId alone. Status and AssesmentResult are not columns; they cast to
 * and from StatusByte and AssesmentResultByte, which hold the stored values. Logs and Answers are
 * also left out of the table, so a row read back has them null until they are set.
 */
using System.Collections.Generic;
using SQLite;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using log4net;
using System;

namespace MelbeMex.Transport.Mobile.Logistics.Data.DefectReport
{
    public class Defect
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set;}
        public int ProfileId { get; set; }
        public int DefectId { get; set; }

        public string Severity { get; set; }

        /// <summary>
        /// Reading casts the stored byte to the enum. Writing keeps only the low byte of the enum
        /// value, so only values 0 to 255 round-trip.
        /// </summary>
        [Ignore]
        public GenericProtocol.Logistics.DefectReport.DefectStatus Status
        {
            get { return (GenericProtocol.Logistics.DefectReport.DefectStatus)StatusByte; }
            set { StatusByte = (byte)value; }
        }

        [Ignore]
        public GenericProtocol.Logistics.DefectReport.AssessmentResult AssesmentResult
        {
            get { return (GenericProtocol.Logistics.DefectReport.AssessmentResult)AssesmentResultByte; }
            set { AssesmentResultByte = (byte)value; }
        }

        public byte StatusByte { get; set; }
        public byte AssesmentResultByte { get; set; }

        public string DefectType { get; set; }

        public string Driver { get; set; }

        public string Asset { get; set; }

        public string Description { get; set; }

        public DateTime? CreateTime { get; set; }

        public DateTime? ExpireTime { get; set; }

        [Ignore]
        public List<DefectLog> Logs { get; set; }

        [Ignore]
        public List<DefectQuestionAnswer> Answers { get; set; }

        public int DefectTypeUniqueKey { get; set; }
        public int? AssetUniqueKey { get; set; }
        public int? FleetID { get; set; }
        public int? VehicleID { get; set; }
    }

    public class DefectIDComparer : IEqualityComparer<Defect>
    {
        /// <summary>
        /// Two null defects count as unequal, and so does a null paired with any defect.
        /// </summary>
        public bool Equals(Defect x, Defect y)
        {
            if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
                return false;

            return x.DefectId == y.DefectId;
        }

        public int GetHashCode(Defect obj)
        {
            return obj.DefectId.GetHashCode();
        }
    }
}
