/*
 * Stores a question and its answer recorded against a defect.
 */
using System.Collections.Generic;
using SQLite;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Data.DefectReport
{
    public class DefectQuestionAnswer
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set;}

        public int ProfileId { get; set; }
        public int? DefectTableId { get; set; }
        public int DefectId { get; set; }

        public string Question { get; set; }
        public string Answer { get; set; }

        /// <summary>
        /// Not a column, so a loaded row has this null until the photos are attached.
        /// </summary>
        [Ignore]
        public List<DefectAnswerPhoto> Photos { get; set; }
    }
}
