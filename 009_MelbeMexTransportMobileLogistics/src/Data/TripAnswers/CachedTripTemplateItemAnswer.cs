using System;
using System.Diagnostics;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers
{
    /// <summary>
    /// Only the member that matches ItemType is expected to be filled; the others stay null.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("Index: {Index} TemplateItemId: {TemplateItemId} Type: {ItemType}")]
    public class CachedTripTemplateItemAnswer
    {
        public int Index { get; set; }
        public int TemplateItemId { get; set; }
        public TripTemplateTypes ItemType { get; set; }
        public CachedAnsweredQuestions QuestionAnswers { get; set; }    // if ItemType == TripTemplateItemTypes.QuestionList
        public CachedAssociation Association { get; set; }  // if ItemType == TripTemplateItemTypes.Association
        public CachedInspection Inspection { get; set; }    // if ItemType == TripTemplateItemTypes.Inspection
        public CachedIncident Incident { get; set; }   // if ItemType == TripTemplateItemTypes.Incident
        public byte[] Signature { get; set; }   // if ItemType == TripTemplateItemTypes.Signature or/and signatory if incident
    }
}
