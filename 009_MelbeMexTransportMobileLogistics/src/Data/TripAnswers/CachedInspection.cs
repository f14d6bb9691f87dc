/*
 * Records an inspected asset's key, fleet id, vehicle id and name, together with the result of
 * each item inspected on it.
 */
using System;
using System.Collections.Generic;

namespace MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers
{
    [Serializable]
    public class CachedInspection
    {
        public int InspectedAssetUniqueKey { get; set; }
        public int InspectedFleetId { get; set; }
        public int InspectedVehicleId { get; set; }
        public string InspectedAssetName { get; set; }

        public List<CachedInspectionItem> InspectedItems { get; set; }
    }
}
