/*
 * SQLite row holding one photo as raw bytes, linked to an incident and a question answer through
 * IncidentId and QuestionAnswerId.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.IncidentReport
{
    public class IncidentAnswerPhoto
    {
        [PrimaryKey,AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public int IncidentId { get; set; }

        public int QuestionAnswerId { get; set; }

        public byte[] Photo { get; set; }
    }
}
