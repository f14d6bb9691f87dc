/*
 * Presents a job leg as an ICheckWaypoint: the position and name come from the leg's location, and
 * the arrived area is the one passed in at construction. It requests no approach notification and
 * has no approach area or distance. Departed is the only member that changes anything, setting the
 * leg's status to LateArrivalProcessed.
 */
using System;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs
{
    public class StopWaypoint : ICheckWaypoint
    {
         ILeg _leg;
         Area _locationArea;
         
         public ILeg Leg { get { return _leg; } }

        public StopWaypoint(ILeg leg, Area legMinDistanceArea)
        {
            _leg = leg;
            _locationArea = legMinDistanceArea;
        }

        #region ICheckWaypoint Members
        public void Approach()
        {
        }

        public void Arrived()
        {
        }

        public void Departed()
        {
            // Approach and Arrived are empty, so departing is the only event that updates the leg.
            _leg.Status = LegStatus.LateArrivalProcessed;
        }

        public ApproachNotification ApproachRequired
        {
            get { return ApproachNotification.None; }
        }

        public Area ApproachArea 
        {
            // Returning null here, together with a distance of 0 and ApproachNotification.None,
            // means no approach zone is defined.
            get { return null; }
        }

        public int ApproachDistance
        {
            get { return 0; }
        }

        public double Latitude
        {
            get { return _leg.Location.Latitude; }
        }

        public double Longitude
        {
            get { return _leg.Location.Longitude; }
        }

        public Area ArrivedArea
        {
            get
            {
                return _locationArea;
            }
        }

        public String WaypointName
        {
            get { return _leg.Location.Name; }
        }
        #endregion
    }
}
