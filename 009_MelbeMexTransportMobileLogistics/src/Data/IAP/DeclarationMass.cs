/*
 * Declaration row extended with an axle count and a vehicle category, which is held both as text
 * and as a numeric code.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.IAP
{
    public class DeclarationMass : Declaration
    {
        public int AxleCount { get; set; }
        public string VehicleCategory { get; set; }
        public ushort VehicleCategoryCode { get; set; }
        public string TCM { get; set; }
    }
}
