/*
 * Stores a raw byte payload for a profile, with a flag that records whether the report was sent to
 * base.
 */
using System;
using SQLite;
using Java.IO;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class IDPPacket
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public Boolean IsReportSentToBase { get; set; }

        public Byte[] Data { get; set; }
    }
}
