using System;

namespace MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers
{
    [Serializable]
    public class CachedIncident
    {
        // List id, can be reconstructed in an edit screen.
        // All the following are also in the Answers, but are
        // copied here also for simpler linq.
        public string IncidentType { get; set; }
        public string IncidentQuestion { get; set; }
        public string IncidentAnswer { get; set; }
        /// <summary>
        /// Item id within the incident template list.
        /// </summary>
        public int TemplateListItemId { get; set; }
        public string Description { get; set; }
        public string Asset { get; set; }
        public CachedAnsweredQuestions Answers { get; set; }   // should only be 1 question
    }
}
