/*
 * Records, per profile and job, whether that job was completed out of sequence, as one SQLite row.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class PalletJobData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int JobId { get; set; }
        public int ProfileId { get; set; }
        public bool OutOfSequenceComplete { get; set; }

    }
}
