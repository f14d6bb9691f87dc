/*
 * Stores a waypoint that waits for the vehicle to leave a leg's site. Dispatch, leg and leg type
 * are plain columns, and the site location is kept as encoded bytes that rebuild the in-memory
 * Area when the row is loaded. When the ICheckWaypoint Departed callback fires, an arrive-site
 * packet goes out through the "Mcc" comms service and the Jobs model is asked to remove this
 * waypoint. Approach and Arrived do nothing, and no approach area is offered.
 */
using System.Linq;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics;
using SQLite;
using Location = MelbeMex.Transport.GenericProtocol.Logistics.Location;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class DepartLegWayPoint : ICheckWaypoint
    {
        [PrimaryKey,AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public int DispatchId { get; set; }
        public int LegId { get; set; }
        public int LegTypeInt { get; set; }

        /// <summary>
        /// sqlite-net needs this constructor to build rows before it fills their properties from
        /// columns, LocationBytes included.
        /// </summary>
        public DepartLegWayPoint() { }

        public DepartLegWayPoint(int dispatchId, int legId, LegTypes legType, Location location)
        {
            DispatchId = dispatchId;
            LegId = legId;
            // Stored as an int because the column is LegTypeInt; LegType casts it back and is left
            // out of the table mapping.
            LegTypeInt = (int) legType;
            _location = new Area(location, this);
        }

        /// <summary>
        /// Not a column. It is set only by the four-argument constructor or by assigning
        /// LocationBytes, so one of those must run before Latitude, Longitude, Location or a
        /// LocationBytes read is used.
        /// </summary>
        private Area _location;

        public byte[] LocationBytes
        {
            get
            {
                System.IO.MemoryStream mem = new System.IO.MemoryStream();

                // Encode writes the location into the stream, and ToArray returns the bytes
                // written, which become the column value.
                _location.Location.Encode(mem);

                return mem.ToArray();
            }
            set
            {
                var l = new Location();
                // Decode reads from the start of the array and moves index forward as it goes.
                int index = 0;
                l.Decode(value, ref index);

                _location = new Area(l, this);
            }
        }

        #region ICheckWaypoint

        public void Approach()
        {
        }

        public void Arrived()
        {
        }

        public void Departed()
        {
            LogManager.GetLogger(typeof(DepartLegWayPoint)).DebugFormat("Depart Leg {0}", LegId);
            var comms = (InterfaceCommsService)ServicesList.Instance["Mcc"];
            // Sent when the vehicle leaves, as an arrive of type Depot_Other, using the leg type
            // cast back from the stored column.
            comms.DataHandler.SendArriveSitePacket(DispatchId, LegId, ArriveTypes.Depot_Other, LegType);

            var jobs =
                ((ServicesList.Instance["Models"] as IModelList).GetModel("Jobs") as JobsModel);
            jobs.RemoveDepartWayPoint(this);
        }

        public ApproachNotification ApproachRequired
        {
            get
            {
                // Together with a null ApproachArea and an ApproachDistance of 0, this requests no
                // approach stage for the waypoint.
                return ApproachNotification.None;
            }
        }

        public Area ApproachArea
        {
            get
            {
                return null;
            }
        }

        public int ApproachDistance
        {
            get
            {
                return 0;
            }
        }

        public double Latitude
        {
            get { return _location.Location.CentrePoint.Latitude; }
        }

        public double Longitude
        {
            get { return _location.Location.CentrePoint.Longitude; }
        }

        public Area ArrivedArea
        {
            get { return _location; }
        }

        public string WaypointName
        {
            get
            {
                return string.Format("Leg {0} on Job {1} waiting for Depart", LegId, DispatchId);
            }
        }

        [Ignore]
        public LegTypes LegType
        {
            get
            {
                return (LegTypes)LegTypeInt;
            }
        }

        [Ignore]
        public Location Location
        {
            get
            {
                return _location.Location;
            }
        }
        #endregion
    }
}
