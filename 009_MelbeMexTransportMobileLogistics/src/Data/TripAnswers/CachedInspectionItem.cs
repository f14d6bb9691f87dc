/*
 * Records one inspection item's result and defect type, with an optional defect that holds the
 * answers and notes for that item.
 */
using System;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;

namespace MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers
{
    [Serializable]
    public class CachedInspectionItem
    {
        public InspectionResults Result { get; set; }
        public int DefectTypeItemId { get; set; }
        public string DefectTypeName { get; set; }
        public CachedDefect Defect { get; set; }    // only used if Result is DefectReport.InspectionResults.HasDefect
    }
}
