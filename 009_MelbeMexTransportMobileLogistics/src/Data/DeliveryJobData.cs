/*
 * Stores one pallet entry for a delivery job: the job and profile it belongs to, the pallet type
 * and count, and the id and version of the pallet list it came from.
 */
using System;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class DeliveryJobData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int JobId { get; set; }

        public int ProfileId { get; set; }

        public int PalletType { get; set; }

        public int PalletCount { get; set; }

        public int PalletListId { get; set; }

        public int PalletListVersion { get; set; }

        public String Name { get; set; }
    }
}
