/*
 * Treats one job leg as a waypoint whose site is checked against the vehicle's position. The
 * constructor builds two areas: an approach circle around the site and the site's own arrival
 * area. It also fetches the comms data handler once. Approach, Arrived and Departed move the leg's
 * status forward and report each step through that handler. The expected order is QueuedBySystem,
 * then Approaching, then Loading, then Complete.
 */
using log4net;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs
{
    public class LegWayPoint : ICheckWaypoint
    {
        private ILeg _leg;
        private Area _emailAtDistanceArea;
        private Area _locationArea;
        private IMccDataHandler _dataHandler;

        public ILeg Leg
        {
            get { return _leg; }
        }

        public LegWayPoint (ILeg leg)
        {
            _leg = leg;
            // The approach circle's radius is the leg's EmailAtDistance, centred on the site's
            // latitude and longitude, so ApproachArea and ApproachDistance describe the same
            // boundary.
            _emailAtDistanceArea = new Area(Utility.CreateCircleLocation(_leg.Location.EmailAtDistance, _leg.Location.Latitude, _leg.Location.Longitude), this);
            _locationArea = new Area(_leg.Location.Location, this);
            // The cast throws if the "Mcc" entry is not an InterfaceCommsService.
            _dataHandler = ((InterfaceCommsService)ServicesList.Instance["Mcc"]).DataHandler;
        }

        public void Approach()
        {
            //Send Email at Distance
            if (_leg.Status == LegStatus.QueuedBySystem && _leg.Location.IsEmailSendAtDistance)
            {
                //Send Email
                _dataHandler.SendJobAlertMessage(EMailFlag.AtDistanceWord, _leg.DispatchId, _leg.LegId, _leg.LegType);
                // Clearing the flag sends the distance alert only once, after which
                // ApproachRequired reports None.
                _leg.Location.IsEmailSendAtDistance = false;
                _leg.Status = LegStatus.Approaching;
            }
        }

        public void Arrived()
        {
            Arrived(ArriveTypes.Arrive);
        }

        public void Departed()
        {
            if (_leg.LegType == LegTypes.LoadUnLoadLeg)
            {
                // A load/unload leg that is loading or unloading reports its departure and
                // finishes here, so the general check below is skipped.
                if (_leg.Status == LegStatus.Loading || _leg.Status == LegStatus.Unloading)
                {
                    //arrive depart
                    _leg.Status = LegStatus.Idle;
                    _dataHandler.SendArriveSitePacket(_leg.DispatchId, _leg.LegId, ArriveTypes.Depart, _leg.LegType);
                    _leg.Status = LegStatus.Complete;
                    return;

                }
            }
            // Because && binds tighter than ||, any leg in Idle or Departing completes here, while
            // Loading or Unloading completes only for a break leg.
            if (_leg.Status == LegStatus.Idle || _leg.Status == LegStatus.Departing || _leg.LegType == LegTypes.BreakLeg && (_leg.Status == LegStatus.Loading || _leg.Status == LegStatus.Unloading))
            {
                //arrive depart
                LogManager.GetLogger(typeof(LegWayPoint)).DebugFormat("Leg Deaprt {0}", _leg.LegId);
                _dataHandler.SendArriveSitePacket(_leg.DispatchId, _leg.LegId, ArriveTypes.Depart, _leg.LegType);
                _leg.Status = LegStatus.Complete;
            }
        }

        #region ICheckWaypoint Members

        public ApproachNotification ApproachRequired
        {
            get
            {
                if (_leg.Location.IsEmailSendAtDistance)
                {
                    return ApproachNotification.DirectLine;
                }
                return ApproachNotification.None;
            }
        }

        public Area ApproachArea
        {
            get { return _emailAtDistanceArea; }
        }

        public int ApproachDistance
        {
            get { return _leg.Location.EmailAtDistance; }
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
            get { return _locationArea; }
        }

        public string WaypointName
        {
            get { return _leg.Location.Name; }
        }

        public void Arrived(ArriveTypes arrive)
        {
            // Arrival is accepted even from QueuedBySystem, so a leg that never called Approach
            // still reports its arrival and moves to Loading. Once the leg is Loading, repeated
            // calls do nothing.
            if (_leg.Status == LegStatus.QueuedBySystem || _leg.Status == LegStatus.Approaching || _leg.Status == LegStatus.Arrived)
            {
                //Send arrive
                _dataHandler.SendArriveSitePacket(_leg.DispatchId, _leg.LegId, arrive, _leg.LegType);
                //Send email on arrive
                if (_leg.Location.IsEmailSendOnArrival)
                {
                    _dataHandler.SendJobAlertMessage(EMailFlag.AtLocationWord, _leg.DispatchId, _leg.LegId, _leg.LegType);
                }
                _leg.Status = LegStatus.Loading;
            }
        }

        #endregion
    }
}
