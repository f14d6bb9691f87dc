/*
 * Pairs a geographic Location with any object the caller wants back when a position falls inside
 * it; InArea hands the test to Location.IsInArea.
 */
using MelbeMex.Transport.GenericProtocol.Logistics;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public class Area
    {
        public Location Location
        {
            get { return _location; }
            set { _location = value; }
        }

        public object AreaObject
        {
            get { return _areaObject; }
            set { _areaObject = value; }
        }

        private Location _location;
        private object _areaObject;

        public Area()
        {
            // The default constructor leaves AreaObject null.
            _location = new MelbeMex.Transport.GenericProtocol.Logistics.Location();
        }

        public Area(Location location, object areaObject)
        {
            _location = location;
            _areaObject = areaObject; // So the user of this can retrieve GSPoi or other
        }

        public bool InArea(double latitude, double longitude)
        {
            return _location.IsInArea(latitude, longitude);
        }
    }
}
