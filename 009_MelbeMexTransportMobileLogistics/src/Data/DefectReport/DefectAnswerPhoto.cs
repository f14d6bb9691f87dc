/*
 * Stores one photo as raw bytes, tied to a defect and to one question answer by their ids.
 */
using SQLite;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Data.DefectReport
{
    public class DefectAnswerPhoto
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set;}
        public int ProfileId { get; set; }
        public int DefectId { get; set; }
        public int QuestionAnswerId { get; set; }
        public byte[] Photo { get; set; }
    }
}
