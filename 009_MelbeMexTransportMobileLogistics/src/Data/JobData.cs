/*
 * Stores one job per row as raw bytes, with the profile, the job type as an int and a read flag.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class JobData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public int JobTypeInt { get; set; }

        public bool JobRead { get; set; }

        public byte[] Data { get; set; }
    }
}
