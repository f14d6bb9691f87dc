/*
 * A GPS contract built on ICommsService. It keeps the last location, an update rate and a tracking
 * switch, and raises events when the location or the rate changes.
 */
using MelbeMex.Sys.Comms;
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
    public delegate void LocationUpdated(GpsLocation location);
    public delegate void GpsUpdateRateChanged(int updateRate);
    public interface IGpsService : ICommsService
    {
        event LocationUpdated LocationChanged;
        event GpsUpdateRateChanged UpdateRateChanged;
        GpsLocation LastLocation { get; }
        int UpdateRate { get; }
        bool TrackingRequired { get; set; }
    }
}
