/*
 * Stores a profile's IAP version number as a string.
 */
using SQLite;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Data.IAP
{
    public class IAPVersion
    {

        [PrimaryKey, AutoIncrement]
        public int Id { get; set;}

        public int ProfileId { get; set; }
        public string IAPVersionNumber { get; set; }
    }
}
