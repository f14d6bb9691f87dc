/*
 * SQLite row for one question and its answer on an incident; SQLite ignores Photos, so attached
 * photos are separate rows that must be loaded into the list separately.
 */
using System.Collections.Generic;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.IncidentReport
{
    public class IncidentQuestionAnswer
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public int IncidentId { get; set; }

        public int? IncidentTableId { get; set; }

        public string Question { get; set; }

        public string Answer { get; set; }

        [Ignore]
        public List<IncidentAnswerPhoto> Photos { get; set; }
    }
}
