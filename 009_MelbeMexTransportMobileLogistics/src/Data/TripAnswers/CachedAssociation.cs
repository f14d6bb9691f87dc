/*
 * Records one association made during a trip: its type, the asset's unique and list ids, a slave
 * vehicle id and a display name.
 */
using System;
using MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset;

namespace MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers
{
    [Serializable]
    public class CachedAssociation
    {
        public AssociationTypes AssociationType { get; set; }
        public int AssetUniqueId { get; set; }
        public int AssetListId { get; set; }
        public int SlaveVehicleId { get; set; }
        public string AssetDisplayName { get; set; }
    }
}
