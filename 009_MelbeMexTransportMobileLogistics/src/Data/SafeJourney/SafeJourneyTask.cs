using System;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney
{
    public class SafeJourneyTask : IEquatable<SafeJourneyTask>
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }
        public int SjpId { get; set; }

        public int Sequence { get; set; }
        public string Description { get; set; }
        public int? AddressID { get; set; } // Stop waypoint
        public int? AddressListItemId { get; set; }
        public int? AdditionalAddressId { get; set; }
        public int? AddressAdHocId { get; set; }    // This marks it is to be ignored for leg compatibility. In the V1 world it was sometime sneaked leg TO data. In V2 they can be ignored.
        [Ignore]
        public SafeJourneyPlanAddress Address { get; set; }

        /// <summary>
        /// Compares AddressID but not AddressListItemId, AdditionalAddressId or AddressAdHocId.
        /// </summary>
        public bool Equals(SafeJourneyTask other)
        {
            if (other == null) return false;
            if (Id == other.Id && ProfileId == other.ProfileId && SjpId == other.SjpId && Sequence == other.Sequence &&
                Description == other.Description && AddressID == other.AddressID)
            {
                // Equal only if both addresses are null or both are equal; a loaded address
                // against a null one is unequal.
                if ((Address == null && other.Address == null) || (Address != null && Address.Equals(other.Address)))
                {
                    return true;
                }
            }
            
            return false;
        }
    }
}
