/*
 * Reads NMEA sentences from a gpsd server over TCP, turns each RMC position into a GpsLocation
 * raised through LocationChanged, and reports link health through the comms members. Initialise
 * must precede Run. Run subscribes to reachability changes and calls CreateGpsModel to open the
 * stream, request NMEA output, wire the GPS model and start a watchdog thread. Raw sentences
 * refresh a last-received time that the watchdog reads under _syncTime. After 5 seconds of silence
 * while moving, the watchdog zeroes the position and raises OnCommsInterrupted; after 30 seconds
 * it rebuilds the connection. TCP errors and reconnection also rebuild it, while disconnection and
 * Dispose tear it down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

using MelbeMex.Sys;
using MelbeMex.Sys.Comms;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.GPS;
using MelbeMex.Sys.IO.Network;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
  public class TcpGpsService : IService, IDisposable, IVersion, IEnumerable, IGpsService, ICommsService, IRunnable
  {

    ILog _log = LogManager.GetLogger(typeof(TcpGpsService));

    #region Private Fields
    string _name = "GPS";

    GpsLocation _position = null;
    ProviderCollection _providers = new ProviderCollection();
    ISerialIO _tcpSerial;
    GPSModel _gpsModel;
    IConfigSection _streamSection;
    TcpSerialIOFactory _factory;
    /// <summary>
    /// _stopThread ends the current watchdog loop. _modelStopped is true whenever no model is
    /// running, which keeps TCP errors and a finishing watchdog from starting a rebuild. _disposed
    /// blocks every later rebuild or retry.
    /// </summary>
    bool _stopThread;
    bool _modelStopped;
    bool _disposed;
    DateTime _lastReceivedTime;
    object _syncTime;
    Timer _timer;
    IReachabilityService _reachabilityService;
    /// <summary>
    /// Only the thread stored here keeps looping; when a rebuild starts a new watchdog, the older
    /// one sees it has been replaced and exits.
    /// </summary>
    Thread _watchdogThread;
    #endregion

    #region IGpsService Members
    /// <summary>
    /// Get the last gps location
    /// Will return null if there has been no updates yet
    /// </summary>
    public GpsLocation LastLocation
    {
      get { return _position; }
    }
    #endregion

    #region IGpsService Events
    public event LocationUpdated LocationChanged;
    #endregion

    #region IGpsService Events
    public event GpsUpdateRateChanged UpdateRateChanged;
    #endregion

    #region IGpsService Properties
    public int UpdateRate
    {
      get
      {
        // Fixed at one second; UpdateRateChanged is never raised in this class.
        return 1000;
      }
    }
    public bool TrackingRequired
    {
      get
      {
        return true;
      }
      set
      {
      }
    }
    public string Name
    {
      get { return _name; }
    }
    #endregion

    #region IService Members

    public void AddProvider(IProvider provider)
    {
      _providers.Add(provider);
    }

    public void Initialise(string name, IConfigSection configSection)
    {
      _name = name;
      _factory = new TcpSerialIOFactory(null, 0, TcpError);
      _streamSection = configSection.GetConfigSection("Stream");
      _syncTime = new object();
      _modelStopped = true;
    }
    #endregion

    #region IVersion Members

    public string VersionNumber
    {
      get
      {
        return string.Format("{0}.{1}", MajorNumber, MinorNumber);
      }
    }

    public int MajorNumber
    {
      get
      {
        return this.GetType().Assembly.GetName().Version.Major;
      }
    }

    public int MinorNumber
    {
      get
      {
        return this.GetType().Assembly.GetName().Version.Minor;
      }
    }

    public DateTime Date
    {
      get
      {
        return new FileInfo(this.GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime;
      }
    }

    #endregion

    #region IEnumerable Members

    public IEnumerator GetEnumerator()
    {
      return _providers.GetEnumerator();
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
      // Run must have been called first, because _reachabilityService is assigned there.
      _reachabilityService.CurrentProfileConnectionChanged -= ReachabilityServiceCurrentProfileConnectionChanged;
      // Setting _stopThread lets the watchdog leave its loop within about 100 ms, and _disposed
      // stops any pending retry or reset from rebuilding the connection.
      _stopThread = true;
      _disposed = true;

      if (_providers != null)
      {
        foreach (IProvider provider in _providers)
        {
          if (provider != null)
            provider.Dispose();
        }
      }

      _providers = null;

      if (_gpsModel != null)
      {
        _gpsModel.Dispose();
        _gpsModel.GPRMCReceived -= GpsModel_GPRMCReceived;
        _gpsModel.RawValue -= GpsModel_RawValue;
        _gpsModel = null;
      }
      if (_tcpSerial != null)
      {
        _tcpSerial.Dispose();
        _tcpSerial = null;
      }
    }

    #endregion

    #region IRunnable Members

    public void Run()
    {
      _reachabilityService = ServiceContainer.Resolve<IReachabilityService>();
      _reachabilityService.CurrentProfileConnectionChanged += new CurrentProfileConnectionChangedEventHandler(ReachabilityServiceCurrentProfileConnectionChanged);
      CreateGpsModel();
    }


    #endregion

    #region ICommService Members

    public bool HasCommsReceivedData
    {
      get;
      private set;
    }

    public bool IsCommsInterrupted
    {
      get;
      private set;
    }

    public DateTime LastPacketSent
    {
      // Nothing is sent after the initial watch request, so no send time is tracked.
      get { return DateTime.MinValue; }
    }

    public DateTime LastPacketReceived
    {
      // _lastReceivedTime is stored in local time and converted here to UTC.
      get { return this._lastReceivedTime.ToUniversalTime(); }
    }

    public event CommsPacketSentOrReceived OnPacketSentOrRecieved;
    public event CommsDelegate OnCommsInterrupted;
    public event CommsDelegate OnCommsReconnected;

    #endregion

    #region Private methods
    private void CreateGpsModel()
    {
      //check if the profile needs a Gps connection, if not just return
      if (!_reachabilityService.IsCurrentProfileConnected)
      {
        return;
      }

      try
      {
        _tcpSerial = _factory.Create(_streamSection, this);

        // gpsd requires the following to be sent after the connection is established:
        const string cmd = @"?WATCH={""nmea"":true}";
        var data = System.Text.Encoding.ASCII.GetBytes(cmd);
        _tcpSerial.TxBytes(data);

        //start the gps model
        _gpsModel = new GPSModel(_tcpSerial);
        _gpsModel.GPRMCReceived += new GPSValueChanged(GpsModel_GPRMCReceived);
        _gpsModel.RawValue += new GPSRawValueChanged(GpsModel_RawValue);
        // The flags are reset for the new connection: no data yet and not interrupted, so the
        // first raw sentence does not raise OnCommsReconnected.
        _modelStopped = false;
        HasCommsReceivedData = false;
        IsCommsInterrupted = false;

        //start thread to check if data is being received
        _stopThread = false;
        // Seeding the time with now gives the new connection the full 5 and 30 second grace
        // periods before the watchdog acts.
        _lastReceivedTime = DateTime.Now;
        Thread thread = new Thread(DataReceivedThread) { Name = "Check GPS Data being received" };
        _watchdogThread = thread;
        thread.Start();
      }
      catch (Exception x)
      {
        // Clearing first disposes any half-built stream or model and marks the model stopped, so
        // TCP errors from the failed attempt do not trigger a reset; the one-shot timer then
        // retries after 10000 ms.
        _log.ErrorFormat("Error creating GPS Model, while try again in 10 seconds. {0}", x.Message);

        //fires a timer that tries again in 10 seconds
        ClearGpsModel();
        _timer = new Timer(RetryCreateGpsModel, null, 10000, -1);
      }
    }

    private void RetryCreateGpsModel(object state)
    {
      _timer.Dispose();
      if (!_disposed)
        CreateGpsModel();
    }

    private void TcpError(TcpSerialIO sender, Exception ex)
    {
      _log.Error("Error on GPS TCP port, will recreate TCP Connection and GPS Model", ex);
      // Errors while the model is stopped, such as those from a stream being torn down, are only
      // logged.
      if (!_modelStopped)
        ResetGpsModel();
    }

    private void ClearGpsModel()
    {
      _modelStopped = true;
      //stop the thread
      _stopThread = true;
      if (_gpsModel != null)
      {
        _gpsModel.Dispose();
        _gpsModel.GPRMCReceived -= GpsModel_GPRMCReceived;
        _gpsModel.RawValue -= GpsModel_RawValue;
        _gpsModel = null;
      }
      if (_tcpSerial != null)
      {
        _tcpSerial.Dispose();
        _tcpSerial = null;
      }
    }

    private void ResetGpsModel()
    {
      if (!_disposed)
      {
        //dispose of the current model, and create a new one;
        ClearGpsModel();
        CreateGpsModel();
      }
    }

    private void DataReceivedThread()
    {
      int count = 0;
      bool reset = false;
      // The second condition ends this thread once a rebuild has installed a newer watchdog.
      while (!_stopThread && _watchdogThread == Thread.CurrentThread)
      {
        // Each pass sleeps 100 ms, so checking every 10 passes tests the elapsed time roughly once
        // a second.
        if (count >= 10)
        {

          TimeSpan diff = new TimeSpan();
          lock (_syncTime)
          {
            diff = DateTime.Now - _lastReceivedTime;
          }

          // If haven't received any data for 5 seconds, reset the position to null
          if (diff.TotalSeconds > 5 && _position != null && _position.Speed > 0)
          {
            // This runs only while the last position shows movement. With 6 s of silence and a
            // speed of 8 m/s, the speed becomes 0, so later checks skip this block until a new
            // moving position arrives. A stationary receiver never reports an interruption here.
            _log.ErrorFormat("Haven't received GPS data for {0}, and speed is {1} km/h, resetting speed", diff.TotalSeconds, _position.SpeedAsKmh);
            _position.Speed = 0;
            _position.SatelliteCount = 0;
            _position.Fix = false;
            if (LocationChanged != null)
            {
              LocationChanged.Invoke(_position);
            }
            IsCommsInterrupted = true;
            if (OnCommsInterrupted != null)
              OnCommsInterrupted();
}


          // if been more than 30 seconds, reset the GpsModel
          if ((diff.TotalSeconds > 30))
{
            // At 30 seconds the loop stops and the rebuild runs after it on this thread, which the
            // new watchdog then replaces.
            _log.ErrorFormat("Haven't received GPS data for {0}, re create GPS connection", diff.TotalSeconds);
            reset = true;
            _stopThread = true;
          }

          // reset the count
          count = 0;

        }
        if (!_stopThread) //don't wait if we are going to stop
          Thread.Sleep(100);
        count++;

      } //while
      // The rebuild is skipped if something else has already cleared the model while this thread
      // was finishing.
      if (reset)
        if (!_modelStopped)
      ResetGpsModel();
    }

    private void GpsModel_RawValue(IGPSRaw sender, string rawString)
    {
      // Any raw sentence, even one without a position, counts as received data.
      if (!HasCommsReceivedData)
        HasCommsReceivedData = true;
      // OnCommsReconnected fires only on the transition out of the interrupted state, once per
      // interruption.
      if (IsCommsInterrupted)
      {
        IsCommsInterrupted = false;
        if (OnCommsReconnected != null)
        {
          OnCommsReconnected();
        }
      }

      lock (_syncTime)
          {
        _lastReceivedTime = DateTime.Now;
      }

    }

    private void GpsModel_GPRMCReceived(IGPSProcessed sender, GPRMCPosition position)
    {
      try
      {
        GpsLocation loc = new GpsLocation();
        // Accuracy is 2.5 m per HDOP unit, so an HDOP of 1.2 gives 3.0 m.
        loc.Accuracy = (float)(2.5d * position.HDOP); //2.5 meters per unit of HDOP
        loc.Altitude = position.Altitude;
        loc.Heading = position.Heading;
        loc.Latitude = position.Latitude.DegreesDecimalMinutes;
        loc.Longitude = position.Longitude.DegreesDecimalMinutes;
        loc.Provider = "MelbeMex 4000";
        loc.Time = position.UTCDateTime;
        loc.Fix = (position.Fix > 0);
        // Without a fix, speed and satellite count are forced to 0 rather than taken from the
        // sentence.
        if (!loc.Fix)
        {
          loc.Speed = 0;
          loc.SatelliteCount = 0;
        }
        else
        {
          // For example, 36 km/h divided by 3.6 gives 10 m/s.
          loc.Speed = (float)((position.SpeedAsKmh / 3.6d)); //convert to m/s
          loc.SatelliteCount = position.SatelliteCount;
        }
        // The location is fully built before it is published to _position; the watchdog may later
        // zero its speed and fix in place.
        _position = loc;
        if (LocationChanged != null)
        {
          LocationChanged(_position);
        }
      }
      catch (Exception ex)
      {
         // A position that fails to convert is logged and dropped, and the previous location stays
         // current.
         _log.Error(ex);
        }
    }

    private void ReachabilityServiceCurrentProfileConnectionChanged(bool isConnected)
    {
      if (isConnected)
      {
        HasCommsReceivedData = false;
        IsCommsInterrupted = false;
        ResetGpsModel();
      }
      else
      {
        ClearGpsModel();
      }
    }
    #endregion
  }
}
