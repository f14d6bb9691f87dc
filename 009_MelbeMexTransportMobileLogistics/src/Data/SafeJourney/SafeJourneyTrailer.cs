/*
 * Stores one trailer entry of a safe journey plan per profile. The trailer type is kept as an int
 * column behind an enum property, and entries are compared column by column.
 */
using System;
using MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney;
using SQLite;
using static MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney.SafeJourneyTrailerAssets;

namespace MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney
{
    public class SafeJourneyTrailer : IEquatable<SafeJourneyTrailer>
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public int SjpId { get; set; }

        public int Sequence { get; set; }
        public int TrailerTypeByte { get; set; }
        [Ignore]
        public TrailerType TrailerType
        {
            // Casts through byte first, so only the low eight bits of the stored int count; a
            // stored 257 reads as type 1.
            get { return (TrailerType)(byte)TrailerTypeByte; }
            set { TrailerTypeByte = (int)value; }
        }

        public int FleetID { get; set; }
        public int VehicleID { get; set; }

        public int ListItemID { get; set; }
        public int ListId { get; set; }
        public int ListVersion { get; set; }
        public string Name { get; set; }

        public bool Equals(SafeJourneyTrailer other)
        {
            if (other == null) return false;

            // Compares every stored column including Id and Sequence, so the same trailer saved
            // under two rows, or moved to another position, is not equal.
            return (Id == other.Id && ProfileId == other.ProfileId && SjpId == other.SjpId && Sequence == other.Sequence
                    && TrailerTypeByte == other.TrailerTypeByte && FleetID == other.FleetID && VehicleID == other.VehicleID
                    && ListItemID == other.ListItemID && ListId == other.ListId
                    && ListVersion == other.ListVersion && Name == other.Name);
        }
    }
}
