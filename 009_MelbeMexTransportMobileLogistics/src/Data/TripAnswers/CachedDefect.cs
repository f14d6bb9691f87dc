using System;

namespace MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers
{
    /// <summary>
    /// A defect keeps its notes and answered questions together.
    /// </summary>
    [Serializable]
    public class CachedDefect
    {
        public string DefectType { get; set; }  // IE. "Trailer 1 (Serial 12)"
        public CachedAnsweredQuestions Answers { get; set; }  // the answer will be either "Ok", "Repair", or "NotChecked"
        public string DefectNotes { get; set; }   // extra notes not derived from a question.
    }
}
