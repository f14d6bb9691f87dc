using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
	/// <summary>
	/// Normal is the default and means neither approaching nor next to any waypoint.
	/// </summary>
	public enum CheckWaypointRelativePosition
	{
		Normal,
		Approaching,
		NextTo
	}

	public delegate void RelativePositionChanged(CheckWaypointRelativePosition position);

	/// <summary>
	/// Geofence monitor for waypoints. Arrivals are judged against ArrivedArea, and approach events
	/// follow each waypoint's ApproachRequired.
	/// </summary>
	public interface ICheckWaypointModel : IModel
	{
		/// <summary>
		/// Tell the GeoFenece to monitor an area.  It will automatically generate events
		/// for PROXIMITY_APPROACHING_90 and PROXIMITY_AT_90 - may decide to make this a parameter
		/// at some point
		/// </summary>
		/// <param name="waypoint"></param>
		void AddCheckWaypoint(ICheckWaypoint waypoint);
		/// <summary>
		/// Stop the geo-fencing on this particular waypoint
		/// </summary>
		/// <param name="waypoint"></param>
		void RemoveCheckWaypoint(ICheckWaypoint waypoint);

		/// <summary>
		/// See if a specified waypoint is inside it's arrived area
		/// </summary>
		/// <param name="waypoint"></param>
		/// <returns></returns>
		bool IsWaypointInside(ICheckWaypoint waypoint);

		/// <summary>
		/// Remove all of the waypoints of a particular type from the check-waypoint process
		/// </summary>
		/// <typeparam name="T"></typeparam>
		void RemoveAll<T>() where T : ICheckWaypoint;

		/// <summary>
		/// Current relative position of the waypoints.  Generally we have two chaecking waypoints defined,
		/// where sometimes it is important to be able to flag that the vehicle is near a waypoint
		/// just as it is entering an approach for a waypoint - so for example, if the vehicle is approaching a Bank
		/// so we need to be more vigilant about how much speed it is doing (so the breaks don't overspeed), but
		/// there might also be an alert around a weigh bridge - in this case we will get a near state
		/// </summary>
		CheckWaypointRelativePosition RelativePosition { get; }

		/// <summary>
		/// When the arrived or near state changes
		/// </summary>
		event RelativePositionChanged OnRelativePositionChanged;

		/// <summary>
		/// Bulk changes in progress, when true, will not do any of the normalf processing
		/// </summary>
		bool BulkChangeInProgress { get; set; }
	}
}
