/*
 * Records one vehicle mass declaration with its date and an optional location for SQLite storage.
 * DeclaredVehicleMass is ignored by the mapping, so only its Id and ProfileId are stored. Sorting
 * a list of these puts newer declarations first.
 */
using System;

namespace MelbeMex.Transport.Mobile.Logistics.Data.Mass
{
    public class HistoricVehicleMass : IComparable<HistoricVehicleMass>
    {
        [SQLite.PrimaryKey]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public DateTime DeclaredDate { get; set; }
        [SQLite.Ignore]
        public VehicleMass DeclaredVehicleMass { get; set; }

        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string Address { get; set; }


        public HistoricVehicleMass()
        {
        }

        public HistoricVehicleMass(DateTime declaredDate, VehicleMass vehicleMass, double? latitude, double? longitude, string address)
        {
            DeclaredDate = declaredDate;
            DeclaredVehicleMass = vehicleMass;
            Latitude = latitude;
            Longitude = longitude;
            Address = address;
            ProfileId = vehicleMass.ProfileId;
            // Id is the primary key here and is copied from the vehicle mass, so every declaration
            // made for the same VehicleMass carries the same key.
            Id = vehicleMass.Id;
        }

        internal void SetLocation(double? latitude, double? longitude, string address)
        {
            Latitude = latitude;
            Longitude = longitude;
            Address = address;
        }

        #region IComparable<HistoricVehicleMass> Members

        public int CompareTo(HistoricVehicleMass other)
        {
            // The comparison is reversed, so sorting orders by DeclaredDate descending. For
            // example, a declaration made today sorts ahead of one made yesterday.
            return other.DeclaredDate.CompareTo(this.DeclaredDate);
        }

        #endregion
    }
}
