/*
 * Stores a list id against a list type for a profile, with the type kept as a plain int column.
 */
using SQLite;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class ListMultiDefaults
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public int ListType { get; set; }

        public int ListId { get; set; }
    }
}
