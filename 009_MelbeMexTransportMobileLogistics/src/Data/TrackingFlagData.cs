/*
 * Stores one flag type code and its unsigned 32-bit value per profile, as a SQLite row.
 */
using System;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class TrackingFlagData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public int FlagType { get; set; }
        public UInt32 Value { get; set; }
    }
}
