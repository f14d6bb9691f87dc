/*
 * Tracks a set of check waypoints against the latest GPS fix, keeping each in an outside or inside
 * list depending on whether that fix lies in its arrived area, and derives one overall relative
 * position from them. Initialise must run first because it creates the lists; Run then subscribes
 * GPRMCReceived to the "GPS" service's LocationChanged event. Each fix is tested against both
 * lists, calling Approach, Arrived and Departed on waypoints and moving them between lists, after
 * which UpdateRelativePosition recomputes the position and raises OnRelativePositionChanged if it
 * differs. AddCheckWaypoint and RemoveCheckWaypoint classify against the last stored coordinates
 * and also adjust the position.
 */
using System;
using System.Collections.Generic;
using log4net;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    /// <summary>
    /// This model contains Check waypoints, some in areas some not, checks the GPS positions against them adjusting
    /// relative position as required
    /// </summary>
    public class CheckWaypointModel : BaseModel, ICheckWaypointModel, IModel, IRunnable
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(CheckWaypointModel));

        private List<ICheckWaypoint> _outsideWaypoints;
        private List<ICheckWaypoint> _insideWaypoints;
        /// <summary>
        /// Last accepted fix; both stay 0 until the first GPS event is processed, so waypoints
        /// added before that are classified against latitude 0, longitude 0.
        /// </summary>
        private double _latitude;
        private double _longitude;
        /// <summary>
        /// Scratch lists refilled on every fix so that moves are collected first and applied
        /// afterwards, rather than changing the inside and outside lists while they are being
        /// enumerated.
        /// </summary>
        private List<ICheckWaypoint> _approached;
        private List<ICheckWaypoint> _arrived;
        private List<ICheckWaypoint> _departed;
        /// <summary>
        /// AddCheckWaypoint only moves this to a value that compares greater than the current one,
        /// while UpdateRelativePosition may set any value, including a lower one.
        /// </summary>
        private CheckWaypointRelativePosition _relativePosition;
        /// <summary>
        /// Set while a fix is being handled so that an overlapping fix is dropped instead of
        /// running the same lists concurrently.
        /// </summary>
        private bool _processingGps;

        /// <summary>
        /// Initialise
        /// </summary>
        /// <param name="name"></param>
        /// <param name="configSection"></param>
        public override void Initialise(string name, IConfigSection configSection)
        {
            base.Initialise(name, configSection);
            _outsideWaypoints = new List<ICheckWaypoint>();
            _insideWaypoints = new List<ICheckWaypoint>();
            _approached = new List<ICheckWaypoint>();
            _arrived = new List<ICheckWaypoint>();
            _departed = new List<ICheckWaypoint>();
            _relativePosition = CheckWaypointRelativePosition.Normal;
        }

        /// <summary>
        /// Add a CheckWaypoint to the model an it will pick up all the 
        /// GPS events required and check against the location and issue events as nessesary
        /// </summary>
        /// <param name="waypoint"></param>
        public void AddCheckWaypoint(ICheckWaypoint waypoint)
        {
            // A waypoint already held in either list is ignored, so a duplicate add neither
            // re-classifies it nor calls Arrived again.
            if (!(_outsideWaypoints.Contains(waypoint) || _insideWaypoints.Contains(waypoint)))
            {
                CheckWaypointRelativePosition newPosition = CheckWaypointRelativePosition.Normal;
                if (waypoint.ArrivedArea.InArea(_latitude, _longitude))
                {
                    _insideWaypoints.Add(waypoint);
                    _log.DebugFormat("adding waypoint {2} to inside list Lat:{0} Long:{1}", waypoint.Latitude,
                                     waypoint.Longitude, waypoint.WaypointName);
                    // Arrived is called at once when the waypoint starts out inside, because later
                    // fixes only report arrivals for waypoints in the outside list.
                    waypoint.Arrived();
                    newPosition = CheckWaypointRelativePosition.NextTo;
                }
                else
                {
                    _outsideWaypoints.Add(waypoint);
                    _log.DebugFormat("adding waypoint {2} to outside list Lat:{0} Long:{1}", waypoint.Latitude,
                                     waypoint.Longitude, waypoint.WaypointName);

                    // Distance from the last fix to the edge of the arrived area, in whatever
                    // units DistanceBetweenPoints returns. Example: centre 1100 away with radius
                    // 200 gives 900, so Approaching; centre 300 away with radius 100 gives 200, so
                    // NextTo; anything over 1000 leaves Normal.
                    double dist = Utility.DistanceBetweenPoints(waypoint.Latitude, waypoint.Longitude,
                        _latitude,
                        _longitude) - waypoint.ArrivedArea.Location.Radius;

                    if (dist <= 250)
                    {
                        newPosition = CheckWaypointRelativePosition.NextTo;
                    }
                    else if (dist <= 1000)
                    {
                        newPosition = CheckWaypointRelativePosition.Approaching;
                    }
                }

                // Adding can only raise the position, so adding a distant waypoint never clears a
                // NextTo caused by another; lowering happens only in UpdateRelativePosition.
                if (_relativePosition < newPosition)
                {
                    _relativePosition = newPosition;
                    _log.DebugFormat("Setting relative position to {0}", _relativePosition);
                    if (OnRelativePositionChanged != null)
                    {
                        OnRelativePositionChanged(_relativePosition);
                    }
                }
            }
        }

        /// <summary>
        /// remove one
        /// </summary>
        /// <param name="waypoint"></param>
        public void RemoveCheckWaypoint(ICheckWaypoint waypoint)
        {
            // Removing a waypoint held in neither list does nothing, and the position is
            // recomputed only when something was actually removed.
            bool removed = false;
            if (_outsideWaypoints.Contains(waypoint))
            {
                removed = true;
                _outsideWaypoints.Remove(waypoint);
                _log.DebugFormat("remove waypoint {2} Lat:{0} Long:{1}", waypoint.Latitude, waypoint.Longitude,
                                 waypoint.WaypointName);
            }

            if (_insideWaypoints.Contains(waypoint))
            {
                removed = true;
                _insideWaypoints.Remove(waypoint);
                _log.DebugFormat("remove waypoint {2} Lat:{0} Long:{1}", waypoint.Latitude, waypoint.Longitude,
                                 waypoint.WaypointName);
            }

            if (removed)
                UpdateRelativePosition();
        }
        
        /// <summary>
        /// remove them all
        /// </summary>
        public void RemoveAll<T>() where T : ICheckWaypoint
        {
            // Matches by runtime type, and because UpdateRelativePosition is not called here, the
            // relative position stays as it was until the next fix or a single removal.
            _log.InfoFormat("Remove All");
            _outsideWaypoints.RemoveAll(n => n is T);
            _insideWaypoints.RemoveAll(n => n is T);
        }

        /// <summary>
        /// is the waypoint inside
        /// </summary>
        /// <param name="waypoint"></param>
        /// <returns></returns>
        public bool IsWaypointInside(ICheckWaypoint waypoint)
        {
            // Reflects the list as last updated by a fix or an add, not a fresh area test against
            // the current coordinates.
            return _insideWaypoints.Contains(waypoint);
        }

        /// <summary>
        /// returns where we are in relation to the check waypoints
        /// </summary>
        public CheckWaypointRelativePosition RelativePosition
        {
            get { return _relativePosition; }
        }

        /// <summary>
        /// position has changed
        /// </summary>
        public event RelativePositionChanged OnRelativePositionChanged;

        /// <summary>
        /// If you're changing more than one at a time set this to true and set it back to false when done
        /// </summary>
        public bool BulkChangeInProgress { get; set; }

        /// <summary>
        /// Take a GPS location and look for Waypoint areas
        /// </summary>
        /// <param name="position"></param>
        private void GPRMCReceived(GpsLocation position)
        {
            try
            {
                // we getting bulk adds - ignore gps positions for now
                if (BulkChangeInProgress)
                {
                    // Fixes arriving during a bulk change are discarded, not queued, so the stored
                    // coordinates keep the previous fix until one arrives after the flag is
                    // cleared.
                    _log.InfoFormat("Bulk Add in progress - received gps ignoring it");
                    return;
                }

                if (_processingGps)
                {
                    _log.InfoFormat("Still processing last gps - ignoring it");
                    return;
                }

                _processingGps = true;
                _latitude = position.Latitude;
                _longitude = position.Longitude;

                // Cleared here rather than after use, so they hold the previous fix's moves until
                // the next accepted fix.
                _approached.Clear();
                _arrived.Clear();
                _departed.Clear();

                // setup moves
                foreach (var waypoint in _insideWaypoints)
                {
                    // Departures are collected only from the inside list, before any arrivals move
                    // in, so a waypoint that arrives on this fix cannot also depart on it.
                    if (!waypoint.ArrivedArea.InArea(_latitude, _longitude))
                    {
                        _departed.Add(waypoint);
                    }
                }

                foreach (var waypoint in _outsideWaypoints)
                {
                    // None never approaches; any other setting except Area approaches whenever the
                    // fix is in ApproachArea, while Area also needs the centre distance to be
                    // strictly below ApproachDistance, e.g. 480 against 500 approaches but 500
                    // does not. The call repeats on every fix while the condition holds.
                    if (waypoint.ApproachRequired != ApproachNotification.None && waypoint.ApproachArea.InArea(_latitude, _longitude))
                    {
                        if (waypoint.ApproachRequired != ApproachNotification.Area)
                        {
                            _approached.Add(waypoint);
                        }
                        else
                        {
                            var distance = Utility.DistanceBetweenPoints(waypoint.Latitude, waypoint.Longitude,
                                _latitude,
                                _longitude);
                            if (waypoint.ApproachDistance > distance)
                                _approached.Add(waypoint);
                        }
                    }

                    // Tested independently of the approach check, so one fix can both approach and
                    // arrive, and Approach is then called before Arrived because the approached
                    // loop runs first.
                    if (waypoint.ArrivedArea.InArea(_latitude, _longitude))
                        _arrived.Add(waypoint);
                }

                foreach (var waypoint in _approached)
                {
                    _log.DebugFormat("approaching waypoint {0}", waypoint.WaypointName);
                    waypoint.Approach();
                }

                foreach (var waypoint in _arrived)
                {
                    // The lists are updated before Arrived is called, so IsWaypointInside already
                    // returns true inside that callback.
                    _outsideWaypoints.Remove(waypoint);
                    _insideWaypoints.Add(waypoint);
                    _log.DebugFormat("arrived waypoint {0}", waypoint.WaypointName);
                    waypoint.Arrived();
                }

                foreach (var waypoint in _departed)
                {
                    // Likewise moved back to the outside list before Departed is called, making it
                    // eligible for Approach and Arrived on later fixes.
                    _insideWaypoints.Remove(waypoint);
                    _outsideWaypoints.Add(waypoint);
                    _log.DebugFormat("departed waypoint {0}", waypoint.WaypointName);
                    waypoint.Departed();
                }

                // Runs after all moves so that NextTo versus lower positions reflects the updated
                // inside list.
                UpdateRelativePosition();
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so the GPS event source is not disturbed, and
                // the flag below is still cleared so one failing fix does not block every later
                // one.
                _log.Error(e);
            }
            _processingGps = false;
        }

        /// <summary>
        /// Update relative position
        /// </summary>
        private void UpdateRelativePosition()
        {
            var newPos = CheckWaypointRelativePosition.Normal;
            // Any inside waypoint gives NextTo regardless of how far the outside ones are.
            if (_insideWaypoints.Count > 0)
            {
                newPos = CheckWaypointRelativePosition.NextTo;
            }
            else
            {
                // Stops at the first waypoint whose edge is within 250; otherwise any edge within
                // 1000 gives Approaching. Example: edges at 800 then 200 give Approaching and then
                // NextTo with a break.
                foreach (var waypoint in _outsideWaypoints)
                {
                    double dist = Utility.DistanceBetweenPoints(waypoint.Latitude, waypoint.Longitude,
                                                                _latitude, _longitude) - waypoint.ArrivedArea.Location.Radius;

                    if (dist <= 250)
                    {
                        newPos = CheckWaypointRelativePosition.NextTo;
                        break;
                    }
                    if (dist <= 1000)
                    {
                        newPos = CheckWaypointRelativePosition.Approaching;
                    }
                }
            }

            // Unlike AddCheckWaypoint, any difference raises the event, including a drop back to
            // Normal.
            if (newPos != _relativePosition)
            {
                _relativePosition = newPos;
                _log.DebugFormat("Setting relative position to {0}", _relativePosition);
                if (OnRelativePositionChanged != null)
                {
                    OnRelativePositionChanged(_relativePosition);
                }
            }
        }

        /// <summary>
        /// Registers the model with GPS
        /// </summary>
        public void Run()
        {
            // If no service named "GPS" is registered, or it is not an IGpsService, nothing is
            // subscribed and the model never receives fixes.
            var gps = ServicesList.Instance["GPS"] as IGpsService;
            if (gps != null)
                gps.LocationChanged += GPRMCReceived;
        }
    }
}
