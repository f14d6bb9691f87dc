/*
 * Stores one address of a safe journey plan per profile, with coordinates, a joined display name
 * and column-by-column equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney
{
    public class SafeJourneyPlanAddress : IEquatable<SafeJourneyPlanAddress>
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public int SjpId { get; set; }
        public string Name { get; set; }
        public string Street { get; set; }
        public string Suburb { get; set; }
        public string State { get; set; }
        public string Postcode { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        [Ignore]
        public string DispayName
        {
            get
            {
                // Postcode is not part of the display name.
                var parts = new List<string>
                {
                    Name,
                    Street,
                    Suburb,
                    State
                };

                // Drops null, empty or whitespace parts before joining. For example, name "Depot",
                // an empty street, suburb "Kew" and state "VIC" give "Depot, Kew, VIC".
                return String.Join(", ", parts.Where(n => !string.IsNullOrWhiteSpace(n)));
            }
        }

        public bool Equals(SafeJourneyPlanAddress other)
        {
            if (other == null) return false;
            // Compares every stored column including Id, so two saved copies of the same address
            // with different ids are not equal. Coordinates use exact double equality.
            return (Id == other.Id && ProfileId == other.ProfileId && SjpId == other.SjpId && Name == other.Name
                    && Street == other.Street && Suburb == other.Suburb && State == other.State
                    && Postcode == other.Postcode && Latitude == other.Latitude && Longitude == other.Longitude);
        }
    }
}
