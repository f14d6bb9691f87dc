/*
 * Turns a latitude and longitude into a printable address through the Android Geocoder, asking for
 * at most one match and passing the joined address lines to a caller-supplied callback.
 * InitialiseAddressLookup must run first to create the geocoder; until then GetAddress only logs
 * and returns. The callback is invoked from the continuation of the asynchronous geocoder task, so
 * it fires asynchronously, and it is not invoked when no address is found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Locations;
using Android.Content;

using MelbeMex.Transport.Mobile.Logistics.Utilities;

using log4net;
using Java.Util;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
  public class AddressLookup : IAddressLookUp
  {
    #region IAddressLookUp Members
    private ILog _log = LogManager.GetLogger(typeof(AddressLookup));

    Geocoder _geoCoder;

    public void InitialiseAddressLookup(Context context)
    {
      // locale is set by os language settings, Locale.Default will return a string based off this setting
      _geoCoder = new Android.Locations.Geocoder(context, Java.Util.Locale.Default);
    }

    public void GetAddress(double latitude, double longitude, AddressFound callback, object addressFor)
    {
      // Only the scheduling of the lookup is inside this try; the continuation body runs later,
      // when the geocoder task completes.
      try
      {
        if (_geoCoder != null)
        {
          _geoCoder.GetFromLocationAsync(latitude, longitude, 1).ContinueWith(t =>
          {
            IList<Address> result = t.Result;
            if (result != null && result.Count > 0)
            {
              Address a = result[0];

              StringBuilder sb = new StringBuilder("");
              for (int i = 0; i <= a.MaxAddressLineIndex; i++)
                sb.AppendLine(a.GetAddressLine(i));

              string address = sb.ToString();

              _log.InfoFormat("Address Lookup - {0}", address);

              if (callback != null)
              {
                callback(address, addressFor);
              }
            }
            else
            {
              _log.Info("Address Lookup - No Address found");
            }
          });
        }
        else
        {
          _log.Info("Address Lookup - No GeoCoder");
        }


      }
      catch (Exception ex)
      {
        _log.Error("Address Lookup error", ex);
      }
    }

    #endregion
  }
}
