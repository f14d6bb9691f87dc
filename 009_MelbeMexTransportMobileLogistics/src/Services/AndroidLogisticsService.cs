/*
 * Adapts the shared logistics service to an Android Service. The constructor loads the services
 * and then blocks, polling every 500 ms, until the base class reports Initialised. The transport
 * shell XML comes from the raw resource whose id is passed in. GPS setup connects the Android
 * location manager and the address lookup to the hosting service.
 */
using System.IO;
using Android.App;
using Android.Content;
using Android.Locations;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics;
using Android.Telephony;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
  public class AndroidLogisticsService : LogisticsService
  {
    private ILog _log = LogManager.GetLogger(typeof(AndroidLogisticsService));
    private  Service _service;
    private LocationHandler _locationHandler;
    private int _shellConfigResourceId;
    public AndroidLogisticsService(Service service, int shellConfigResourceId, LocationHandler locationHandler = null)
    {
      _service = service;
      _locationHandler = locationHandler;
      _shellConfigResourceId = shellConfigResourceId;
      LoadServices();
      while (!Initialised)
      {
        _log.DebugFormat("Waiting for AndroidLogisticsService initialization");
        System.Threading.Thread.Sleep(500);
    }
    }
    public override Stream LoadTransportShellXml()
    {
      // The caller receives an open resource stream and is responsible for closing it.
      return _service.Resources.OpenRawResource(_shellConfigResourceId);
    }

    public override void InitialiseGpsService()
    {
      // Without a handler, or when Gps is not a LocationHandlerGpsService, the GPS service is left
      // unconfigured; the address lookup is still initialised.
      if (_locationHandler != null)
      {
        LocationHandlerGpsService lh = Gps as LocationHandlerGpsService;
        if (lh != null)
        {
          lh.Location = _service.GetSystemService(Context.LocationService) as LocationManager;
          lh.LocationHandler = _locationHandler;
        }
      }

      AddressLookup lookup = ServiceContainer.Resolve<IAddressLookUp>() as AddressLookup;
      if (lookup != null)
        lookup.InitialiseAddressLookup(_service);
    }


  }
}
