/*
 * Stores one list per row as raw bytes, keyed by profile and by list type as an int.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class ListObject
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public int ListType { get; set; }

        public byte[] Data { get; set; }
    }
}
