/*
 * Stores one fleet trailer per profile with its fleet and vehicle ids, name and type. The defect
 * template key and list id are nullable columns, so they may be absent.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney
{
    public class FleetTrailer
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }
        public int FleetID { get; set; }
        public int VehicleID { get; set; }
        public string Name { get; set; }
        public string VehicleType { get; set; }
        public int? DefectTemplateUniqueKey { get; set; }
        public int? DefectTemplateListId { get; set; }
    }
}
