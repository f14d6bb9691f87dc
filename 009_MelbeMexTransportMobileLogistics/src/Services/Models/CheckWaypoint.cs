using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
	/// <summary>
	/// Descibes the way we generate a new event when approaching a waypoint.
	/// 
	/// None - Doesn't approach at all, this would be for something
	/// like the MDT which is always there
	/// 
	/// DirectLine - shortest route to get there, i.e. will generate
	/// an approaching state to the waypoint, with an approach distance, that
	/// will occur even if it is not on the way
	/// 
	/// Area - also generates an approach state, but does it for
	/// and area that is different to the arrived area.  This is more expensive than
	/// the netsy direct line as it generates events every second, so may not always be needed
	/// This is actually the first step - after direct line see if we are in the same direction
	/// and time to arrive would be OK, then approach state would take place, but for now we
	/// will use the direct line one.
	/// </summary>
	public enum ApproachNotification
	{
		/// <summary>
		/// None is the default value, so a waypoint built without a setting gets no approach
		/// events.
		/// </summary>
		None,
		Area,
		DirectLine
	}

	public interface ICheckWaypoint
	{
		/// <summary>
		/// Use the PROXIMITY_APPROACHING_90 or the PROXIMITY_APPROACHING_180 to determine if we need to approach
		/// and what the distance is
		/// </summary>
		void Approach();

		/// <summary>
		/// Use the PROXIMITY_AT_90 or the PROXIMITY_AT_180 to determine if we've actually arrived
		/// the arrive distnce is the raidus of the at area.  The approach really only has control
		/// over events that are triggered when we are approaching the waypoint
		/// </summary>
		void Arrived();

		/// <summary>
		/// This should reset the waypoint from the arrived state to the not arrived state.  Note, the
		/// PROXIMITY_END flags is always set at the end, but does not actually do anything, this is our
		/// way of resetting the state
		/// </summary>
		void Departed();

		/// <summary>
		/// Notification types that should be generated if we approach the waypoint
		/// </summary>
		ApproachNotification ApproachRequired { get; }

		/// <summary>
		/// An area where we start generating some events, but don't actually
		/// 
		/// This could be either a CIRCLE_FILE that uses the approach distance
		/// as the radius or otherwise could do polygon in the future.
		/// 
		/// Can return null if not in approaching state
		/// </summary>
		Area ApproachArea { get; }

		/// <summary>
		/// How close to the waypoint we entered the approaching state
		/// If the approach notification is set to None, then
		/// the approach distance will be zero
		/// </summary>
		int ApproachDistance { get; }

		/// <summary>
		/// Exact location of where waypoitn is.  For a region, we will need
		/// to calculate the approach distance min the region
		/// </summary>
		double Latitude { get; }

		/// <summary>
		/// Exact location of where waypoint is, or if a region as a centre point
		/// </summary>
		double Longitude { get; }

		/// <summary>
		/// The arrived area, this is the geo-fencing area that
		/// will be used to determine if we've arrived at a waypoint
		/// 
		/// Should never be null, will always be determined from the
		/// region type and parameters, ie. radius or multiple sides
		/// of a polygon
		/// </summary>
		Area ArrivedArea { get; }

		/// <summary>
		/// The name of the waypoint, which is important as the
		/// OOffcial Arrived can add arrived counts by name
		/// </summary>
		string WaypointName { get; }
	}

	/// <summary>
	/// Raised with the new state each time CurrentState changes.
	/// </summary>
	public delegate void CurrentJobStateChanged(JobState currentState);

	public interface IJobStateModel
	{
		JobState CurrentState { get; }
		event CurrentJobStateChanged OnJobStateChanged;
	}
}
