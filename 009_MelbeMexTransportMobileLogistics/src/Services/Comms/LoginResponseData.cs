/*
 * Immutable carrier for the result of a driver login: whether a new pre-trip is due, the driver's
 * name, the load type and the numeric driver id. The fields are set only in the constructors and
 * exposed through read-only properties. The values can be given directly or copied field by field
 * from a CachedLogin object.
 */
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    public class LoginResponseData
    {
        bool _newPreTrip;
        string _driverName;
        string _loadType;
        int _driverId;

        public bool NewPreTrip
        {
            get
            {
                return _newPreTrip;
            }
        }

        public string DriverName
        {
            get
            {
                return _driverName;
            }
        }

        public string LoadType
        {
            get
            {
                return _loadType;
            }
        }

        public int DriverId
        {
            get
            {
                return _driverId;
            }
        }

        public LoginResponseData(bool newPreTrip, string driverName, string loadType, int driverId)
        {
            _newPreTrip = newPreTrip;
            _driverName = driverName;
            _loadType = loadType;
            _driverId = driverId;
        }

        /// <summary>
        /// Reads the four matching properties of cachedLogin; a null argument throws a
        /// NullReferenceException before any field is set.
        /// </summary>
        public LoginResponseData(CachedLogin cachedLogin)
        {
            _newPreTrip = cachedLogin.NewPreTrip;
            _driverName = cachedLogin.DriverName;
            _loadType = cachedLogin.LoadType;
            _driverId = cachedLogin.DriverId;
        }
    }
}
