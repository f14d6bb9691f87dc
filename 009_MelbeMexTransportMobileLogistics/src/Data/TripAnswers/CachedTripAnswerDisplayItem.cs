/*
 * Describes one row in a flat display of trip answers. Each row has an indent depth, question
 * number, question and answer text, an optional picture, the row kind, an inspection result and
 * nested answers for further display.
 */
using System.Diagnostics;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;

namespace MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers
{
    [DebuggerDisplay("Type: {Type} No: {QuestionNumber} Q: {Question} A: {Answer}")]
    public class CachedTripAnswerDisplayItem
    {
        public int Indent { get; set; }
        public string QuestionNumber { get; set; }
        public string Question { get; set; }
        public string Answer { get; set; }
        public byte[] Picture { get; set; }
        public DisplayType Type { get; set; }
        public InspectionResults InspectionResults { get; set; } // only used if Type == DisplayInspectionItem
        public CachedAnsweredQuestions AdditionalAnswers { get; set; }
    }
}
