/*
 * Stores the jobs model's saved state for a profile: an id and version for each list it uses, such
 * as delay reasons, divisions, pallet types, trailers, pickup and delivery questions, fuel
 * stations and job templates. It also keeps fleet and driver ids with their e-mail list ids and
 * versions, plus NewJobItemId and CurrentJobId.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class JobsModelData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        /// <summary>
        /// Each list is stored as an Id column followed by its Version column, so adding a list
        /// means adding both.
        /// </summary>
        public int DelayReasonsId { get; set; }

        public int DelayReasonsVersion { get; set; }

        public int DivisionsId { get; set; }

        public int DivisionsVersion { get; set; }

        public int PalletTypeId { get; set; }

        public int PalletTypeVersion { get; set; }

        public int PreDefinedMessagesId { get; set; }

        public int PreDefinedMessagesVersion { get; set; }

        public int RejectReasonId { get; set; }

        public int RejectReasonVersion { get; set; }

        public int TrailersId { get; set; }

        public int TrailersVersion { get; set; }

        public int VehicleUsageId { get; set; }

        public int VehicleUsageVersion { get; set; }

        public int PickupQuestionsId { get; set; }

        public int PickupQuestionsVersion { get; set; }

        public int DeliveryQuestionsId { get; set; }

        public int DeliveryQuestionsVersion { get; set; }

        public int FuelStationsId { get; set; }

        public int FuelStationsVersion { get; set; }

        public int JobTemplatesId { get; set; }

        public int JobTemplatesVersion { get; set; }

        public int FleetId { get; set; }

        public int FleetEmailId { get; set; }

        public int FleetEmailVersion { get; set; }

        public int DriverId { get; set; }

        public int DriverEmailId { get; set; }

        public int DriverEmailVersion { get; set; }

        public int NewJobItemId { get; set; }

        public int CurrentJobId { get; set; }
    }
}
