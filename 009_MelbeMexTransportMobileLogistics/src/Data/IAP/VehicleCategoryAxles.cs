/*
 * Stores a vehicle category code with its description and axle mask for a profile.
 */
using SQLite;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Data.IAP
{
    public class VehicleCategoryAxles
    {

        [PrimaryKey, AutoIncrement]
        public int Id { get; set;}

        public int ProfileId { get; set; }
        public int CategoryCode { get; set;}
        public string CategoryDescription { get; set; }
        public string AxleMask { get; set; }
    }
}
