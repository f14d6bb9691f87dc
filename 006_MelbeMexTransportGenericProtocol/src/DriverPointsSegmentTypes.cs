/*
 * Numeric segment type codes for driver points messages; send codes 17 to 21 are the request codes
 * 1 to 5 plus 16 (RequestGraphs 4 pairs with SendGraphs 20), and 22 has no request counterpart.
 */
namespace MelbeMex.Transport.GenericProtocol.DriverPoints
{
    public enum DriverPointsSegmentTypes
    {
        /// <summary>
        /// The members ending in SegmentId are aliases that reuse the values of the send codes they
        /// name, so the two names compare equal.
        /// </summary>
        RequestDriverCurrentScore = 1
        , RequestVehicleRuleGroup = 2
        , RequestDriverHistory = 3
        , RequestGraphs = 4
        , RequestGraphData = 5
        , SendDriverCurrentScore = 17
        , SendVehicleRuleGroup = 18
        , SendDriverHistory = 19
        , SendGraphs = 20
        , SendGraphData = 21
        , SendVehicleRuleGroupWithVersion = 22
        , SendDriverCurrentScoreSegmentId = SendDriverCurrentScore
        , SendVehicleRuleGroupSegmentId = SendVehicleRuleGroup
        , SendDriverHistorySegmentId = SendDriverHistory
        , SendGraphsSegmentId = SendGraphs
        , SendVehicleRuleGroupWithVersionSegmentSegmentId = SendVehicleRuleGroupWithVersion
    }
}
